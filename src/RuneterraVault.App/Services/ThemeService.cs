/*
 * Switches the app theme at runtime by swapping two entries in the application's merged resource
 * dictionaries: a HandyControl skin and a custom theme file. Only the name "Light" (any casing)
 * selects the light pair; any other value, including null, selects dark.
 */
using System;
using System.Windows;

namespace RuneterraVault.App.Services;

public static class ThemeService
{
    private const string DarkUri = "Themes/ObsidianDark.xaml";
    private const string LightUri = "Themes/PorcelainLight.xaml";

    public static void Apply(string themeName)
    {
        var app = Application.Current;
        if (app == null) return;

        var isLight = string.Equals(themeName, "Light", StringComparison.OrdinalIgnoreCase);
        var hcUri = new Uri(isLight
            ? "pack://application:,,,/HandyControl;component/Themes/SkinDefault.xaml"
            : "pack://application:,,,/HandyControl;component/Themes/SkinDark.xaml");
        var customUri = new Uri(isLight ? LightUri : DarkUri, UriKind.Relative);

        var merged = app.Resources.MergedDictionaries;
        // Walking backwards keeps the remaining indexes valid while matching entries are removed,
        // so repeated calls never stack old skins.
        for (var i = merged.Count - 1; i >= 0; i--)
        {
            var source = merged[i].Source?.OriginalString ?? "";
            if (source.EndsWith("ObsidianDark.xaml", StringComparison.OrdinalIgnoreCase)
                || source.EndsWith("PorcelainLight.xaml", StringComparison.OrdinalIgnoreCase)
                || source.Contains("/HandyControl;component/Themes/Skin", StringComparison.OrdinalIgnoreCase))
            {
                merged.RemoveAt(i);
            }
        }

        // The skin goes first and the custom theme at index 2, which requires at least one other
        // merged dictionary to remain after removal.
        merged.Insert(0, new ResourceDictionary { Source = hcUri });
        merged.Insert(2, new ResourceDictionary { Source = customUri });
    }
}
