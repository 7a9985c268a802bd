using System.Windows;
using System.Windows.Controls;
using MIROTIA.App.ViewModels;

namespace MIROTIA.App.Views;

public partial class ScanPage : UserControl
{
    public ScanPage() => InitializeComponent();

    // The binding has already written IsSelected; the estimate follows the new selection.
    private void Category_Click(object sender, RoutedEventArgs e) => ((ScanAndCleanerViewModel)DataContext).UpdateEstimatedSelected();
}
