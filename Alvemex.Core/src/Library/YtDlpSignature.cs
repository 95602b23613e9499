using System.Security.Cryptography;
using System.Text;

namespace Alvemex.Core.Library;

// Verification of yt-dlp's release signature (SHA2-256SUMS.sig): an
// OpenPGP version 4 signature packet over the checksum manifest, checked
// against a pinned RSA public key (exponent 65537).
public static class YtDlpSignature
{
    public const string Fingerprint = "AC0CBBE6848D6A873464AF4E57CF65933B5A7581";

    public const string Modulus =
        "9Kxfc4xjwLdLYZbeQtXm83HAFV+zW9b/nqkI5PlhGXUxE1QoN1gDOZ4AK5R3Zv32as1IDvqQGKwetBinoO331A3/ktFxShGXXkS2HgGqqioUom1WpQ47zgTs7bt1utOxyxE0AKgO8Ez7iLdlqpqS+tDSHMq9uy8apoHTd5jb2doizvmz9Jykfwvj4BPR+MrcsA2tdszMej5mQp1Tjjrul2RBZnVMcXUPXxQ6nfS3ASmNiwznEmKNbGmNGFomVh7c1aGbtZDs450uRY6v8gRySyJgx+6TcR5u7Pz52rq6ZkBbQxa7pLftpYQ56SlJhq/yP9yB6h/1/vZz6EuLoqkOR6W5QfASvuFn6WohIO+S577jj32SDymMl2v9AO0KIzMIDqw/PKM0/lQpCpJCfoo12e4BzY5nAWlHSiu3wyBDmCOty8nOkFpBkE4oBX30lF1hwwjvWlzYT93o6hVoBjLQlLK25HCZFrlmO6uQEcv9OR20jNyuA1PXqrZ8ZoldVkPJ17iPSYCUEb4eT05J8uS7cas3Jqr1jvU4xwW67NeATxDvX3F8Si/whQW81w0r7wIAK3aqpTKJ3EP8onE5Xy+qsyfBChYqlteEDE3QJ+krrmU6HVwk4iJ8KE+1o47hTyinb3x9Rj+G56nc058y8QkgyBLX8nz7CF/vRiOyZJP82Y0=";

    public const string SumsFileName = "SHA2-256SUMS";
    public const string SignatureFileName = "SHA2-256SUMS.sig";

    /// <summary>
    /// Every read builds a new parameter set with a freshly decoded modulus.
    /// </summary>
    public static RSAParameters Key => new()
    {
        Modulus = Convert.FromBase64String(Modulus),
        Exponent = [0x01, 0x00, 0x01],
    };

    // Never throws on bad or truncated input: out-of-range reads,
    // overflowing lengths and crypto failures are all mapped to false.
    public static bool Verify(byte[] data, byte[] signature, RSAParameters key)
    {
        // Any other exception type still propagates to the caller.
        try
        {
            return VerifyCore(data, signature, key);
        }
        catch (Exception exception) when (
            exception is IndexOutOfRangeException
            or ArgumentException
            or CryptographicException
            or OverflowException)
        {
            return false;
        }
    }

