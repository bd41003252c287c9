/*
 * Code-behind for the About window: it writes the assembly version into the markup's version text
 * block, and its click handlers open the product page through the shell or close the window.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace SteganographyOnlineCodec.Client.Views;

public partial class AboutWindow : Window
{
    public const string ProductUrl = "https://www.vendor.example/products/steganography-online-codec";

    public AboutWindow()
    {
        InitializeComponent();
        var version = typeof(AboutWindow).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
        var versionText = this.FindControl<TextBlock>("VersionText");
        if (versionText is not null)
        {
            versionText.Text = version;
        }
    }

    private void OpenProduct(object? sender, RoutedEventArgs e)
        => Open(ProductUrl);

    private void CloseClick(object? sender, RoutedEventArgs e) => Close();

    private static void Open(string url)
        => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
}
