/*
 * Defines the disposable contract for the online encoding service: an API-key login check, hiding
 * a password-protected message in an image saved to an output path, and reading it back, each
 * cancellable.
 */
using BeldaTo;

namespace SteganographyOnlineCodec.Client.Services;

public interface ICodecGateway : IDisposable
{
    Task<LoginResult> LoginAsync(CancellationToken cancellationToken = default);

    Task<EncodeResult> EncodeAsync(
        string inputImagePath,
        string message,
        string password,
        string outputImagePath,
        CancellationToken cancellationToken = default);

    Task<DecodeResult> DecodeAsync(
        string inputImagePath,
        string password,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Replaces the API key used by later calls; it returns nothing, so it cannot report whether
    /// the key is accepted.
    /// </summary>
    void SetApiKey(string? apiKey);
}
