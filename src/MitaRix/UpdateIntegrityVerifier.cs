/*
 * Checks a downloaded file against an expected Base64 SHA-512 digest. A blank, malformed or
 * wrong-length digest gives false rather than an exception.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace MitaRix;

internal static class UpdateIntegrityVerifier
{
    public static async Task<bool> VerifySha512Async(string filePath, string expectedBase64Sha512)
    {
        if (string.IsNullOrWhiteSpace(expectedBase64Sha512))
        {
            return false;
        }

        byte[] expectedHash;

        try
        {
            expectedHash = Convert.FromBase64String(expectedBase64Sha512.Trim());
        }
        catch (FormatException)
        {
            return false;
        }

        // A SHA-512 digest is 64 bytes, so any other decoded length is rejected before the file is
        // opened.
        if (expectedHash.Length != SHA512.HashSizeInBytes)
        {
            return false;
        }

        // A missing or unreadable file throws here instead of returning false.
        await using var stream = new FileStream(
            filePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 81920,
            useAsync: true);

        var actualHash = await SHA512.HashDataAsync(stream);
        // The comparison takes the same time wherever the bytes first differ.
        return CryptographicOperations.FixedTimeEquals(actualHash, expectedHash);
    }
}
