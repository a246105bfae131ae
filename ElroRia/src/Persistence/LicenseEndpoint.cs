/*
 * Rebuilds the license server address at run time by XOR-ing each stored byte with a fixed mask,
 * then accepts it only as an absolute https URI.
 */
using System.Text;

namespace Persistence;

internal static class LicenseEndpoint
{
    private const byte Mask = 90;

    private static readonly byte[] MaskedBytes =
    [
        50, 46, 46, 42, 41, 96, 117, 117, 57, 47, 40, 44, 59, 41, 116, 53,
        40, 61, 117, 54, 51, 57, 63, 52, 41, 63, 117, 57, 47, 40, 44, 59,
        41, 5, 54, 51, 57, 63, 52, 41, 63, 5, 41, 63, 40, 44, 63, 40,
        117, 59, 42, 51, 117, 57, 50, 63, 57, 49, 5, 63, 52, 57, 40, 35,
        42, 46, 63, 62, 116, 42, 50, 42
    ];

    public static Uri GetEndpoint()
    {
        byte[] unmasked = new byte[MaskedBytes.Length];
        // XOR with the same mask is its own inverse, so storing a new address means XOR-ing its
        // UTF-8 bytes with 90.
        for (int index = 0; index < unmasked.Length; index++)
        {
            unmasked[index] = (byte)(MaskedBytes[index] ^ Mask);
        }

        // A fresh array is decoded on every call, and bytes that do not form an absolute https URI
        // throw instead of returning.
        if (!Uri.TryCreate(Encoding.UTF8.GetString(unmasked), UriKind.Absolute, out Uri? endpoint) ||
            endpoint.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidOperationException("License endpoint must use https.");
        }

        return endpoint;
    }
}
