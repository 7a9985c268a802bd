using System.Windows;
using MIROTIA.Core.Enums;

namespace MIROTIA.App;

/// <summary>
/// Swaps the merged theme (Themes/Light, Themes/Dark) and string (Strings/en, Strings/ar)
/// dictionaries of the running application. Views read both through DynamicResource, so a swap
/// shows at once; the string dictionaries also carry AppFlowDirection, which the windows bind.
/// </summary>
public static class ThemeAndLocalizationManager
{
    public static void ApplyTheme(AppThemeMode mode) =>
        Swap("Themes/", mode == AppThemeMode.Dark ? "Themes/Dark.xaml" : "Themes/Light.xaml");

    public static void ApplyLanguage(AppLanguage language) =>
        Swap("Strings/", language == AppLanguage.Arabic ? "Strings/ar.xaml" : "Strings/en.xaml");

    /// <summary>
    /// Only one string dictionary is merged at a time, so a lookup finds the current language's
    /// text; the fallback is returned for an unknown key or when no application is running.
    /// </summary>
    public static string GetString(string key, string fallback) =>
        Application.Current?.TryFindResource(key) as string ?? fallback;

    private static void Swap(string folder, string path)
    {
        var merged = Application.Current?.Resources.MergedDictionaries;
        if (merged is null) return;
        foreach (var old in merged.Where(d => d.Source?.OriginalString.Contains(folder) == true).ToList())
            merged.Remove(old);
        merged.Add(new ResourceDictionary { Source = new Uri($"pack://application:,,,/MIROTIA-Core;component/src/{path}") });
    }
}
