using System.Windows.Controls;

namespace MIROTIA.App.Views;

public partial class HomePage : UserControl
{
    public HomePage() => InitializeComponent();
}