    private static bool VerifyCore(byte[] data, byte[] sig, RSAParameters key)
    {
        // OpenPGP packet header, new format (0x40 set) or old format
        int p = 0;
        var first = sig[p++];
        if ((first & 0x80) == 0)
        {
            return false;
        }

        int tag, end;
        if ((first & 0x40) != 0)
        {
            tag = first & 0x3f;
            var length = sig[p++];
            if (length < 0xc0)
            {
                end = length;
            }
            else if (length < 0xe0)
            {
                // Two-octet length: first octet 0xc5, second 0x10 gives (5 << 8) + 0x10 + 0xc0 =
                // 1488.
                end = ((length - 0xc0) << 8) + sig[p++] + 0xc0;
            }
            else if (length == 0xff)
            {
                // A length above int.MaxValue throws OverflowException here, which Verify turns
                // into false.
                end = checked((int)ReadUInt32(sig, p));
                p += 4;
            }
            else
            {
                // Partial body lengths (0xe0 to 0xfe) are not accepted.
                return false;
            }
        }
        else
        {
            // Old format: the tag sits in bits 5 to 2 and the low two bits give the length type.
            // Type 3, indeterminate length, is rejected.
            tag = first >> 2 & 0x0f;
            switch (first & 0x03)
            {
                case 0:
                    end = sig[p++];
                    break;
                case 1:
                    end = (sig[p] << 8) | sig[p + 1];
                    p += 2;
                    break;
                case 2:
                    end = checked((int)ReadUInt32(sig, p));
                    p += 4;
                    break;
                default:
                    return false;
            }
        }
        // Tag 2 is a signature packet; it must fill the whole input.
        if (tag != 2 || end <= 0 || p + end != sig.Length)
        {
            return false;
        }

        // The hashed part of the packet begins at the version octet.
        var signedDataStart = p;

        // version 4, signature type 0x00 (binary document), public-key algorithm 1 (RSA)
        if (sig[p++] != 0x04 || sig[p++] != 0x00 || sig[p++] != 0x01)
        {
            return false;
        }

        // OpenPGP hash algorithm id
        var digest = sig[p++] switch
        {
            0x08 => HashAlgorithmName.SHA256,
            0x09 => HashAlgorithmName.SHA384,
            0x0a => HashAlgorithmName.SHA512,
            _ => default,
        };
        if (digest == default)
        {
            return false;
        }

        // hashed subpackets: the hashed part ends after them
        var hashedLength = (sig[p] << 8) | sig[p + 1];
        // The hashed subpackets are skipped without parsing, but they stay inside the hashed
        // range.
        p += 2 + hashedLength;
        var hashedEnd = p;

        // unhashed subpackets
        var unhashedLength = (sig[p] << 8) | sig[p + 1];
        // Unhashed subpackets fall outside the signed range and are never hashed.
        p += 2 + unhashedLength;

        // left 16 bits of the hash
        p += 2;

        // signature MPI: bit count, then the value, up to the end of the packet
        var signatureBits = (sig[p] << 8) | sig[p + 1];
        p += 2;
        // Converts the bit count to whole bytes, e.g. 4095 bits gives 512 bytes.
        var signatureLength = (signatureBits + 7) / 8;
        if (p + signatureLength != sig.Length)
        {
            return false;
        }
        // This covers the packet from the version octet through the hashed subpackets.
        var signedAttributesLength = hashedEnd - signedDataStart;

        var streamed = IncrementalHash.CreateHash(digest);
        try
        {
            // The order is fixed: document, then the hashed part of the packet, then the trailer.
            // Any other order gives a different digest.
            streamed.AppendData(data);
            streamed.AppendData(sig, signedDataStart, signedAttributesLength);
            // The v4 trailer is 0x04 0xff followed by the hashed length as a 32-bit big-endian
            // value.
            streamed.AppendData([0x04, 0xff, (byte)(signedAttributesLength >> 24),
                (byte)(signedAttributesLength >> 16), (byte)(signedAttributesLength >> 8),
                (byte)signedAttributesLength]);
            var hash = streamed.GetHashAndReset();

            // The signature is left-padded to exactly one modulus width
            // before verification.
            var modulusLength = key.Modulus!.Length;
            if (signatureLength > modulusLength)
            {
                return false;
            }
            // The MPI carries no leading zero bytes, so a 511-byte value gets one zero byte in
            // front for a 512-byte modulus.
            var padded = new byte[modulusLength];
            Array.Copy(sig, p, padded, modulusLength - signatureLength, signatureLength);

            using var rsa = RSA.Create();
            rsa.ImportParameters(key);
            return rsa.VerifyHash(hash, padded, digest, RSASignaturePadding.Pkcs1);
        }
        finally
        {
            streamed.Dispose();
        }
    }

    /// <summary>
    /// Reads big-endian, as OpenPGP lengths are stored.
    /// </summary>
    private static uint ReadUInt32(byte[] b, int p) =>
        ((uint)b[p] << 24) | ((uint)b[p + 1] << 16) | ((uint)b[p + 2] << 8) | b[p + 3];

    // The digest recorded for fileName in a checksum manifest:
    // "<64 hex>  <name>" or "<64 hex> *<name>". The name must match exactly
    // after the separator. More than one entry for the file, or a digest
    // that is not hex, yields null. Other lines are skipped.
    public static string? HashFor(byte[] sums, string fileName)
    {
        string? found = null;
        foreach (var raw in Encoding.UTF8.GetString(sums).Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            var separator = line.IndexOf(' ');
            // The digest field must be exactly 64 characters before the first space; spaces and a
            // '*' binary marker before the name are ignored.
            if (separator != 64 || line[(separator + 1) ..].TrimStart(' ', '*') != fileName)
            {
                continue;
            }
            if (found != null)
            {
                // A second entry makes the result null even if it repeats the same digest.
                return null;
            }
            // The digest is returned in lower case, whatever case the manifest uses.
            var hash = line[..64].ToLowerInvariant();
            if (!hash.All(Uri.IsHexDigit))
            {
                return null;
            }
            found = hash;
        }
        return found;
    }
}
