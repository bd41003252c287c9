/*
 * Loads one JSON string table per supported culture when it is constructed. It then works out an
 * effective culture from the stored choice ("auto" or a code) and the UI culture. Keys are looked
 * up through the indexer, falling back to English and then to the key itself. SetLanguage
 * re-resolves the culture and raises change notifications for the indexer and for every property,
 * so bindings and the markup extension refresh. The constructor publishes the instance through
 * Shared before loading, so markup reads the most recently constructed service.
 */
using System.ComponentModel;
using System.Globalization;
using System.Text.Json;

namespace SteganographyOnlineCodec.Client.Services;

/// <summary>Lokalizacja z katalogów JSON, po jednym pliku na kulturę (Assets/i18n).</summary>
public sealed class LocalizationService : INotifyPropertyChanged
{
    /// <summary>Kody obsługiwanych kultur.</summary>
    public static readonly string[] Languages =
    [
        "en", "pl", "de", "es", "fr", "pt-BR", "it", "uk", "ja", "zh-Hans"
    ];

    /// <summary>Katalogi tłumaczeń według kodu kultury.</summary>
    private readonly Dictionary<string, Dictionary<string, string>> _catalogs = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>stored choice of language ("auto" or culture code).</summary>
    private string _language = "auto";

    /// <summary>
    /// Resolved culture code that the indexer reads first; it is always one of Languages, because
    /// ResolveEffective only returns canonical codes or "en".
    /// </summary>
    private string _effective = "en";

    public LocalizationService(string? catalogDirectory = null)
    {
        Shared = this;
        // Without an explicit directory, catalogues are read from Assets/i18n beside the
        // application binaries.
        var dir = catalogDirectory ?? Path.Combine(AppContext.BaseDirectory, "Assets", "i18n");
        foreach (var code in Languages)
        {
            Load(dir, code);
        }

        // Starts in automatic mode from the current UI culture; for example, a de-AT UI culture
        // gives "de".
        Apply("auto", CultureInfo.CurrentUICulture);
    }

    /// <summary>Ostatnio utworzona instancja, używana przez rozszerzenie znaczników.</summary>
    public static LocalizationService? Shared { get; private set; }

    /// <summary>Aktualne żądanie użytkownika: "auto" albo kod kultury.</summary>
    public string Language => _language;

    /// <summary>Kod kultury zastosowany w tym katalogu (en, pl, …).</summary>
    public string EffectiveCulture => _effective;

    /// <summary>Tłumaczenie klucza; w razie braku tekst angielski, a na końcu sam klucz.</summary>
    public string this[string key]
    {
        get
        {
            // Lookup order example: with effective "pl" and a key missing from pl.json but present
            // in en.json, the English text is returned; a key missing from both is returned
            // unchanged, so a missing entry appears in the UI as its key.
            if (_catalogs.TryGetValue(_effective, out var current) && current.TryGetValue(key, out var value))
            {
                return value;
            }

            if (_catalogs.TryGetValue("en", out var en) && en.TryGetValue(key, out var fallback))
            {
                return fallback;
            }

            return key;
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Formats a translated string with the current culture.</summary>
    public string Format(string key, params object[] args)
    {
        // The current thread culture formats numbers and dates in the arguments, and it need not
        // match the effective catalogue culture.
        return string.Format(CultureInfo.CurrentCulture, this[key], args);
    }

    /// <summary>Switches the language and notifies bindings.</summary>
    public void SetLanguage(string language)
    {
        SetLanguage(language, CultureInfo.CurrentUICulture);
    }

    public void SetLanguage(string language, CultureInfo uiCulture)
    {
        Apply(language, uiCulture);
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Language)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EffectiveCulture)));
        // "Item" and "Item[]" are the names that indexer bindings listen for, and the empty name
        // tells listeners that every property changed.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item"));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }

    /// <summary>Native name of a known culture.</summary>
    public static string Endonym(string code)
    {
        return code switch
        {
            "en" => "English",
            "pl" => "Polski",
            "de" => "Deutsch",
            "es" => "Español",
            "fr" => "Français",
            "pt-BR" => "Português (Brasil)",
            "it" => "Italiano",
            "uk" => "Українська",
            "ja" => "日本語",
            "zh-Hans" => "简体中文",
            _ => code,
        };
    }

    /// <summary>The effective culture for the UI culture or the explicit setting.</summary>
    public static string ResolveEffective(string? language, CultureInfo uiCulture)
    {
        if (!string.IsNullOrWhiteSpace(language) && !language.Equals("auto", StringComparison.OrdinalIgnoreCase))
        {
            // An explicit but unsupported code such as "zh-TW" yields null here and falls through
            // to the UI culture.
            var explicitCulture = Canonical(language);
            if (explicitCulture != null)
            {
                return explicitCulture;
            }
        }

        // Traditional Chinese UI cultures get English rather than the Simplified Chinese
        // catalogue.
        if (IsTraditionalChinese(uiCulture.Name))
        {
            return "en";
        }

        // The full name is tried before the two-letter language: "pt-PT" maps to "pt-BR" by
        // prefix, while "fr-CA" misses the exact match and resolves through "fr".
        return Canonical(uiCulture.Name) ?? Canonical(uiCulture.TwoLetterISOLanguageName) ?? "en";
    }

    private static bool IsTraditionalChinese(string name)
    {
        return name.StartsWith("zh-TW", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("zh-HK", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("zh-Hant", StringComparison.OrdinalIgnoreCase);
    }

    private static string? Canonical(string? name)
    {
        if (string.IsNullOrWhiteSpace(name) || IsTraditionalChinese(name))
        {
            return null;
        }

        // Any remaining zh name, such as "zh-CN" or "zh-Hans-SG", maps to the single Simplified
        // catalogue, since traditional names were rejected above.
        if (name.StartsWith("zh", StringComparison.OrdinalIgnoreCase))
        {
            return "zh-Hans";
        }

        if (name.StartsWith("pt", StringComparison.OrdinalIgnoreCase))
        {
            return "pt-BR";
        }

        return name.ToLowerInvariant() switch
        {
            "en" => "en",
            "pl" => "pl",
            "de" => "de",
            "es" => "es",
            "fr" => "fr",
            "it" => "it",
            "uk" => "uk",
            "ja" => "ja",
            _ => null,
        };
    }

    private void Apply(string language, CultureInfo uiCulture)
    {
        // The raw request is stored even when unsupported, so Language can report a code that
        // EffectiveCulture does not match.
        _language = string.IsNullOrWhiteSpace(language) ? "auto" : language;
        _effective = ResolveEffective(_language, uiCulture);
    }

    private void Load(string directory, string culture)
    {
        var path = Path.Combine(directory, culture + ".json");
        if (!File.Exists(path))
        {
            // A missing file leaves an empty catalogue, so that culture falls back to English for
            // every key.
            _catalogs[culture] = new Dictionary<string, string>(StringComparer.Ordinal);
            return;
        }

        // A malformed file lets the JsonException propagate out of the constructor, while a file
        // containing JSON null becomes an empty table.
        _catalogs[culture] = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new Dictionary<string, string>();
    }
}
