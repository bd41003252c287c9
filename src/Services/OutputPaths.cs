/*
 * Picks PNG output paths that never overwrite the source, an existing file, or a path already
 * handed out in the same batch. It also checks a password against a length range and four
 * character classes.
 */
namespace SteganographyOnlineCodec.Client.Services;

/// <summary>Collision-free name for results: <c>name.png</c>, <c>name-encoded.png</c>, <c>name (2).png</c>.</summary>
public static class OutputPaths
{
    public static string NextPngPath(string sourcePath, string outputFolder, ISet<string> reserved)
    {
        var baseName = Path.GetFileNameWithoutExtension(sourcePath);
        var candidate = Path.Combine(outputFolder, baseName + ".png");
        // Example: writing source C:\out\cat.png into C:\out would overwrite the source, so the
        // name becomes cat-encoded.png.
        if (SamePath(candidate, sourcePath))
        {
            candidate = Path.Combine(outputFolder, baseName + "-encoded.png");
        }

        var dir = Path.GetDirectoryName(candidate) ?? outputFolder;
        var stem = Path.GetFileNameWithoutExtension(candidate);
        var path = candidate;
        var counter = 2;
        // Numbering starts at 2 and repeats until a name is free, giving cat.png, then "cat
        // (2).png", then "cat (3).png"; the caller's set remembers earlier choices even before
        // those files exist on disk.
        while (reserved.Contains(Norm(path)) || File.Exists(path))
        {
            path = Path.Combine(dir, $"{stem} ({counter}).png");
            counter++;
        }

        reserved.Add(Norm(path));
        return path;
    }

    public static bool SamePath(string left, string right)
    {
        return string.Equals(Norm(left), Norm(right), StringComparison.OrdinalIgnoreCase);
    }

    public static string Norm(string path)
    {
        // Relative paths resolve against the current directory, and trailing separators are
        // trimmed so that both spellings of a folder compare equal.
        return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }
}

/// <summary>Stan listy kontrolnej hasła.</summary>
public readonly record struct PasswordChecklist(bool Length, bool Lower, bool Upper, bool Digit, bool Special)
{
    public static PasswordChecklist Evaluate(string? password, int? maxPasswordLen)
    {
        var value = password ?? string.Empty;
        // A missing, zero or negative limit means there is no upper bound.
        var maxLen = maxPasswordLen is > 0 ? maxPasswordLen : null;
        // The minimum is 12 unless the limit is lower: with a limit of 8, only passwords of
        // exactly 8 characters satisfy Length.
        var minLen = maxLen.HasValue ? Math.Min(12, maxLen.Value) : 12;

        return new PasswordChecklist(
            Length: value.Length >= minLen && (!maxLen.HasValue || value.Length <= maxLen.Value),
            Lower: value.Any(char.IsLower),
            Upper: value.Any(char.IsUpper),
            Digit: value.Any(char.IsDigit),
            Special: value.Any(c => !char.IsLetterOrDigit(c)));
    }
}
