/*
 * Stores the user's analytics choice as one fixed text value in a file under the given root.
 * Reading gives true or false, or null when the file is absent, unreadable or holds any other
 * text.
 */
using System.IO;

namespace LandeNo.Player.App;

public static class AnalyticsChoiceStore
{
    public static string Encode(bool enabled) =>
        "analytics-1-three-market-20260913:" + (enabled ? "enabled" : "disabled");

    public static bool? Read(string analyticsRoot)
    {
        try
        {
            var text = File.ReadAllText(Path.Combine(analyticsRoot, "disclosure.choice"));
            if (text == Encode(true)) return true;
            if (text == Encode(false)) return false;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
        }
        return null;
    }

    public static void Write(string analyticsRoot, bool enabled)
    {
        Directory.CreateDirectory(analyticsRoot);
        var target = Path.Combine(analyticsRoot, "disclosure.choice");
        var temporary = target + ".tmp";
        File.WriteAllText(temporary, Encode(enabled));
        // The text is written to a side file and then moved over the target with overwrite, so the
        // target is not written in place.
        File.Move(temporary, target, true);
    }
}
