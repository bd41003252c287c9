/*
 * The application: loads the styles and theme resources, and on the desktop builds the shared
 * services, applies the stored theme, opens the main window and logs in once, which fills the
 * limits, counters and licence state.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using SteganographyOnlineCodec.Client.Services;
using SteganographyOnlineCodec.Client.Views;

namespace SteganographyOnlineCodec.Client;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var services = AppServices.CreateDefault();
            services.ApplyTheme();
            desktop.MainWindow = new MainWindow { DataContext = services.Main };
            _ = services.Main.RefreshLicenseAsync();
        }

        base.OnFrameworkInitializationCompleted();
    }
}
