/*
 * Carries out the app's dialog and shell operations on the Avalonia desktop: file and folder
 * pickers, save dialogs, the clipboard, the settings and about windows, and opening folders or
 * links with the operating system. Every UI call goes through Owner(), which picks the active
 * window or else the main window. Without a classic desktop lifetime, pickers return null or an
 * empty list and windows open without an owner. Titles and file-type labels come from Text(),
 * which falls back to the key itself. Picked storage items are turned into local paths, and items
 * without one are dropped.
 */
namespace SteganographyOnlineCodec.Client.Services;

using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;
using SteganographyOnlineCodec.Client.ViewModels;
using SteganographyOnlineCodec.Client.Views;

public sealed class DesktopDialogs : IUserDialogs
{
    /// <summary>
    /// Called on every settings opening, so each window gets a fresh view model.
    /// </summary>
    private readonly Func<SettingsViewModel> _settingsFactory;

    public DesktopDialogs(Func<SettingsViewModel> settingsFactory)
    {
        _settingsFactory = settingsFactory;
    }

    /// <summary>
    /// Encode and decode accept the same image types; both allow picking several files.
    /// </summary>
    public Task<IReadOnlyList<string>> PickEncodeFilesAsync()
        => PickFilesAsync(multiple: true, ["*.png", "*.jpg", "*.jpeg", "*.gif", "*.bmp", "*.webp"], "FileTypeImages");

    public Task<IReadOnlyList<string>> PickDecodeFilesAsync()
        => PickFilesAsync(multiple: true, ["*.png", "*.jpg", "*.jpeg", "*.gif", "*.bmp", "*.webp"], "FileTypeImages");

    public async Task<string?> PickFolderAsync()
    {
        var top = TopLevel();
        if (top == null)
        {
            return null;
        }

        var folders = await top.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = Text("EncodeOutputFolder"),
            AllowMultiple = false,
        });
        // Null when the user cancels or the chosen folder has no local path.
        return folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
    }

    public async Task<string?> SavePngFileAsync(string suggestedName)
    {
        var top = TopLevel();
        if (top == null)
        {
            return null;
        }

        var file = await top.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = Text("EncodeAction"),
            SuggestedFileName = suggestedName,
            DefaultExtension = "png",
            FileTypeChoices = [new FilePickerFileType(Text("FileTypePng")) { Patterns = ["*.png"] }],
        });
        // Null when the dialog is cancelled or the chosen item has no local path.
        return file?.TryGetLocalPath();
    }

    public async Task<string?> PickTextFileAsync()
    {
        var files = await PickFilesAsync(false, ["*.txt"], "FileTypeText");
        return files.Count > 0 ? files[0] : null;
    }

    public async Task<string?> SaveTextFileAsync(string suggestedName)
    {
        var top = TopLevel();
        if (top == null)
        {
            return null;
        }

        var file = await top.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = Text("ActionSaveFile"),
            SuggestedFileName = suggestedName,
            DefaultExtension = "txt",
            FileTypeChoices = [new FilePickerFileType(Text("FileTypeText")) { Patterns = ["*.txt"] }],
        });
        return file?.TryGetLocalPath();
    }

    public async Task<string?> GetClipboardTextAsync()
    {
        var clipboard = TopLevel()?.Clipboard;
        // Null when no window is available.
        return clipboard == null ? null : await clipboard.TryGetTextAsync();
    }

    public async Task SetClipboardTextAsync(string? text)
    {
        var clipboard = TopLevel()?.Clipboard;
        // A null text leaves the clipboard unchanged.
        if (clipboard != null && text != null)
        {
            await clipboard.SetTextAsync(text);
        }
    }

    public async Task ShowSettingsAsync()
    {
        var window = new SettingsWindow { DataContext = _settingsFactory() };
        var owner = Owner();
        if (owner != null)
        {
            // With an owner the call waits until the window closes; without one, Show returns at
            // once.
            await window.ShowDialog(owner);
        }
        else
        {
            window.Show();
        }
    }

    public async Task ShowAboutAsync()
    {
        var window = new AboutWindow();
        var owner = Owner();
        if (owner != null)
        {
            await window.ShowDialog(owner);
        }
        else
        {
            window.Show();
        }
    }

    public void OpenFolder(string? path)
    {
        // Missing or blank paths are ignored rather than handed to the shell.
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
        {
            return;
        }

        ProcessStartInfo info;
        if (OperatingSystem.IsWindows())
        {
            // The path is wrapped in quotes because the arguments string goes to explorer.exe as
            // written, so a path with spaces stays one argument.
            info = new ProcessStartInfo("explorer.exe", $"\"{path}\"") { UseShellExecute = true };
        }
        else if (OperatingSystem.IsMacOS())
        {
            // An argument list, not a string, so a path with spaces stays one argument.
            info = new ProcessStartInfo("open", [path]);
        }
        else
        {
            info = new ProcessStartInfo("xdg-open", [path]);
        }

        Process.Start(info);
    }

    public void OpenUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return;
        }

        // Shell execute hands the URL to the system's default handler.
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    private async Task<IReadOnlyList<string>> PickFilesAsync(bool multiple, string[] patterns, string typeKey)
    {
        var top = TopLevel();
        if (top == null)
        {
            return Array.Empty<string>();
        }

        var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Text("EncodeBrowse"),
            AllowMultiple = multiple,
            FileTypeFilter = [new FilePickerFileType(Text(typeKey)) { Patterns = patterns }],
        });
        // The null and blank paths are filtered out first, so the Cast to string sees only real
        // paths.
        return files.Select(file => file.TryGetLocalPath()).Where(path => !string.IsNullOrWhiteSpace(path)).Cast<string>().ToArray();
    }

    /// <summary>
    /// Returns the key itself when there is no shared localization or the lookup yields null.
    /// </summary>
    private static string Text(string key) => LocalizationService.Shared?[key] ?? key;

    private static TopLevel? TopLevel() => Owner();

    private static Window? Owner()
    {
        // Prefers the window that has focus, so dialogs open over it; otherwise MainWindow is
        // used.
        return Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime
            ? lifetime.Windows.OfType<Window>().FirstOrDefault(window => window.IsActive) ?? lifetime.MainWindow
            : null;
    }
}
