using System.Windows;
using System.Windows.Controls;
using MIROTIA.App.ViewModels;

namespace MIROTIA.App.Views;

public partial class HistoryPage : UserControl
{
    public HistoryPage() => InitializeComponent();

    private async void Clear_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show("Clear the whole cleaning history?", "History", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            await ((HistoryViewModel)DataContext).ClearAllConfirmedAsync();
    }
}
