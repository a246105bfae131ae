/*
 * Exercises three persistence pieces against fakes: the password hasher, both through its own
 * hashes and through hand-built stored strings; the licence API client; and the atomic file
 * writer. The licence tests share one random AES-GCM key. Reply seals server replies with it, and
 * Server is an in-memory transport that records each request body and answers with a fixed status
 * and body. Post wires both into a LicenseApiClient, so a test can check what was sent, what was
 * accepted and what was refused.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Persistence;

public class PersistenceTests
{
    [Fact]
    public void PasswordHasher_VerifiesItsOwnHashes_AndRefusesOtherForms()
    {
        var stored = PasswordHasher.HashPassword("correct horse");
        Assert.True(PasswordHasher.VerifyPassword("correct horse", stored));
        Assert.False(PasswordHasher.VerifyPassword("wrong horse", stored));

        // Builds a stored string by hand in the "algorithm$iterations$salt$hash" form
        // (PBKDF2-SHA256, 100,000 iterations, 16-byte salt, 32-byte hash), so the accepted format
        // is pinned without going through HashPassword.
        var salt = Convert.ToBase64String(new byte[16]);
        var hash = Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2("pw", new byte[16], 100_000, HashAlgorithmName.SHA256, 32));
        Assert.True(PasswordHasher.VerifyPassword("pw", $"pbkdf2-sha256$100000${salt}${hash}"));
        // Each of these changes one field and must fail: another algorithm name, 99,999 iterations
        // (just below the count that verifies), 2,000,001 iterations, a 15-byte salt, a hash cut
        // to 20 base64 characters, a salt that is not base64, and a missing hash field.
        Assert.False(PasswordHasher.VerifyPassword("pw", $"pbkdf2-sha1$100000${salt}${hash}"));
        Assert.False(PasswordHasher.VerifyPassword("pw", $"pbkdf2-sha256$99999${salt}${hash}"));
        Assert.False(PasswordHasher.VerifyPassword("pw", $"pbkdf2-sha256$2000001${salt}${hash}"));
        Assert.False(PasswordHasher.VerifyPassword("pw", $"pbkdf2-sha256$100000${Convert.ToBase64String(new byte[15])}${hash}"));
        Assert.False(PasswordHasher.VerifyPassword("pw", $"pbkdf2-sha256$100000${salt}${hash[..20]}"));
        Assert.False(PasswordHasher.VerifyPassword("pw", $"pbkdf2-sha256$100000$not base64!${hash}"));
        Assert.False(PasswordHasher.VerifyPassword("pw", $"pbkdf2-sha256$100000${salt}"));
    }

    /// <summary>
    /// Random per test run; Post hands it base64-encoded to the client, and Reply and the
    /// decryption check use the raw bytes, so both sides share one key.
    /// </summary>
    private static readonly byte[] Key = RandomNumberGenerator.GetBytes(32);
    private static readonly Uri Endpoint = new("https://licence.test/api/check");

    /// <summary>An encrypted reply the way the licence server seals one, with the tag optionally broken.</summary>
    private static byte[] Reply(int version, long timestamp, bool tamper = false)
    {
        var iv = RandomNumberGenerator.GetBytes(12);
        var plaintext = JsonSerializer.SerializeToUtf8Bytes(new { active = true, status = "active", server_time = "2026-12-18T00:00:00Z" });
        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[16];
        using var gcm = new AesGcm(Key, 16);
        // The associated data "version:timestamp:nonce" binds the envelope's v, ts and nonce
        // fields to the ciphertext, so a reply whose v or ts differs from what was sealed fails
        // the tag check.
        gcm.Encrypt(iv, plaintext, ciphertext, tag, Encoding.UTF8.GetBytes($"{version}:{timestamp}:00ff"));
        // XOR with 1 flips the low bit of the first tag byte only when tamper is set; XOR with 0
        // leaves the tag intact.
        tag[0] ^= (byte)(tamper ? 1 : 0);
        return JsonSerializer.SerializeToUtf8Bytes(new { v = version, ts = timestamp, nonce = "00ff", iv = Convert.ToBase64String(iv), data = Convert.ToBase64String(ciphertext), tag = Convert.ToBase64String(tag) });
    }

    private sealed class Server(HttpStatusCode status, byte[] body) : HttpMessageHandler
    {
        public List<byte[]> Requests { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests.Add(await request.Content!.ReadAsByteArrayAsync(cancellationToken));
            return new HttpResponseMessage(status) { Content = new ByteArrayContent(body) };
        }
    }

    private static Task<LicenseResponse> Post(Server server, Uri? endpoint = null) =>
        new LicenseApiClient(new HttpClient(server), Convert.ToBase64String(Key))
            .PostAsync(endpoint ?? Endpoint, "KEY-1", "PRODUCT", "MACHINE", "host", "1.0", CancellationToken.None);

    /// <summary>
    /// Unix seconds, the same unit Reply writes into ts.
    /// </summary>
    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    [Fact]
    public async Task LicenseApiClient_SealsTheRequest_AndOpensAValidReply()
    {
        var server = new Server(HttpStatusCode.OK, Reply(1, Now));

        var response = await Post(server);

        Assert.True(response.Active);
        Assert.Equal("active", response.Status);
        // Opens the captured request with the shared key and "1:ts:nonce" as associated data,
        // proving the client seals requests the same way replies are sealed and carries the
        // licence key only inside the ciphertext.
        var sent = JsonDocument.Parse(server.Requests[0]).RootElement;
        var plaintext = new byte[Convert.FromBase64String(sent.GetProperty("data").GetString()!).Length];
        using var gcm = new AesGcm(Key, 16);
        gcm.Decrypt(Convert.FromBase64String(sent.GetProperty("iv").GetString()!), Convert.FromBase64String(sent.GetProperty("data").GetString()!),
            Convert.FromBase64String(sent.GetProperty("tag").GetString()!), plaintext,
            Encoding.UTF8.GetBytes($"1:{sent.GetProperty("ts").GetInt64()}:{sent.GetProperty("nonce").GetString()}"));
        Assert.Equal("KEY-1", JsonDocument.Parse(plaintext).RootElement.GetProperty("license_key").GetString());
    }

    [Fact]
    public async Task LicenseApiClient_RefusesPlainHttp_StaleOrForeignReplies_AndServerErrors()
    {
        var unused = new Server(HttpStatusCode.OK, Reply(1, Now));
        // Plain http must throw before any request goes out, which is why Requests stays empty.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Post(unused, new Uri("http://licence.test/api/check")));
        Assert.Empty(unused.Requests);

        // A reply 301 seconds old counts as stale and version 2 as foreign. A broken tag uses
        // ThrowsAnyAsync because AesGcm reports it with a subclass of CryptographicException.
        await Assert.ThrowsAsync<CryptographicException>(() => Post(new Server(HttpStatusCode.OK, Reply(1, Now - 301))));
        await Assert.ThrowsAsync<CryptographicException>(() => Post(new Server(HttpStatusCode.OK, Reply(2, Now))));
        await Assert.ThrowsAnyAsync<CryptographicException>(() => Post(new Server(HttpStatusCode.OK, Reply(1, Now, tamper: true))));

        // A 503 comes back as HttpRequestException carrying the status code.
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => Post(new Server(HttpStatusCode.ServiceUnavailable, [])));
        Assert.Equal(HttpStatusCode.ServiceUnavailable, error.StatusCode);
    }

    [Fact]
    public async Task AtomicFileWriter_ReplacesAFileAndLeavesNoTemporaryFile()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var path = Path.Combine(folder, "report.txt");
        // The old content is longer than the new, so bytes left over from an in-place overwrite
        // without truncation would show in the read-back.
        await File.WriteAllTextAsync(path, "old text that is longer");

        await AtomicFileWriter.WriteAllTextAtomic(path, "new");

        Assert.Equal("new", await File.ReadAllTextAsync(path));
        // Only the target file may remain in the folder; any temporary file must be gone.
        Assert.Equal([path], Directory.GetFiles(folder));
        Directory.Delete(folder, true);
    }
}
