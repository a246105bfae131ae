/*
 * Decrypted license reply: activation flag, status text and an optional server time string, read
 * from snake_case JSON.
 */
using System.Text.Json.Serialization;

namespace Persistence;

internal sealed class LicenseResponse
{
    [JsonPropertyName("active")]
    public bool Active { get; set; }

    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;

    [JsonPropertyName("server_time")]
    public string? ServerTime { get; set; }
}
