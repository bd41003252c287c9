/*
 * Wraps the SDK codec client behind ICodecGateway. One HttpClient lives as long as the gateway,
 * and the codec object is re-created whenever the activation key changes. Login, encode and decode
 * all go to the current codec, and login adds a check that a supplied key is reported active.
 * Dispose releases the codec and then the HttpClient.
 */
using System.Net.Http;
using BeldaTo;

namespace SteganographyOnlineCodec.Client.Services;

/// <summary>
/// Codec gateway backed by the SDK client; an activation key that the login does not confirm
/// as active is reported as an error.
/// </summary>
public sealed class SdkCodecGateway : ICodecGateway, IDisposable
{
    private readonly HttpClient _http;
    private readonly bool _disposeClient;
    private BeldaTo.SteganographyOnlineCodec _codec;
    private string? _apiKey;

    /// <summary>
    /// Both public constructors build their own HttpClient with a five-minute timeout and mark it
    /// as owned, so Dispose releases it.
    /// </summary>
    public SdkCodecGateway(string? apiKey)
        : this(apiKey, new HttpClient { Timeout = TimeSpan.FromMinutes(5) }, disposeClient: true)
    {
    }

    public SdkCodecGateway(string? apiKey, HttpMessageHandler handler)
        : this(apiKey, new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(5) }, disposeClient: true)
    {
    }

    private SdkCodecGateway(string? apiKey, HttpClient http, bool disposeClient)
    {
        _http = http;
        _disposeClient = disposeClient;
        _apiKey = Normalize(apiKey);
        _codec = Create(_apiKey);
    }

    public void SetApiKey(string? apiKey)
    {
        // The codec captures the key at construction, so a new one is swapped in and the old one disposed.
        _apiKey = Normalize(apiKey);
        // The new codec is built before the old one is disposed, so if creation throws, the
        // previous codec stays in place.
        var old = _codec;
        _codec = Create(_apiKey);
        old.Dispose();
    }

    public async Task<LoginResult> LoginAsync(CancellationToken cancellationToken = default)
    {
        var login = await _codec.LoginAsync(cancellationToken).ConfigureAwait(false);
        // Guest mode (no key) accepts any login result; with a key, a missing license or an
        // ActivationStatus that is false or null raises error code 100.
        if (!string.IsNullOrEmpty(_apiKey)
            && login.License?.ActivationStatus is not true)
        {
            throw new SteganographyApiException(100, "The activation key is invalid or expired.");
        }

        return login;
    }

    public Task<EncodeResult> EncodeAsync(string inputImagePath, string message, string password,
        string outputImagePath, CancellationToken cancellationToken = default)
        => _codec.EncodeAsync(inputImagePath, message, password, outputImagePath, cancellationToken);

    public Task<DecodeResult> DecodeAsync(string inputImagePath, string password, CancellationToken cancellationToken = default)
        => _codec.DecodeAsync(inputImagePath, password, cancellationToken);

    public void Dispose()
    {
        _codec.Dispose();
        if (_disposeClient)
        {
            _http.Dispose();
        }
    }

    /// <summary>
    /// Blank keys become null, which means guest mode; any other key is trimmed.
    /// </summary>
    private static string? Normalize(string? apiKey) => string.IsNullOrWhiteSpace(apiKey) ? null : apiKey.Trim();

    private BeldaTo.SteganographyOnlineCodec Create(string? apiKey) => new(apiKey, _http);
}
