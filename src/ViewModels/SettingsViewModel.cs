/*
 * Backs the settings screen: three pages switched by an index, language choices kept in sync with
 * stored settings, three theme flags over one stored theme string, and an activation key that is
 * saved, handed to the codec gateway and then checked by a login. Login results land in the shared
 * session. Every displayed licence and limit text is a computed property, re-announced by
 * RefreshText whenever the session or the localization service raises PropertyChanged. Key changes
 * are refused while the supplied busy check returns true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BeldaTo;
using SteganographyOnlineCodec.Client.Services;

namespace SteganographyOnlineCodec.Client.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    private readonly LocalizationService _loc;
    private readonly SettingsStore _settings;
    private readonly ICodecGateway _codec;
    /// <summary>
    /// Asked before each key change; when it returns true, saving or clearing the key is refused
    /// with a message.
    /// </summary>
    private readonly Func<bool> _isBusy;

    public IReadOnlyList<LanguageChoice> LanguageChoices { get; }

    public SessionState Session { get; }
    [ObservableProperty] private int _selectedPage;
    public bool IsLanguagePage => SelectedPage == 0;
    public bool IsAppearancePage => SelectedPage == 1;
    public bool IsActivationPage => SelectedPage == 2;
    [ObservableProperty] private string _activationKey = string.Empty;
    [ObservableProperty] private string? _activationError;
    [ObservableProperty] private bool _isRefreshing;
    /// <summary>
    /// Set while ChooseLanguage updates IsSelected flags, so the call made by a choice that becomes
    /// selected returns at once instead of recursing.
    /// </summary>
    private bool _syncingLanguage;

    public bool IsLight
    {
        // Any stored theme other than "dark" or "dim", including an unknown one, counts as light,
        // matching the fallback in AppThemes.For.
        get => _settings.Current.Theme is not ("dark" or "dim");
        // Only true acts; false is ignored, so the theme changes only when some flag is set to
        // true.
        set { if (value) ChooseTheme("light"); }
    }

    public bool IsDim
    {
        get => _settings.Current.Theme == "dim";
        set { if (value) ChooseTheme("dim"); }
    }

    public bool IsDark
    {
        get => _settings.Current.Theme == "dark";
        set { if (value) ChooseTheme("dark"); }
    }

    public SettingsViewModel(LocalizationService loc, SettingsStore settings, ICodecGateway codec, SessionState session, Func<bool> isBusy)
    {
        _loc = loc;
        _settings = settings;
        _codec = codec;
        Session = session;
        _isBusy = isBusy;
        // A missing stored key shows as an empty box rather than null.
        ActivationKey = settings.LoadKey() ?? string.Empty;
        // "auto" is placed first, ahead of the service's language codes; each choice calls back
        // into ChooseLanguage when it becomes selected.
        LanguageChoices = LocalizationService.Languages
            .Prepend("auto")
            .Select(code => new LanguageChoice(code, LabelFor(code), ChooseLanguage))
            .ToArray();
        // The stored language already matches here, so this call only marks the matching choice as
        // selected, without saving.
        ChooseLanguage(_settings.Current.Language);
        // Both sources can change the displayed texts, so any change on either re-raises all of
        // them.
        _loc.PropertyChanged += (_, _) => RefreshText();
        Session.PropertyChanged += (_, _) => RefreshText();
    }

    /// <summary>
    /// Keeps the three page flags in step with the index; only 0, 1 and 2 show a page.
    /// </summary>
    partial void OnSelectedPageChanged(int value)
    {
        OnPropertyChanged(nameof(IsLanguagePage));
        OnPropertyChanged(nameof(IsAppearancePage));
        OnPropertyChanged(nameof(IsActivationPage));
    }

    [RelayCommand]
    private void ShowLanguage() => SelectedPage = 0;

    [RelayCommand]
    private void ShowAppearance() => SelectedPage = 1;

    [RelayCommand]
    private void ShowActivation() => SelectedPage = 2;

    /// <summary>
    /// A dash is shown until a login has supplied limits.
    /// </summary>
    public string PasswordLimitText => Session.Limits is not null ? Session.Limits.MaxPasswordLen.ToString() : "—";
    /// <summary>
    /// A negative message limit means no limit: -1 shows the localized "Unlimited", while 500 shows
    /// "500".
    /// </summary>
    public string MessageLimitText => Session.Limits is not null
        ? Session.Limits.MaxMessageLen < 0 ? _loc["Unlimited"] : Session.Limits.MaxMessageLen.ToString()
        : "—";
    public string FileLimitText => Session.Limits is not null ? SizeText.Format(Session.Limits.MaxFileSize) : "—";
    public string LicenseTypeText => _loc[Session.LicenseTypeKey];
    public string PurchasedCreditsText => Session.UsagesTotal?.ToString() ?? "—";
    public string RegisteredName => string.IsNullOrWhiteSpace(Session.UserName) ? "—" : Session.UserName!;

    [RelayCommand]
    private async Task SaveKeyAsync()
    {
        // Nothing is saved or sent while busy; the error is set and the key is left as typed.
        if (_isBusy()) { ActivationError = _loc["ActivationBusy"]; return; }

        ActivationError = null;
        // The key is stored and given to the gateway before the login, so RefreshAsync
        // authenticates with the new key.
        _settings.SaveKey(ActivationKey);
        _codec.SetApiKey(ActivationKey);
        await RefreshAsync();
    }

    [RelayCommand]
    private async Task ClearKeyAsync()
    {
        if (_isBusy()) { ActivationError = _loc["ActivationBusy"]; return; }

        // Clearing passes null, not the empty string, to both the store and the gateway.
        ActivationKey = string.Empty;
        ActivationError = null;
        _settings.SaveKey(null);
        _codec.SetApiKey(null);
        await RefreshAsync();
    }

    [RelayCommand]
    private Task RefreshKeyAsync() => RefreshAsync();

    /// <summary>
    /// Logs in with the gateway's current key, copies the licence and limits into the session and
    /// re-raises the texts. Only SteganographyApiException becomes an ActivationError; other
    /// exceptions propagate. IsRefreshing is reset either way.
    /// </summary>
    public async Task RefreshAsync()
    {
        IsRefreshing = true;
        ActivationError = null;

        try
        {
            var result = await _codec.LoginAsync(CancellationToken.None);
            Session.ApplyLogin(result.License, result.Limits);
            RefreshText();
        }
        catch (SteganographyApiException ex)
        {
            ActivationError = ErrorText.Describe(ex, _loc, false);
        }
        finally
        {
            IsRefreshing = false;
        }
    }

    /// <summary>
    /// Runs when a choice becomes selected and once from the constructor. It saves and switches the
    /// language only when the code differs, ignoring case. It then marks only the matching choice
    /// as selected and clears all the others.
    /// </summary>
    private void ChooseLanguage(string language)
    {
        if (_syncingLanguage) return;

        if (!string.Equals(_settings.Current.Language, language, StringComparison.OrdinalIgnoreCase))
        {
            _settings.Current.Language = language;
            _settings.Save();
            _loc.SetLanguage(language);
        }

        _syncingLanguage = true;
        try
        {
            foreach (var choice in LanguageChoices)
            {
                var selected = string.Equals(choice.Code, language, StringComparison.OrdinalIgnoreCase);
                // Writing only on change avoids extra notifications. A choice turning true calls
                // back here and is stopped by _syncingLanguage.
                if (choice.IsSelected != selected) choice.IsSelected = selected;
            }
        }
        finally
        {
            _syncingLanguage = false;
        }
    }

    /// <summary>
    /// "auto" gets a localized label that RefreshText keeps current. Other codes show their endonym
    /// and are not relabeled by RefreshText.
    /// </summary>
    private string LabelFor(string code) => code == "auto" ? _loc["SettingsAuto"] : LocalizationService.Endonym(code);

    private void ChooseTheme(string theme)
    {
        _settings.Current.Theme = theme;
        _settings.Save();
        // Without a running Application the choice is still saved, just not applied.
        if (Application.Current is { } app) app.RequestedThemeVariant = AppThemes.For(theme);
        OnPropertyChanged(nameof(IsLight));
        OnPropertyChanged(nameof(IsDim));
        OnPropertyChanged(nameof(IsDark));
    }

    private void RefreshText()
    {
        OnPropertyChanged(nameof(PasswordLimitText));
        OnPropertyChanged(nameof(MessageLimitText));
        OnPropertyChanged(nameof(FileLimitText));
        OnPropertyChanged(nameof(LicenseTypeText));
        OnPropertyChanged(nameof(PurchasedCreditsText));
        OnPropertyChanged(nameof(RegisteredName));
        // Only the "auto" label depends on the interface language, so only it is relabeled.
        var auto = LanguageChoices.FirstOrDefault(choice => choice.Code == "auto");
        if (auto is not null) auto.Label = _loc["SettingsAuto"];
    }
}

public partial class LanguageChoice : ObservableObject
{
    private readonly Action<string> _select;
    public LanguageChoice(string code, string label, Action<string> select)
    {
        Code = code;
        _label = label;
        _select = select;
    }

    public string Code { get; }

    [ObservableProperty] private string _label;
    [ObservableProperty] private bool _isSelected;

    /// <summary>
    /// Only selection triggers the callback; deselection does nothing, so the owner must clear the
    /// other choices itself.
    /// </summary>
    partial void OnIsSelectedChanged(bool value)
    {
        if (value) _select(Code);
    }
}
