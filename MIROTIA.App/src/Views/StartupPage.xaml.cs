using System.Windows;
using System.Windows.Controls;
using MIROTIA.App.ViewModels;
using MIROTIA.Core.Models;

namespace MIROTIA.App.Views;

public partial class StartupPage : UserControl
{
    public StartupPage() => InitializeComponent();

    // ToggleEntryAsync reloads the list, so the boxes show what the service reports afterwards.
    private async void Entry_Click(object sender, RoutedEventArgs e)
    {
        var box = (CheckBox)sender;
        await ((StartupViewModel)DataContext).ToggleEntryAsync((StartupAppEntry)box.DataContext, box.IsChecked == true);
    }
}
