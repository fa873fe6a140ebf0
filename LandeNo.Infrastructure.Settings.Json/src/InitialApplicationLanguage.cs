/*
 * Picks the first UI language code by trying the installer selection, then the Windows UI culture,
 * and finally falling back to "en". Each mapper returns null for input it does not recognize, so
 * the null-coalescing chain moves on to the next source.
 */
using System.Globalization;

namespace LandeNo.Infrastructure.Settings.Json;

public static class InitialApplicationLanguage
{
    public static string Resolve(string? installerSelection, CultureInfo windowsUiCulture) =>
        MapInstallerSelection(installerSelection) ?? MapWindowsUiCulture(windowsUiCulture) ?? "en";

    static string? MapInstallerSelection(string? selection)
    {
        if (string.IsNullOrWhiteSpace(selection)) return null;
        // The value is trimmed before matching, so " 1028 " yields "zh-Hant". Matching here is
        // case-sensitive, unlike the culture mapper.
        return selection.Trim() switch
        {
            "2052" or "zh-CN" or "zh-Hans" => "zh-CN",
            "1028" or "zh-TW" or "zh-Hant" => "zh-Hant",
            "1033" or "en-US" or "en" => "en",
            _ => null
        };
    }

    static string? MapWindowsUiCulture(CultureInfo culture)
    {
        var name = culture.Name;
        // Any English region, such as "en-GB", maps to "en". Neutral "zh" and other Chinese
        // regions return null.
        if (name.StartsWith("en-", StringComparison.OrdinalIgnoreCase) || name.Equals("en", StringComparison.OrdinalIgnoreCase)) return "en";
        if (name.Equals("zh-CN", StringComparison.OrdinalIgnoreCase) || name.Equals("zh-SG", StringComparison.OrdinalIgnoreCase) || name.Equals("zh-Hans", StringComparison.OrdinalIgnoreCase)) return "zh-CN";
        if (name.Equals("zh-TW", StringComparison.OrdinalIgnoreCase) || name.Equals("zh-HK", StringComparison.OrdinalIgnoreCase) || name.Equals("zh-MO", StringComparison.OrdinalIgnoreCase) || name.Equals("zh-Hant", StringComparison.OrdinalIgnoreCase)) return "zh-Hant";
        return null;
    }
}
