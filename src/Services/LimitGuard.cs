/*
 * Checks user input against the service limits on the client, before any request. Each check
 * returns null when the input passes, otherwise localized error text. When no limits are known,
 * only the "required" checks apply.
 */
namespace SteganographyOnlineCodec.Client.Services;

using BeldaTo;

// Клиентская проверка лимитов до запроса.
public static class LimitGuard
{
    public static bool IsEncodeExtension(string path)
    {
        // Lowercasing makes ".PNG" match too; a path without an extension gives an empty string
        // and fails.
        var extension = System.IO.Path.GetExtension(path).ToLowerInvariant();
        return extension is ".png" or ".jpg" or ".jpeg" or ".gif" or ".bmp" or ".webp";
    }

    public static string? CheckPassword(string password, LimitsInfo? limits, LocalizationService loc)
    {
        if (string.IsNullOrEmpty(password))
        {
            return loc["ErrorPasswordRequired"];
        }

        // A limit of 0 or below means no password length check.
        if (limits is not { MaxPasswordLen: > 0 })
        {
            return null;
        }

        return password.Length <= limits.MaxPasswordLen
            ? null
            : loc.Format("ErrorPasswordTooLong", limits.MaxPasswordLen);
    }

    public static string? CheckMessage(string message, LimitsInfo? limits, LocalizationService loc)
    {
        if (string.IsNullOrEmpty(message))
        {
            return loc["ErrorMessageRequired"];
        }

        // Only a negative limit skips the check, so a limit of 0 rejects every non-empty message.
        // With a limit of 100, a 101-character message fails. Length counts UTF-16 code units.
        if (limits is null || limits.MaxMessageLen < 0)
        {
            return null;
        }

        return message.Length <= limits.MaxMessageLen
            ? null
            : loc.Format("ErrorMessageTooLongLocal", limits.MaxMessageLen);
    }

    public static string? CheckFileSize(long size, LimitsInfo? limits, LocalizationService loc)
    {
        // As with passwords, 0 or below means no size limit.
        if (limits is not { MaxFileSize: > 0 })
        {
            return null;
        }

        return size <= limits.MaxFileSize
            ? null
            : loc.Format("ErrorFileTooBig", SizeText.Format(limits.MaxFileSize));
    }
}
