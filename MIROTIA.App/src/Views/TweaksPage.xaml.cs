using System.Windows;
using System.Windows.Controls;
using MIROTIA.App.ViewModels;
using MIROTIA.Core.Models;

namespace MIROTIA.App.Views;

public partial class TweaksPage : UserControl
{
    public TweaksPage() => InitializeComponent();

    private TweaksViewModel Vm => (TweaksViewModel)DataContext;

    private async void Tweak_Click(object sender, RoutedEventArgs e)
    {
        var box = (CheckBox)sender;
        var tweak = (TweakItem)box.DataContext;
        var enable = box.IsChecked == true;
        if (MessageBox.Show($"{(enable ? "Apply" : "Revert")} \"{tweak.Title}\"?", "Tweaks", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            await Vm.ToggleTweakAsync(tweak, enable);
        // The click only moved the box; it shows again whether the tweak is applied.
        box.GetBindingExpression(CheckBox.IsCheckedProperty)?.UpdateTarget();
    }

    private async void ApplyRecommended_Click(object sender, RoutedEventArgs e)
    {
        var pending = Vm.GetPendingRecommendedTweaks();
        if (pending.Count == 0)
        {
            MessageBox.Show("All recommended tweaks are applied (or the tweaks are not loaded yet).", "Tweaks");
            return;
        }
        if (MessageBox.Show("Apply these tweaks?\n\n" + string.Join("\n", pending.Select(t => t.Title)), "Tweaks", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            await Vm.ApplyRecommendedPresetAsync();
    }
}
