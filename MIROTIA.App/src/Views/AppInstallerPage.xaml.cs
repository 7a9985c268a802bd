using System.Windows;
using System.Windows.Controls;
using MIROTIA.App.ViewModels;

namespace MIROTIA.App.Views;

public partial class AppInstallerPage : UserControl
{
    public AppInstallerPage() => InitializeComponent();

    private void App_Click(object sender, RoutedEventArgs e) => ((AppInstallerViewModel)DataContext).UpdateSelectedCount();
}
