/*
 * Stand-in for the vendor's codec SDK and its online service: the reply and error types, with only
 * the members the client reads. Nothing here goes over the network.
 */
using System.Text.Json;

namespace BeldaTo;

public sealed class LicenseInfo
{
    public bool ActivationStatus { get; init; }
    public string? UserName { get; init; }
    public int? Type { get; init; }
    public int? UsagesTotal { get; init; }
    public int? UsagesCount { get; init; }
}

public sealed class LimitsInfo
{
    public int MaxPasswordLen { get; init; }
    public int MaxMessageLen { get; init; }
    public long MaxFileSize { get; init; }
}

public sealed class LoginResult
{
    public LicenseInfo? License { get; init; }
    public LimitsInfo? Limits { get; init; }
}

public sealed class EncodeResult
{
    public LicenseInfo? License { get; init; }
    public LimitsInfo? Limits { get; init; }
}

public sealed class DecodeResult
{
    public string Message { get; init; } = string.Empty;
    public LicenseInfo? License { get; init; }
    public LimitsInfo? Limits { get; init; }
}

/// <summary>An error reply: its numeric code, its text and, when the service sent one, its JSON body.</summary>
public sealed class SteganographyApiException(int error, string message) : Exception(message)
{
    public int Error { get; } = error;

    /// <summary>The error body, e.g. {"error":9,"message":"…","limits":{"maxMessageLen":256,…}}.</summary>
    public JsonElement? Raw { get; init; }
}
