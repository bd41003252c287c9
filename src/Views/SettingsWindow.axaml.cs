/*
 * Code-behind for the settings window: the constructor loads the markup and its bindings, and two
 * click handlers close the window or open the credits purchase page in the default browser.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace SteganographyOnlineCodec.Client.Views;

public partial class SettingsWindow : Window
{
    public const string BuyCreditsUrl = "https://www.vendor.example/products/steganography-online-codec/buy";

    public SettingsWindow()
    {
        InitializeComponent();
    }

    private void CloseClick(object? sender, RoutedEventArgs e) => Close();

    private void OpenBuy(object? sender, RoutedEventArgs e)
    {
        // Shell execution hands the URL to the operating system's default handler; without it .NET
        // would try to launch the URL as an executable.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(BuyCreditsUrl)
        {
            UseShellExecute = true
        });
    }
}
