/*
 * Builds a square 40-unit settings button. Its style comes from a shared theme dictionary, and its
 * label is English or Chinese depending on the flag. The text sits in a Viewbox, so a long label
 * shrinks to fit, and a click calls the given callback.
 */
using System.Windows.Automation;

namespace LandeNo.Screenshot.App;

internal static class SettingsButton
{
    public static System.Windows.Controls.Button Create(Action open, bool english)
    {
        // The theme dictionary is loaded again on each call and used only to look up the default
        // Button style.
        var controls = new ResourceDictionary { Source = new Uri("/LandeNo.Foundation.Wpf;component/Themes/controls.xaml", UriKind.Relative) };
        var label = english ? "Settings" : "设置";
        var button = new System.Windows.Controls.Button
        {
            Width = 40, Height = 40, MinHeight = 40, Padding = new Thickness(1), Margin = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center,
            Style = (Style)controls[typeof(System.Windows.Controls.Button)], ToolTip = label
        };
        // Gives screen readers the same text as the label, and gives UI tests a fixed id that
        // doesn't depend on the language.
        AutomationProperties.SetName(button, label);
        AutomationProperties.SetAutomationId(button, "ScreenshotSettings");
        // DownOnly lets the text shrink to fit the button but never grow. It is not hit-testable,
        // so clicks land on the button.
        button.Content = new System.Windows.Controls.Viewbox
        {
            Stretch = Stretch.Uniform, StretchDirection = System.Windows.Controls.StretchDirection.DownOnly,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
            Child = new System.Windows.Controls.TextBlock { Text = label, FontSize = 14, TextWrapping = TextWrapping.NoWrap }
        };
        button.Click += (_, _) => open();
        return button;
    }
}
