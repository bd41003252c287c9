/*
 * Declares the user interactions the app needs as awaitable calls: file, folder and save pickers,
 * clipboard access, and the settings and about dialogs; only the folder and link openers are
 * synchronous.
 */
namespace SteganographyOnlineCodec.Client.Services;

public interface IUserDialogs
{
    /// <summary>
    /// Multi-file pickers return a list, while single-choice pickers return a nullable path.
    /// </summary>
    Task<IReadOnlyList<string>> PickEncodeFilesAsync();

    Task<IReadOnlyList<string>> PickDecodeFilesAsync();

    Task<string?> PickFolderAsync();

    Task<string?> SavePngFileAsync(string suggestedName);

    Task<string?> PickTextFileAsync();

    Task<string?> SaveTextFileAsync(string suggestedName);

    Task<string?> GetClipboardTextAsync();

    Task SetClipboardTextAsync(string text);

    Task ShowSettingsAsync();

    Task ShowAboutAsync();

    void OpenFolder(string path);

    void OpenUrl(string url);
}
