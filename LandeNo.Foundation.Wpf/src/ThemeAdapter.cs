/*
 * Switches the application theme by swapping two merged resource dictionaries: a palette picked by
 * mode and a shared controls dictionary. Static fields hold the current pair so the next call can
 * remove them, and elements bind to palette keys dynamically.
 */
using System;
using System.Windows;

namespace LandeNo.Foundation;

public static class ThemeAdapter
{
    private static ResourceDictionary? palette;
    private static ResourceDictionary? controls;

    public static void Apply(Application app, string mode)
    {
        if (mode != "light" && mode != "dark") throw new ArgumentException("Unknown theme");
        // Removing the previous pair first keeps repeated calls from piling up merged
        // dictionaries.
        if (palette is not null) app.Resources.MergedDictionaries.Remove(palette);
        if (controls is not null) app.Resources.MergedDictionaries.Remove(controls);
        palette = new() { Source = new Uri($"/LandeNo.Foundation.Wpf;component/Themes/{mode}.xaml", UriKind.Relative) };
        // Setting Source loads the XAML first, so these assignments then override its brushes. For
        // example, "RO.error" becomes the window text brush.
        if (SystemParameters.HighContrast)
        {
            foreach(var token in new[]{"background","surface","disabled_surface","hover","pressed"}) palette["RO." + token] = SystemColors.WindowBrush;
            foreach(var token in new[]{"text","muted","disabled_text","success","warning","error","info","border"}) palette["RO."+token]=SystemColors.WindowTextBrush;
            foreach(var token in new[]{"accent","selected","focus"}) palette["RO."+token]=SystemColors.HighlightBrush;
            palette["RO.on_accent"]=palette["RO.on_selected"]=SystemColors.HighlightTextBrush;
        }
        controls = new() { Source = new Uri("/LandeNo.Foundation.Wpf;component/Themes/controls.xaml", UriKind.Relative) };
        app.Resources.MergedDictionaries.Add(palette); app.Resources.MergedDictionaries.Add(controls);
    }

    /// <summary>
    /// A dynamic resource reference re-resolves after Apply, so the token "accent" follows the
    /// current "RO.accent".
    /// </summary>
    public static void Bind(FrameworkElement element, DependencyProperty property, string token) =>
        element.SetResourceReference(property, "RO." + token);
}
