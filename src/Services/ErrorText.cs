/*
 * Turns a SteganographyApiException into localized text, chosen by its numeric Error code. For
 * codes 3, 9 and 10 it fills in the limit from the limits object in the raw JSON error body. If
 * the limit is missing, the text says it is unknown. The caller decides whether code 100 means no
 * credits or a bad key.
 */
namespace SteganographyOnlineCodec.Client.Services;

using System.Globalization;
using BeldaTo;

// Человекочитаемый текст ошибки API. Для error=3/9/10 подставляем лимит из блока limits
// в ответе с ошибкой.
public static class ErrorText
{
    public static string Describe(SteganographyApiException exception, LocalizationService loc, bool creditsExhausted = false)
    {
        // The size check comes before the sign check, so file sizes always go through
        // SizeText.Format. For counts, a negative value means unlimited. Example: maxMessageLen -1
        // gives the Unlimited text, and 500 gives "500" in the current culture.
        string Limit(string property, bool asSize)
        {
            var value = TryGetLimitLong(exception, property);
            if (!value.HasValue)
            {
                return loc["Unknown"];
            }

            if (asSize)
            {
                return SizeText.Format(value.Value);
            }

            if (value.Value < 0)
            {
                return loc["Unlimited"];
            }

            return value.Value.ToString(CultureInfo.CurrentCulture);
        }

        return exception.Error switch
        {
            -1 => loc.Format("ErrorConnection", exception.Message),
            1 => loc.Format("ErrorUnknown", exception.Message),
            2 => loc["ErrorMessageTooLong"],
            3 => loc.Format("ErrorImageTooBig", Limit("maxFileSize", asSize: true)),
            4 => loc.Format("ErrorInvalidInput", exception.Message),
            5 => loc["ErrorInvalidImageFormat"],
            6 => loc["ErrorImageMalformed"],
            7 => loc["ErrorInvalidPassword"],
            9 => loc.Format("ErrorLimitMessage", Limit("maxMessageLen", asSize: false)),
            10 => loc.Format("ErrorLimitPassword", Limit("maxPasswordLen", asSize: false)),
            99 => loc.Format("ErrorOutputFile", exception.Message),
            // 100 — «неверный ключ доступа» или «кредиты исчерпаны»; какой случай, сообщает вызывающий.
            100 => loc[creditsExhausted ? "ErrorNoCredits" : "ErrorInvalidKey"],
            _ => loc.Format("ErrorUnknown", string.IsNullOrEmpty(exception.Message) ? exception.Error.ToString(CultureInfo.InvariantCulture) : exception.Message),
        };
    }

    // Лимит из блока limits в теле ответа с ошибкой; null, если его нет.
    public static long? TryGetLimitLong(SteganographyApiException exception, string propertyName)
    {
        if (!exception.Raw.HasValue)
        {
            return null;
        }

        var root = exception.Raw.Value;
        if (!root.TryGetProperty("limits", out var limits))
        {
            return null;
        }

        if (!limits.TryGetProperty(propertyName, out var property) || property.ValueKind != System.Text.Json.JsonValueKind.Number)
        {
            return null;
        }

        // Whole numbers are read directly. A fractional value such as 2.5 fails TryGetInt64 and is
        // rounded away from zero to 3.
        return property.TryGetInt64(out var value) ? value : (long)Math.Round(property.GetDouble(), MidpointRounding.AwayFromZero);
    }
}
