using System.Windows.Controls;

namespace MIROTIA.App.Views;

public partial class ToolsPage : UserControl
{
    public ToolsPage() => InitializeComponent();
}
