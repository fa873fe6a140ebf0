using System;

namespace LandeNo.Player.Controller;

public static class FolderImport
{
    private static readonly Comparison<string> PathOrder = (a, b) =>
    {
        int c = StringComparer.OrdinalIgnoreCase.Compare(a, b);
        // Case-insensitive ties fall back to ordinal, so paths differing only by case get a fixed
        // order.
        if (c == 0)
        {
            return StringComparer.Ordinal.Compare(a, b);
        }
        return c;
    };
}
