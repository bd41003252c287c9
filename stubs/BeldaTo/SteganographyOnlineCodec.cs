/*
 * Stand-in for the vendor's codec SDK and its online service, run in process. The HttpClient is
 * held but unused: nothing goes over the network. Without a key it works as the service's guest
 * (demo) mode; there is no licence server here, so a key is never accepted: login reports it as
 * not active, and encode or decode with a key fail with error 100.
 *
 * The work itself is real: PBKDF2-SHA256 (random 16-byte salt, 100,000 rounds) derives an
 * AES-256-GCM key, and magic, salt, nonce, tag, length and ciphertext go, bit by bit, into the
 * lowest bit of R, G and B of each pixel in order. Images are read as unpremultiplied RGBA 8888 so
 * the bits survive, and always written as PNG.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SkiaSharp;

namespace BeldaTo;

public sealed class SteganographyOnlineCodec : IDisposable
{
    private const int SaltSize = 16;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const int Rounds = 100_000;
    private static readonly byte[] Magic = "STG1"u8.ToArray();
    // Header layout: magic, salt, nonce, tag, then the ciphertext length.
    private static readonly int SaltOffset = Magic.Length;
    private static readonly int NonceOffset = SaltOffset + SaltSize;
    private static readonly int TagOffset = NonceOffset + NonceSize;
    private static readonly int HeaderSize = TagOffset + TagSize + sizeof(int);

    // Demo limits of the guest mode: 16 password characters, 256 message characters, 2 MiB a file.
    private static readonly LimitsInfo DemoLimits = new() { MaxPasswordLen = 16, MaxMessageLen = 256, MaxFileSize = 2 * 1024 * 1024 };

    private readonly string? _apiKey;
    private readonly HttpClient _http;

    public SteganographyOnlineCodec(string? apiKey, HttpClient http)
    {
        _apiKey = string.IsNullOrWhiteSpace(apiKey) ? null : apiKey;
        _http = http;
    }

    public Task<LoginResult> LoginAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Guest and key alike get an inactive licence: no key can be confirmed without the server.
        return Task.FromResult(new LoginResult { License = Inactive(), Limits = DemoLimits });
    }

    public Task<EncodeResult> EncodeAsync(string inputImagePath, string message, string password,
        string outputImagePath, CancellationToken cancellationToken = default)
        => Task.Run(() =>
        {
            CheckRequest(inputImagePath, password);
            if (string.IsNullOrEmpty(message)) throw Fail(4, "The message is empty.");
            if (message.Length > DemoLimits.MaxMessageLen) throw Fail(9, "The message is longer than the limit.");

            var (info, pixels) = ReadImage(inputImagePath);
            var payload = Seal(message, password);
            if (payload.Length > Capacity(pixels)) throw Fail(2, "The message does not fit in the image.");
            cancellationToken.ThrowIfCancellationRequested();

            for (var bit = 0; bit < payload.Length * 8; bit++)
            {
                var index = ChannelIndex(bit);
                var value = (payload[bit / 8] >> (7 - bit % 8)) & 1;
                pixels[index] = (byte)((pixels[index] & 0xFE) | value);
            }

            using var image = SKImage.FromPixelCopy(info, pixels);
            using var png = image.Encode(SKEncodedImageFormat.Png, 100);
            try
            {
                File.WriteAllBytes(outputImagePath, png.ToArray());
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                throw Fail(99, outputImagePath);
            }

            return new EncodeResult { License = Inactive(), Limits = DemoLimits };
        }, cancellationToken);

    public Task<DecodeResult> DecodeAsync(string inputImagePath, string password, CancellationToken cancellationToken = default)
        => Task.Run(() =>
        {
            CheckRequest(inputImagePath, password);
            var (_, pixels) = ReadImage(inputImagePath);
            var capacity = Capacity(pixels);
            if (capacity < HeaderSize) throw Fail(6, "The image holds no hidden message.");

            var header = Extract(pixels, 0, HeaderSize);
            var length = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(HeaderSize - sizeof(int)));
            if (!header.AsSpan(0, Magic.Length).SequenceEqual(Magic) || length < 0 || length > capacity - HeaderSize)
                throw Fail(6, "The image holds no hidden message.");

            var salt = header.AsSpan(SaltOffset, SaltSize);
            var nonce = header.AsSpan(NonceOffset, NonceSize);
            var tag = header.AsSpan(TagOffset, TagSize);
            var cipher = Extract(pixels, HeaderSize, length);
            var plain = new byte[length];
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                using var aes = new AesGcm(DeriveKey(password, salt), TagSize);
                aes.Decrypt(nonce, cipher, tag, plain);
            }
            catch (CryptographicException)
            {
                throw Fail(7, "The password is wrong.");
            }

            return new DecodeResult { Message = Encoding.UTF8.GetString(plain), License = Inactive(), Limits = DemoLimits };
        }, cancellationToken);

    public void Dispose()
    {
        // The HttpClient belongs to the caller, and nothing else is held.
    }

    private static LicenseInfo Inactive() => new() { ActivationStatus = false };

    // Checks shared by encode and decode, in the service's order.
    private void CheckRequest(string inputImagePath, string password)
    {
        if (_apiKey is not null) throw Fail(100, "The activation key is invalid or expired.");
        if (string.IsNullOrEmpty(inputImagePath) || !File.Exists(inputImagePath)) throw Fail(4, "The input file is missing.");
        if (new FileInfo(inputImagePath).Length > DemoLimits.MaxFileSize) throw Fail(3, "The file is larger than the limit.");
        if (string.IsNullOrEmpty(password)) throw Fail(4, "The password is empty.");
        if (password.Length > DemoLimits.MaxPasswordLen) throw Fail(10, "The password is longer than the limit.");
    }

    private static (SKImageInfo Info, byte[] Pixels) ReadImage(string path)
    {
        using var codec = SKCodec.Create(path) ?? throw Fail(5, "The file is not a readable image.");
        var info = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul);
        if (codec.GetPixels(info, out var pixels) != SKCodecResult.Success) throw Fail(5, "The file is not a readable image.");
        return (info, pixels);
    }

    private static byte[] Seal(string message, string password)
    {
        var plain = Encoding.UTF8.GetBytes(message);
        var payload = new byte[HeaderSize + plain.Length];
        Magic.CopyTo(payload, 0);
        var salt = payload.AsSpan(SaltOffset, SaltSize);
        var nonce = payload.AsSpan(NonceOffset, NonceSize);
        RandomNumberGenerator.Fill(salt);
        RandomNumberGenerator.Fill(nonce);
        BinaryPrimitives.WriteInt32BigEndian(payload.AsSpan(HeaderSize - sizeof(int)), plain.Length);
        using var aes = new AesGcm(DeriveKey(password, salt), TagSize);
        aes.Encrypt(nonce, plain, payload.AsSpan(HeaderSize), payload.AsSpan(TagOffset, TagSize));
        return payload;
    }

    private static byte[] DeriveKey(string password, ReadOnlySpan<byte> salt)
        => Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, Rounds, HashAlgorithmName.SHA256, 32);

    // How many payload bytes the image holds: three bits a pixel, one in each of R, G and B.
    private static int Capacity(byte[] pixels) => pixels.Length / 4 * 3 / 8;

    // The RGBA byte that carries payload bit number bit: R, G, B of each pixel in turn, A skipped.
    private static int ChannelIndex(int bit) => bit / 3 * 4 + bit % 3;

    // Reads count bytes starting at byte offset from the lowest bits of R, G and B, in pixel order.
    private static byte[] Extract(byte[] pixels, int offset, int count)
    {
        var bytes = new byte[count];
        for (var i = 0; i < count * 8; i++)
        {
            var bit = offset * 8 + i;
            bytes[i / 8] |= (byte)((pixels[ChannelIndex(bit)] & 1) << (7 - i % 8));
        }

        return bytes;
    }

    private static SteganographyApiException Fail(int error, string message) => new(error, message)
    {
        Raw = JsonSerializer.SerializeToElement(new { error, message, limits = DemoLimits }, JsonSerializerOptions.Web),
    };
}
