/*
 * Sends a machine's license check to the server as an AES-GCM encrypted envelope and turns the
 * encrypted reply back into a LicenseResponse. PostAsync requires an https endpoint, wraps the
 * request fields with Encrypt, posts them, and hands the raw reply bytes to Decrypt. Both
 * directions use the 32-byte key checked in the constructor and bind version, Unix-second
 * timestamp and nonce into the GCM associated data, so changing any of them makes the tag check
 * fail. Decrypt also rejects replies with another version, a timestamp more than 300 seconds from
 * local time, or fields of the wrong length.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Persistence;

internal sealed class LicenseApiClient
{
    /// <summary>
    /// Stamped on every outgoing envelope and the only version a reply may carry.
    /// </summary>
    private const int EnvelopeVersion = 1;
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Must be exactly 32 bytes, which makes every AesGcm instance below use AES-256.
    /// </summary>
    private readonly byte[] _encryptionKey;

    public LicenseApiClient(HttpClient httpClient, string base64Key)
    {
        _httpClient = httpClient;
        // Throws FormatException for text that is not base64, before the length check runs.
        _encryptionKey = Convert.FromBase64String(base64Key);
        if (_encryptionKey.Length is not 32)
        {
            throw new CryptographicException("Invalid license encryption key.");
        }
    }

    public async Task<LicenseResponse> PostAsync(
        Uri endpoint,
        string licenseKey,
        string productCode,
        string machineId,
        string machineName,
        string version,
        CancellationToken cancellationToken)
    {
        // Runs before any serialization or network traffic, so a bad endpoint never sends the
        // license key anywhere.
        EnsureHttpsEndpoint(endpoint);

        // The anonymous object's snake_case property names become the encrypted JSON field names,
        // and only the outer envelope is sent in clear.
        byte[] requestBody = JsonSerializer.SerializeToUtf8Bytes(Encrypt(new
        {
            license_key = licenseKey,
            product_code = productCode,
            machine_id = machineId,
            machine_name = machineName,
            version = version
        }));
        using HttpRequestMessage request = new(HttpMethod.Post, endpoint)
        {
            Content = new ByteArrayContent(requestBody)
        };
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/vnd.syvebex.license+json");

        using HttpResponseMessage response = await _httpClient
            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        // The body is read for every status, so 4xx replies still go through Decrypt and must
        // themselves be valid encrypted envelopes.
        byte[] responseBody = await response.Content
            .ReadAsByteArrayAsync(cancellationToken)
            .ConfigureAwait(false);
        // Only 5xx codes become HttpRequestException, carrying the status code for callers.
        if (response.StatusCode >= HttpStatusCode.InternalServerError)
        {
            throw new HttpRequestException(
                "License service unavailable.",
                inner: null,
                statusCode: response.StatusCode);
        }

        return Decrypt(responseBody);
    }

    /// <summary>
    /// Wire shape in both directions: binary fields are base64, the nonce is lowercase hex.
    /// </summary>
    private sealed class EncryptedEnvelope
    {
        [JsonPropertyName("v")]
        public int Version { get; set; }

        [JsonPropertyName("ts")]
        public long Timestamp { get; set; }

        [JsonPropertyName("nonce")]
        public string Nonce { get; set; } = string.Empty;

        [JsonPropertyName("iv")]
        public string Iv { get; set; } = string.Empty;

        [JsonPropertyName("data")]
        public string Data { get; set; } = string.Empty;

        [JsonPropertyName("tag")]
        public string Tag { get; set; } = string.Empty;
    }

    private EncryptedEnvelope Encrypt<T>(T value)
    {
        long timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // 16 random bytes give a 32-character hex nonce.
        string nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        // A fresh random 12-byte IV per call, the size AesGcm expects.
        byte[] iv = RandomNumberGenerator.GetBytes(12);
        byte[] plaintext = JsonSerializer.SerializeToUtf8Bytes(value);
        // GCM output is the same length as its input, so no padding room is needed.
        byte[] ciphertext = new byte[plaintext.Length];
        byte[] tag = new byte[16];
        // For version 1, timestamp 1700000000 and nonce "ab…" the associated data is
        // "1:1700000000:ab…", authenticated but not encrypted.
        byte[] associatedData = Encoding.UTF8.GetBytes(ResponseAssociatedData(EnvelopeVersion, timestamp, nonce));

        using AesGcm gcm = new(_encryptionKey, tagSizeInBytes: 16);
        gcm.Encrypt(iv, plaintext, ciphertext, tag, associatedData);
        return new EncryptedEnvelope
        {
            Version = EnvelopeVersion,
            Timestamp = timestamp,
            Nonce = nonce,
            Iv = Convert.ToBase64String(iv),
            Data = Convert.ToBase64String(ciphertext),
            Tag = Convert.ToBase64String(tag)
        };
    }

    private LicenseResponse Decrypt(byte[] payload)
    {
        try
        {
            // A JSON literal null deserializes to null and is rejected here.
            EncryptedEnvelope response = JsonSerializer.Deserialize<EncryptedEnvelope>(payload)
                ?? throw new CryptographicException("Invalid encrypted response.");
            if (response.Version != EnvelopeVersion)
            {
                throw new CryptographicException("Unsupported encrypted response version.");
            }

            DateTimeOffset now = DateTimeOffset.UtcNow;
            // Both directions count: with local time 1000, timestamps 700 through 1300 pass while
            // 1301 or 699 fail.
            if (Math.Abs(now.ToUnixTimeSeconds() - response.Timestamp) > 300)
            {
                throw new CryptographicException("Stale encrypted response.");
            }

            byte[] iv = Convert.FromBase64String(response.Iv);
            byte[] ciphertext = Convert.FromBase64String(response.Data);
            byte[] tag = Convert.FromBase64String(response.Tag);
            // Empty ciphertext is refused even though GCM would accept it.
            if (iv.Length is not 12 || tag.Length is not 16 || ciphertext.Length is 0)
            {
                throw new CryptographicException("Invalid encrypted response fields.");
            }

            byte[] plaintext = new byte[ciphertext.Length];
            byte[] associatedData = Encoding.UTF8.GetBytes(
                ResponseAssociatedData(response.Version, response.Timestamp, response.Nonce));
            using AesGcm gcm = new(_encryptionKey, tagSizeInBytes: 16);
            // A tag mismatch throws a CryptographicException subtype, which passes the catch
            // filter below unchanged.
            gcm.Decrypt(iv, ciphertext, tag, plaintext, associatedData);
            return JsonSerializer.Deserialize<LicenseResponse>(plaintext)
                ?? throw new CryptographicException("Invalid encrypted license response.");
        }
        catch (Exception exception)
            when (exception is JsonException or FormatException or ArgumentException)
        {
            // Parse and format failures are rewrapped so callers only need to handle
            // CryptographicException.
            throw new CryptographicException("Invalid encrypted response.", exception);
        }
    }

    private static string ResponseAssociatedData(int version, long timestamp, string nonce)
    {
        // The invariant culture keeps the digits ASCII in every locale, so both ends build
        // identical associated data bytes.
        return FormattableString.Invariant($"{version}:{timestamp}:{nonce}");
    }

    private static void EnsureHttpsEndpoint(Uri endpoint)
    {
        // Relative URIs are rejected first, because Scheme is only defined for absolute ones.
        if (!endpoint.IsAbsoluteUri || endpoint.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidOperationException("License endpoint must use https.");
        }
    }
}
