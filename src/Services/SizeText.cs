/*
 * Turns a byte count into a short size string with a 1024-based unit and up to two decimals,
 * always using a period as the decimal separator.
 */
using System.Globalization;

namespace SteganographyOnlineCodec.Client.Services;

/// <summary>Human-readable file sizes (steps of 1024, up to two decimals).</summary>
public static class SizeText
{
    public static string Format(long sizeBytes)
    {
        if (sizeBytes <= 0)
        {
            return "0 bytes";
        }

        string[] units = ["bytes", "kB", "MB", "GB", "TB", "PB", "EB", "ZB", "YB"];
        double n = sizeBytes;
        var unit = 0;
        // Example: 1536 bytes divides once to 1.5, giving "1.5 kB"; zero and negative sizes
        // already returned "0 bytes" above.
        while (n >= 1024 && unit < units.Length - 1)
        {
            n /= 1024;
            unit++;
        }

        var rounded = Math.Round(n * 100) / 100;
        return string.Format(CultureInfo.InvariantCulture, "{0:0.##} {1}", rounded, units[unit]);
    }
}
