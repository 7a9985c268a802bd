using System.Windows;
using System.Windows.Controls;
using MIROTIA.App.ViewModels;

namespace MIROTIA.App.Views;

public partial class DebloatPage : UserControl
{
    public DebloatPage() => InitializeComponent();

    private DebloatViewModel Vm => (DebloatViewModel)DataContext;

    private void App_Click(object sender, RoutedEventArgs e) => Vm.UpdateSelectedCount();

    private async void Uninstall_Click(object sender, RoutedEventArgs e)
    {
        var selected = Vm.GetSelectedApps();
        if (selected.Count == 0) return;
        if (MessageBox.Show($"Uninstall {selected.Count} application(s)?\n\n" + string.Join("\n", selected.Select(a => a.Name)), "Debloat",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            await Vm.UninstallSelectedConfirmedAsync();
    }
}
