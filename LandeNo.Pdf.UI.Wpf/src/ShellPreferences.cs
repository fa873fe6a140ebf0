namespace LandeNo.Pdf.UI.Wpf;

/// <summary>User preferences for language, appearance and recent files.</summary>
public sealed record ShellPreferences(
    ShellLanguage Language,
    ShellAppearance Appearance,
    bool RecentFilesEnabled);
