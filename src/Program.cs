/*
 * Starts the client on the classic desktop lifetime, with the platform detected at run time and
 * the Inter font.
 */
using Avalonia;

namespace SteganographyOnlineCodec.Client;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args) => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UsePlatformDetect().WithInterFont();
}
