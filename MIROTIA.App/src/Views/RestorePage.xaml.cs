using System.Windows;
using System.Windows.Controls;
using MIROTIA.App.ViewModels;
using MIROTIA.Core.Models;

namespace MIROTIA.App.Views;

public partial class RestorePage : UserControl
{
    public RestorePage() => InitializeComponent();

    private RestoreBackupViewModel Vm => (RestoreBackupViewModel)DataContext;

    private async void Restore_Click(object sender, RoutedEventArgs e)
    {
        if (PointsGrid.SelectedItem is not RestorePointEntry point) return;
        if (MessageBox.Show($"Restore Windows to \"{point.Description}\" ({point.CreationTime})? The computer restarts.", "Restore",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            await Vm.RestorePointConfirmedAsync(point.SequenceNumber);
    }

    private async void DeleteAll_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show("Delete every restore point? This cannot be undone.", "Restore",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            await Vm.DeleteAllConfirmedAsync();
    }
}
