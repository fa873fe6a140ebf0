using LandeNo.Screenshot.Commerce;
using LandeNo.Screenshot.Core;

namespace LandeNo.Screenshot.App;

internal static class Program
{
    /// <summary>
    /// Starts the tool. `--commerce-lab file` opens the local lab session (loopback stand-in
    /// servers) in place of the release session, which stays off until its authority is
    /// configured.
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
        // Per-monitor awareness (v2) keeps capture, overlays and cursor positions in physical
        // pixels.
        NativeCapture.SetProcessDpiAwarenessContext(-4);
        var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
        var preferences = VisualPreferences.Load();
        ScreenshotVisuals.Apply(app, preferences.Theme);
        var lab = Array.IndexOf(args, "--commerce-lab");
        ICommerceSession? commerce = null;
        if (lab < 0 || lab + 1 >= args.Length) commerce = ReleaseCommerceSession.TryOpen();
        else
        {
            // A lab file the session refuses is reported, and the tool starts without commerce.
            try { commerce = CommerceSession.Open(args[lab + 1]); }
            catch (Exception exception) when (exception is System.IO.IOException or UnauthorizedAccessException or System.Text.Json.JsonException or System.IO.InvalidDataException or FormatException)
            {
                MessageBox.Show(exception.Message, "LandeNo Screenshot");
            }
        }
        app.Run(new MainWindow(preferences, commerce));
    }
}
