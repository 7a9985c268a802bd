using System.Windows.Controls;

namespace MIROTIA.App.Views;

public partial class DnsPage : UserControl
{
    public DnsPage() => InitializeComponent();
}
