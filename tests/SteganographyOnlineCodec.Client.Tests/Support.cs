/*
 * Test helpers: the headless application, a temporary folder with test images, a fake of the
 * user's dialogs and, for licences with credits (which the stand-in never grants), a fake gateway.
 */
using Avalonia;
using Avalonia.Headless;
using BeldaTo;
using SkiaSharp;
using SteganographyOnlineCodec.Client.Services;
using SteganographyOnlineCodec.Client.ViewModels;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(SteganographyOnlineCodec.Client.Tests.TestApp))]
// LocalizationService.Shared and the application theme are process-wide.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SteganographyOnlineCodec.Client.Tests;

/// <summary>
/// The assembly attribute names this class; BuildAvaloniaApp starts App on the headless platform,
/// so UI code can run without a window system.
/// </summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

public sealed class Sandbox : IDisposable
{
    /// <summary>
    /// Each instance gets a uniquely named temporary folder, which Dispose deletes with everything
    /// in it.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("stego-tests-").FullName;

    /// <summary>
    /// Creates the folder if needed and returns its full path; calling it again for the same name
    /// returns the same path.
    /// </summary>
    public string Dir(string name) => Directory.CreateDirectory(Path.Combine(Root, name)).FullName;

    /// <summary>Writes a patterned image, PNG or JPEG by extension.</summary>
    public string Image(string relative, int size = 48)
    {
        var path = Path.Combine(Root, relative);
        // Creates the parent folders, so nested relative paths such as "b/x.png" work.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var bitmap = new SKBitmap(size, size);
        for (var x = 0; x < size; x++)
            for (var y = 0; y < size; y++)
                bitmap.SetPixel(x, y, new SKColor((byte)(x * 5), (byte)(y * 5), (byte)(x ^ y)));
        // The check is case-sensitive and only ".jpg" gives JPEG; every other name, ".jpeg"
        // included, is written as PNG.
        var format = path.EndsWith(".jpg") ? SKEncodedImageFormat.Jpeg : SKEncodedImageFormat.Png;
        using var data = bitmap.Encode(format, 90);
        File.WriteAllBytes(path, data.ToArray());
        return path;
    }

    public void Dispose() => Directory.Delete(Root, recursive: true);
}

/// <summary>
/// The pickers answer from preset properties; the save, settings and about calls are logged in
/// Calls with a prefix, and the clipboard just stores the text.
/// </summary>
public sealed class FakeDialogs : IUserDialogs
{
    public List<string> Files { get; } = [];
    public string? Folder { get; set; }
    public string? PngTarget { get; set; }
    public string? TextFile { get; set; }
    public string? TextTarget { get; set; }
    public string? Clipboard { get; set; }
    public List<string> Calls { get; } = [];

    public Task<IReadOnlyList<string>> PickEncodeFilesAsync() => Task.FromResult<IReadOnlyList<string>>(Files);
    /// <summary>
    /// The encode and decode pickers both return the same Files list.
    /// </summary>
    public Task<IReadOnlyList<string>> PickDecodeFilesAsync() => Task.FromResult<IReadOnlyList<string>>(Files);
    public Task<string?> PickFolderAsync() => Task.FromResult(Folder);
    public Task<string?> SavePngFileAsync(string suggestedName) => Record("png " + suggestedName, PngTarget);
    public Task<string?> PickTextFileAsync() => Task.FromResult(TextFile);
    public Task<string?> SaveTextFileAsync(string suggestedName) => Record("txt " + suggestedName, TextTarget);
    public Task<string?> GetClipboardTextAsync() => Task.FromResult(Clipboard);
    public Task SetClipboardTextAsync(string text) { Clipboard = text; return Task.CompletedTask; }
    public Task ShowSettingsAsync() => Record("settings", null);
    public Task ShowAboutAsync() => Record("about", null);
    public void OpenFolder(string path) => Calls.Add("folder " + path);
    public void OpenUrl(string url) => Calls.Add(url);

    private Task<string?> Record(string call, string? answer)
    {
        Calls.Add(call);
        return Task.FromResult(answer);
    }
}

/// <summary>A registered licence with a number of credits; each request spends one.</summary>
public sealed class CreditCodec(int credits, Func<CancellationToken, Task>? gate = null) : ICodecGateway
{
    /// <summary>
    /// Requests is a public field so tests can read it; it is raised with Interlocked and also
    /// counts refused requests.
    /// </summary>
    private int _credits = credits;
    public int Requests;

    /// <summary>
    /// Reports the remaining credits as UsagesCount, against a fixed total of 10.
    /// </summary>
    public LicenseInfo License => new() { ActivationStatus = true, UserName = "Tester", Type = 1, UsagesTotal = 10, UsagesCount = _credits };

    public Task<LoginResult> LoginAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(new LoginResult { License = License, Limits = new LimitsInfo { MaxPasswordLen = 64, MaxMessageLen = -1, MaxFileSize = 0 } });

    public async Task<EncodeResult> EncodeAsync(string inputImagePath, string message, string password, string outputImagePath, CancellationToken cancellationToken = default)
    {
        await Spend(cancellationToken);
        // The message text is written as the output file instead of an encoded image.
        await File.WriteAllTextAsync(outputImagePath, message, cancellationToken);
        return new EncodeResult { License = License };
    }

    public async Task<DecodeResult> DecodeAsync(string inputImagePath, string password, CancellationToken cancellationToken = default)
    {
        await Spend(cancellationToken);
        return new DecodeResult { Message = "secret", License = License };
    }

    public void SetApiKey(string? apiKey) { }

    public void Dispose() { }

    private async Task Spend(CancellationToken token)
    {
        // An optional gate lets a test hold a request open until it chooses to release it.
        if (gate is not null) await gate(token);
        Interlocked.Increment(ref Requests);
        // With 1 credit, the first call drops it to 0 and passes; the second drops it to -1, which
        // resets it to 0 and throws code 100.
        if (Interlocked.Decrement(ref _credits) < 0)
        {
            Interlocked.Exchange(ref _credits, 0);
            throw new SteganographyApiException(100, "No credits.");
        }
    }
}

/// <summary>The main view model joined as AppServices joins it, with fake dialogs and temporary settings.</summary>
public sealed class Harness : IDisposable
{
    public Harness(ICodecGateway? codec = null)
    {
        Loc = new LocalizationService();
        Loc.SetLanguage("en");
        Settings = new SettingsStore(Box.Dir("settings"));
        // Without an injected codec, an SdkCodecGateway built with null is used.
        Codec = codec ?? new SdkCodecGateway(null);
        // The view model and the batch service share the same Codec instance.
        Main = new MainViewModel(Loc, Settings, Codec, Session, new BatchJobService(Codec), Dialogs);
    }

    /// <summary>
    /// Property initializers run before the constructor body, so Box, Session and Dialogs already
    /// exist when the constructor uses them.
    /// </summary>
    public Sandbox Box { get; } = new();
    public LocalizationService Loc { get; }
    public SettingsStore Settings { get; }
    public ICodecGateway Codec { get; }
    public SessionState Session { get; } = new();
    public FakeDialogs Dialogs { get; } = new();
    public MainViewModel Main { get; }

    /// <summary>
    /// The busy value is captured once, so the lambda always returns what was passed in.
    /// </summary>
    public SettingsViewModel NewSettings(bool busy = false) => new(Loc, Settings, Codec, Session, () => busy);

    public void Dispose()
    {
        // The codec is disposed before the sandbox folder is deleted.
        Codec.Dispose();
        Box.Dispose();
    }
}
