using System.Windows;
using System.Windows.Controls;
using MIROTIA.App.ViewModels;

namespace MIROTIA.App.Views;

public partial class StoragePage : UserControl
{
    public StoragePage() => InitializeComponent();

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        var vm = (StorageViewModel)DataContext;
        if (vm.SelectedLargeFile is not { } file) return;
        if (MessageBox.Show($"Delete {file.FullPath} for good? This cannot be undone.", "Storage tools",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes && !vm.DeleteLargeFileExplicit(file))
            MessageBox.Show($"Could not delete {file.FullPath}.", "Storage tools");
    }
}
