using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace MIROTIA.App.Views;

/// <summary>
/// Visible when the bound value, as text, is one of the space-separated words of the parameter:
/// a page for its AppPage names, a panel for True, the sidebar for False.
/// </summary>
public sealed class VisibleWhenConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        $"{parameter}".Split(' ').Contains($"{value}") ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
