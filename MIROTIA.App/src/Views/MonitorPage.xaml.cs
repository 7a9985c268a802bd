using System.Windows;
using System.Windows.Controls;
using MIROTIA.App.ViewModels;

namespace MIROTIA.App.Views;

public partial class MonitorPage : UserControl
{
    public MonitorPage() => InitializeComponent();

    private async void RefreshDrives_Click(object sender, RoutedEventArgs e) => await ((MonitorViewModel)DataContext).RefreshDrivesAsync();
}
