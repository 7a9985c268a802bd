using System.Windows;
using System.Windows.Controls;
using MIROTIA.App.ViewModels;

namespace MIROTIA.App.Views;

public partial class OptimizerPage : UserControl
{
    public OptimizerPage() => InitializeComponent();

    private async void PowerPlan_Click(object sender, RoutedEventArgs e) =>
        await ((OptimizerViewModel)DataContext).ApplyPowerPlanAsync((string)((Button)sender).Tag);
}
