using System.Windows.Controls;

namespace MIROTIA.App.Views;

public partial class SettingsPage : UserControl
{
    public SettingsPage() => InitializeComponent();
}
