/*
 * Keeps user preferences as camel-case JSON in settings.json under the per-user application data
 * folder, with the activation key stored separately in activation.key. The constructor creates the
 * folder and loads the settings once; callers change Current and then call Save to persist it. The
 * key goes through SecretProtector. On Windows it is encrypted with DPAPI for the current user;
 * elsewhere it is written as plain text restricted to owner read and write.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SteganographyOnlineCodec.Client.Services;

/// <summary>Non-sensitive client preferences (never the API key or password).</summary>
public sealed class AppSettings
{
    /// <summary>"auto", "light" or "dark".</summary>
    public string Theme { get; set; } = "light";

    public string? OutputFolder { get; set; }

    public bool UseOutputFolder { get; set; }

    /// <summary><c>auto</c> uses the system culture; otherwise one of supported codes.</summary>
    public string Language { get; set; } = "auto";
}

/// <summary>
/// Persistence for desktop settings; the activation key is protected with Windows DPAPI
/// (current user) or kept in an owner-only file on other systems. Corrupt settings files
/// fall back to defaults.
/// </summary>
public sealed class SettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    public SettingsStore(string? directory = null)
    {
        DirectoryPath = directory
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BeldaTo", "Steganography Online Codec");
        // CreateDirectory does nothing if the folder already exists, so this is harmless on later
        // runs.
        Directory.CreateDirectory(DirectoryPath);
        Current = Load();
    }

    public string DirectoryPath { get; }

    public AppSettings Current { get; private set; }

    public void Save()
    {
        // The folder is recreated in case it was removed after construction.
        Directory.CreateDirectory(DirectoryPath);
        var json = JsonSerializer.Serialize(Current, JsonOptions);
        // Overwrites the whole file with every property of Current.
        File.WriteAllText(Path.Combine(DirectoryPath, "settings.json"), json);
    }

    /// <summary>The protected activation key, or null when none is stored.</summary>
    public string? LoadKey()
    {
        var keyFile = KeyPath();
        if (!File.Exists(keyFile))
        {
            return null;
        }

        // On Windows, a file that cannot be decrypted for the current user makes Unprotect throw
        // instead of returning null.
        return SecretProtector.Read(keyFile);
    }

    public void SaveKey(string? key)
    {
        var keyFile = KeyPath();
        // A blank or whitespace key deletes any stored key instead of writing an empty one.
        if (string.IsNullOrWhiteSpace(key))
        {
            if (File.Exists(keyFile))
            {
                File.Delete(keyFile);
            }

            return;
        }

        Directory.CreateDirectory(DirectoryPath);
        // The key is stored trimmed, so LoadKey returns it without surrounding whitespace.
        SecretProtector.Write(keyFile, key.Trim());
    }

    private AppSettings Load()
    {
        var path = Path.Combine(DirectoryPath, "settings.json");
        if (!File.Exists(path))
        {
            return new AppSettings();
        }

        try
        {
            // A file containing JSON null also gives defaults; only JsonException is caught, so
            // read errors such as denied access propagate.
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), JsonOptions) ?? new AppSettings();
        }
        catch (JsonException)
        {
            return new AppSettings();
        }
    }

    private string KeyPath() => Path.Combine(DirectoryPath, "activation.key");
}

/// <summary>OS-level protection for the secret: DPAPI on Windows, owner-only file elsewhere.</summary>
public static class SecretProtector
{
    public static void Write(string path, string secret)
    {
        if (OperatingSystem.IsWindows())
        {
            // No extra entropy is used, so only the same Windows user can decrypt the bytes.
            var protectedData = ProtectedData.Protect(Encoding.UTF8.GetBytes(secret), null, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(path, protectedData);
            return;
        }

        File.WriteAllText(path, secret);
        // Mode 0600 is applied after the text has been written.
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }

    public static string Read(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            var bytes = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }

        return File.ReadAllText(path);
    }
}
