using System.Diagnostics;

namespace LandeNo.Pdf.UI.Wpf;

/// <summary>Predefined product web links and a helper that opens them in the browser.</summary>
internal static class ProductLinks
{
    public const string Website = "https://vendor.example/";
    public const string Privacy = "https://vendor.example/privacy/";
    public const string Terms = "https://vendor.example/terms/";
    public const string Contact = "https://vendor.example/contact/";

    /// <summary>
    /// The target is passed to the shell as it is, so it can be any URL or path that the shell can
    /// open, not only these constants.
    /// </summary>
    public static void Open(string target)
    {
        // UseShellExecute is required so that a URL opens in the default browser instead of being
        // started as an executable.
        Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
    }
}
