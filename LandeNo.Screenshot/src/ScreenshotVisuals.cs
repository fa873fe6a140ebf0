/*
 * Applies a light or dark theme to the whole application and styles individual windows. Apply
 * records the mode, fills colour resources under RO.* keys (from a theme file, or from system
 * brushes in high contrast), re-merges the control styles and updates each open window's frame.
 * StyleWindow sets the font and pixel snapping and applies the same frame setting, waiting for the
 * native handle when needed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using LandeNo.Foundation;

namespace LandeNo.Screenshot.App;

public static class ScreenshotVisuals
{
    /// <summary>
    /// Read by ApplyChrome; stays "light" until Apply first runs, so windows styled earlier get
    /// value 0.
    /// </summary>
    static string mode = "light";
    static ResourceDictionary? chrome;
    public static FontFamily Family { get; } = new("pack://application:,,,/LandeNo.Screenshot;component/Assets/Fonts/#Inter, pack://application:,,,/LandeNo.Screenshot;component/Assets/Fonts/#Source Han Sans CN");
    [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);
    public static void Apply(Application app, string mode)
    {
        ScreenshotVisuals.mode = mode;
        // Removing the previous control dictionary keeps repeated Apply calls from merging it
        // twice and lets it be added again last, below.
        if (chrome is not null) app.Resources.MergedDictionaries.Remove(chrome);
        ThemeAdapter.Apply(app, mode);
        if (!SystemParameters.HighContrast)
        {
            // The mode text becomes part of the resource path, so it must name an existing theme
            // file such as light.xaml.
            ResourceDictionary palette = new() { Source = new("/LandeNo.Screenshot;component/Assets/Themes/" + mode + ".xaml", UriKind.Relative) };
            Dictionary<string, string> names = new()
            {
                ["on_accent"] = "onAccent",
                ["on_selected"] = "onSelected",
                ["disabled_text"] = "disabledText",
                ["disabled_surface"] = "disabledSurface"
            };
            // Suffixes listed in names map to the palette's camel-case keys, the rest to the same
            // key: on_accent reads palette["onAccent"] into RO.on_accent, while text reads
            // palette["text"] into RO.text.
            foreach (string suffix in new[] { "background", "surface", "text", "muted", "accent", "selected",
                "focus", "success", "warning", "error", "info", "hover", "pressed", "on_accent", "on_selected",
                "disabled_text", "disabled_surface" })
                app.Resources["RO." + suffix] = palette[names.GetValueOrDefault(suffix, suffix)];
            // RO.border and RO.divider come from differently named palette keys, controlBorder and
            // border.
            app.Resources["RO.border"] = palette["controlBorder"];
            app.Resources["RO.divider"] = palette["border"];
            app.Resources["RO.identity_surface"] = palette["identitySurface"];
            app.Resources["RO.orange_boundary"] = palette["orangeBoundary"];
        }
        else
        {
            // High contrast sets only these three keys from system brushes; the other RO.* keys
            // are not assigned here.
            app.Resources["RO.divider"] = SystemColors.WindowTextBrush;
            app.Resources["RO.identity_surface"] = SystemColors.WindowBrush;
            app.Resources["RO.orange_boundary"] = SystemColors.WindowTextBrush;
        }
        chrome = new() { Source = new("/LandeNo.Screenshot;component/Assets/Themes/QualityControls.xaml", UriKind.Relative) };
        app.Resources.MergedDictionaries.Add(chrome);
        foreach (Window window in app.Windows) ApplyChrome(window);
    }
    static void ApplyChrome(Window window)
    {
        nint handle = new System.Windows.Interop.WindowInteropHelper(window).Handle;
        // A zero handle means the native window does not exist yet, so nothing is set.
        if (handle == 0) return;
        // Sends 1 only for dark mode outside high contrast, otherwise 0.
        int value = mode == "dark" && !SystemParameters.HighContrast ? 1 : 0;
        DwmSetWindowAttribute(handle, 20, ref value, sizeof(int));
    }
    public static void StyleWindow(Window window)
    {
        window.FontFamily = Family;
        window.UseLayoutRounding = true;
        window.SnapsToDevicePixels = true;
        // Without a handle the frame setting waits for SourceInitialized; with one it is applied
        // at once.
        if (new System.Windows.Interop.WindowInteropHelper(window).Handle == 0) window.SourceInitialized += (_, _) => ApplyChrome(window); else ApplyChrome(window);
    }
}
