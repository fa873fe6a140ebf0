/*
 * Builds the analytics consent dialog in code: a title and labels in Traditional Chinese or
 * English, a read-only scrolling notice, and Cancel and Continue buttons. Cancel sets DialogResult
 * to false and Continue sets it to true, so the caller reads the choice from ShowDialog.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace LandeNo.Player.App;

public sealed class AnalyticsConsentWindow : Window
{
    public const string FallbackNotice =
        "Minimal product analytics is optional. Continue enables it; Cancel keeps it off. Player works either way.";

    public AnalyticsConsentWindow(string notice, bool? traditional = null)
    {
        // A null argument reads the preferences file again through AnalyticsPresentation, while an
        // explicit value skips that read.
        var traditionalChinese = traditional ?? AnalyticsPresentation.TraditionalChinese;
        Title = traditionalChinese
            ? "LandeNo Player — 最少產品分析"
            : "LandeNo Player — Minimal Product Analytics";
        Width = 620;
        Height = 560;
        MinWidth = 520;
        MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ShowInTaskbar = true;
        ResizeMode = ResizeMode.CanResize;
        FontFamily = TypographyAuthority.Ui;
        FontSize = TypographyAuthority.Size("body");
        // Resource references rather than fixed brushes, so the colours follow later replacements
        // of the P. theme resources.
        SetResourceReference(BackgroundProperty, "P.background");
        SetResourceReference(ForegroundProperty, "P.text");

        var layout = new Grid { Margin = new Thickness(24) };
        // The first row takes the remaining height, so a long notice scrolls inside the text box
        // while the auto-sized button row stays visible.
        layout.RowDefinitions.Add(new RowDefinition());
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var disclosure = new TextBox
        {
            Text = notice,
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(2),
            Background = System.Windows.Media.Brushes.Transparent,
        };
        AutomationProperties.SetName(disclosure, "Minimal Product Analytics disclosure");
        layout.Children.Add(disclosure);
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 18, 0, 0),
        };
        Grid.SetRow(actions, 1);
        var cancel = new Button
        {
            Content = "Cancel / 取消",
            MinWidth = 112,
            MinHeight = 32,
            IsCancel = true,
            Margin = new Thickness(0, 0, 10, 0),
        };
        // IsCancel also lets Escape trigger this handler, so Escape gives the same false result as
        // clicking Cancel.
        cancel.Click += (_, _) => { DialogResult = false; Close(); };
        AutomationProperties.SetAutomationId(cancel, "AnalyticsCancel");
        AutomationProperties.SetName(cancel, "Cancel analytics and continue without analytics");
        var choose = new Button { Content = "Continue / 繼續", MinWidth = 112, MinHeight = 32, IsDefault = true };
        choose.Click += (_, _) => { DialogResult = true; Close(); };
        AutomationProperties.SetAutomationId(choose, "AnalyticsContinue");
        AutomationProperties.SetName(choose, "Continue with minimal product analytics");
        // These one-language values replace the bilingual button contents and the English
        // automation names set above, so the final labels and names depend only on the language
        // flag.
        cancel.Content = traditionalChinese ? "取消" : "Cancel";
        choose.Content = traditionalChinese ? "繼續" : "Continue";
        AutomationProperties.SetName(
            disclosure,
            traditionalChinese ? "最少產品分析說明" : "Minimal Product Analytics disclosure");
        AutomationProperties.SetName(
            cancel,
            traditionalChinese ? "取消分析並繼續使用" : "Cancel analytics and continue without analytics");
        AutomationProperties.SetName(
            choose,
            traditionalChinese ? "啟用最少產品分析並繼續" : "Continue with minimal product analytics");
        actions.Children.Add(cancel);
        actions.Children.Add(choose);
        layout.Children.Add(actions);
        Content = layout;
    }
}
