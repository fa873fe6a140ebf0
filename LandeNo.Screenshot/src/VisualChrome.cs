/*
 * Builds themed icons, labelled buttons, text blocks and divider lines in code. Icons are outline
 * shapes drawn from a fixed table of path strings, and Label, Action and IconButton build on Icon,
 * so each button's glyph takes its stroke colour from the button's Foreground. Text and Rule
 * colour their elements through ThemeAdapter.Bind with a named token.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using LandeNo.Foundation;

namespace LandeNo.Screenshot.App;

internal static class VisualChrome
{
    /// <summary>
    /// Path markup keyed by icon name, with coordinates between 2 and 24; each shape is scaled to
    /// the requested size.
    /// </summary>
    static readonly Dictionary<string, string> Paths = new()
    {
        ["region"]="M7,2 L7,17 22,17 M2,7 L17,7 17,22",
        ["screen"]="M3,4 L21,4 21,17 3,17 Z M8,21 L16,21 M12,17 L12,21",
        ["window"]="M3,4 L21,4 21,20 3,20 Z M3,9 L21,9 M6,6.5 L7,6.5",
        ["web"]="M6,2 L15,2 20,7 20,22 6,22 Z M15,2 L15,7 20,7 M9,12 L17,12 M9,16 L17,16",
        ["scroll"]="M5,3 L19,3 19,21 5,21 Z M12,7 L12,17 M9,14 L12,17 15,14",
        ["multi"]="M3,3 L10,3 10,10 3,10 Z M14,3 L21,3 21,10 14,10 Z M3,14 L10,14 10,21 3,21 Z M14,14 L21,14 21,21 14,21 Z",
        ["batch"]="M7,3 L21,3 21,17 7,17 Z M3,7 L3,21 17,21",
        ["arrow"]="M4,20 L20,4 M10,4 L20,4 20,14",
        ["rectangle"]="M4,5 L20,5 20,19 4,19 Z",
        ["line"]="M4,20 L20,4",
        ["pen"]="M4,20 L5,14 16,3 21,8 10,19 Z M14,5 L19,10",
        ["text"]="M4,5 L20,5 M12,5 L12,20 M8,20 L16,20",
        ["image"]="M3,4 L21,4 21,20 3,20 Z M3,17 L9,11 14,16 17,13 21,17 M15,8 A1,1 0 1 0 17,8 A1,1 0 1 0 15,8",
        ["mosaic"]="M4,4 L12,4 12,12 4,12 Z M12,12 L20,12 20,20 12,20 Z M16,4 L20,4 20,8 16,8 Z M4,16 L8,16 8,20 4,20 Z",
        ["blur"]="M5,7 L19,7 M3,12 L21,12 M5,17 L19,17 M9,3 L15,3 M9,21 L15,21",
        ["cover"]="M4,4 L20,4 20,20 4,20 Z M7,8 L17,8 M7,12 L17,12 M7,16 L17,16",
        ["undo"]="M8,5 L3,10 8,15 M3,10 L15,10 Q22,10 20,19",
        ["redo"]="M16,5 L21,10 16,15 M21,10 L9,10 Q2,10 4,19",
        ["copy"]="M9,3 L21,3 21,15 9,15 Z M3,9 L6,9 M3,9 L3,21 15,21 15,18",
        ["save"]="M4,3 L18,3 21,6 21,21 4,21 Z M8,3 L8,9 17,9 17,3 M8,21 L8,14 17,14 17,21",
        ["settings"]="M9,2 L15,2 16,5 19,6 22,6 24,11 22,14 22,17 20,21 16,21 13,23 9,22 7,19 4,18 2,14 4,11 4,7 8,6 Z M17,12 A5,5 0 1 1 7,12 A5,5 0 1 1 17,12",
        ["help"]="M12,2 A10,10 0 1 1 11.99,2 M8,8 Q8,4 13,6 Q18,9 12,12 L12,15 M12,18 L12,19",
        ["check"]="M4,12 L9,17 20,6",
        ["shield"]="M12,2 L21,6 20,15 Q17,21 12,23 Q7,21 4,15 L3,6 Z M8,12 L11,15 17,9"
    };
    public static FrameworkElement Icon(string name, double size = 20)
    {
        // An unknown name throws KeyNotFoundException from the lookup. Fill is left unset, so only
        // the 1.5-wide rounded stroke is drawn, and Uniform keeps the aspect ratio inside the
        // size-by-size box.
        Path path = new() { Data = Geometry.Parse(Paths[name]), Width = size, Height = size, Stretch = Stretch.Uniform, StrokeThickness = 1.5, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round };
        // Stroke follows the Foreground of the nearest enclosing Control, so the glyph recolours
        // with its button; with no Control ancestor the binding finds no source and no stroke is
        // drawn.
        path.SetBinding(Shape.StrokeProperty, new System.Windows.Data.Binding("Foreground") { RelativeSource = new(System.Windows.Data.RelativeSourceMode.FindAncestor, typeof(Control), 1) });
        return path;
    }
    public static object Label(string icon, string text, double size = 18)
    {
        StackPanel panel = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        FrameworkElement glyph = Icon(icon, size);
        glyph.Margin = new Thickness(0, 0, 10, 0);
        panel.Children.Add(glyph);
        panel.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        return panel;
    }
    public static Button Action(string title, string icon, Action action, bool primary = false)
    {
        Button button = new() { Content = Label(icon, title), MinHeight = 40, HorizontalContentAlignment = HorizontalAlignment.Center };
        // A resource reference rather than a fixed style lets the button pick up RO.Primary again
        // whenever the resource dictionaries change.
        if (primary) button.SetResourceReference(FrameworkElement.StyleProperty, "RO.Primary");
        // The content is a panel, so the title is given to automation explicitly.
        AutomationProperties.SetName(button, title);
        button.Click += (_, _) => action();
        return button;
    }
    public static Button IconButton(string title, string icon, Action action)
    {
        // Ten pixels of padding on each side of the 40-pixel button leave 20 for the icon's
        // default size; the title appears only as tooltip and automation name.
        Button button = new() { Content = Icon(icon), Width = 40, Height = 40, Padding = new Thickness(10), ToolTip = title, HorizontalContentAlignment = HorizontalAlignment.Center };
        AutomationProperties.SetName(button, title);
        button.Click += (_, _) => action();
        return button;
    }
    public static TextBlock Text(string value, double size = 14, string token = "text", bool strong = false)
    {
        TextBlock block = new() { Text = value, FontSize = size, TextWrapping = TextWrapping.Wrap };
        block.FontWeight = strong ? FontWeights.SemiBold : FontWeights.Normal;
        // The token names the theme colour handed to ThemeAdapter.Bind, text by default.
        ThemeAdapter.Bind(block, TextBlock.ForegroundProperty, token);
        return block;
    }
    public static Border Rule()
    {
        // A 1-pixel line with 16 pixels of space above and below.
        Border rule = new() { Height = 1, Margin = new Thickness(0, 16, 0, 16) };
        ThemeAdapter.Bind(rule, Border.BackgroundProperty, "divider");
        return rule;
    }
}
