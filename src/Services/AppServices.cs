/*
 * Builds the client's shared services once and wires them together, and maps stored theme names
 * onto Avalonia theme variants. The language is set before any view model is created, and the
 * gateway starts with whatever key is stored.
 */
using Avalonia.Styling;
using SteganographyOnlineCodec.Client.ViewModels;

namespace SteganographyOnlineCodec.Client.Services;

public sealed class AppServices
{
    private AppServices(LocalizationService loc, SettingsStore settings, SdkCodecGateway codec, SessionState session, MainViewModel main)
    {
        Loc = loc;
        Settings = settings;
        Codec = codec;
        Session = session;
        Main = main;
    }

    public LocalizationService Loc { get; }
    public SettingsStore Settings { get; }
    public SdkCodecGateway Codec { get; }
    public SessionState Session { get; }
    public MainViewModel Main { get; }

    public static AppServices CreateDefault()
    {
        var settings = new SettingsStore();
        var loc = new LocalizationService();
        loc.SetLanguage(settings.Current.Language);

        var codec = new SdkCodecGateway(settings.LoadKey());
        var session = new SessionState();
        var batch = new BatchJobService(codec);
        // Declared before the dialogs so the settings factory can read it later; until main is
        // assigned, the busy check returns false.
        MainViewModel? main = null;
        // Each call of this factory builds a new SettingsViewModel on the same shared services.
        var dialogs = new DesktopDialogs(() => new SettingsViewModel(
            loc,
            settings,
            codec,
            session,
            () => main?.IsBusy ?? false));

        main = new MainViewModel(loc, settings, codec, session, batch, dialogs);

        return new AppServices(loc, settings, codec, session, main);
    }

    public void ApplyTheme()
    {
        if (Avalonia.Application.Current is null) return;
        Avalonia.Application.Current.RequestedThemeVariant = AppThemes.For(Settings.Current.Theme);
    }
}

public static class AppThemes
{
    /// <summary>
    /// A named variant that inherits from Dark, so resources not defined for Dim fall back to the
    /// dark ones.
    /// </summary>
    public static ThemeVariant Dim { get; } = new("Dim", ThemeVariant.Dark);

    public static ThemeVariant For(string theme) => theme switch
    {
        "dark" => ThemeVariant.Dark,
        "dim" => Dim,
        _ => ThemeVariant.Light
    };
}
