/*
 * Decrypts XML-encrypted data with a password, choosing AES-256 or Triple DES in CBC mode from the
 * EncryptionMethod Algorithm URI. TryDecryptXmlEncryptedData reads the Salt and IV attributes and
 * the CipherValue, asks TryResolveKeyDerivation for the PBKDF2 hash and iteration count, then gets
 * a configured cipher from CreateCipher and decrypts. GetAlgorithmUri and TryResolveAlgorithmUri
 * map between the enum and the URIs. All members are static and share no mutable state.
 */
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Pygmy.Win;

internal enum SsisEncryptionAlgorithm
{
    Aes256,
    TripleDes
}

internal static class SsisPasswordCryptography
{
    private const string Aes256CbcAlgorithm = "http://www.w3.org/2001/04/xmlenc#aes256-cbc";
    private const string TripleDesCbcAlgorithm = "http://www.w3.org/2001/04/xmlenc#tripledes-cbc";
    /// <summary>
    /// Iteration count used whenever no KeyAlgorithm attribute is declared, and always for Triple
    /// DES, where it is ignored.
    /// </summary>
    internal const int LegacyPbkdf2Iterations = 1000;
    /// <summary>
    /// Upper bound accepted for a declared KeyIterations value; larger counts are rejected rather
    /// than run.
    /// </summary>
    private const int MaximumPbkdf2Iterations = 1000000;

    /// <summary>
    /// A null IV makes the cipher generate a random one. Only AES uses salt, keyHashAlgorithm and
    /// keyIterations; Triple DES derives its key from the password alone. The caller owns and must
    /// dispose the returned cipher.
    /// </summary>
    public static SymmetricAlgorithm CreateCipher(
        SsisEncryptionAlgorithm algorithm,
        string password,
        byte[] salt,
        byte[]? initializationVector,
        PaddingMode padding = PaddingMode.PKCS7,
        HashAlgorithmName? keyHashAlgorithm = null,
        int keyIterations = LegacyPbkdf2Iterations)
    {
        SymmetricAlgorithm cipher = algorithm == SsisEncryptionAlgorithm.Aes256 ? Aes.Create() : TripleDES.Create();
        cipher.Mode = CipherMode.CBC;
        cipher.Padding = padding;
        if (initializationVector is null)
            cipher.GenerateIV();
        else
            cipher.IV = initializationVector;

        if (algorithm == SsisEncryptionAlgorithm.Aes256)
        {
            // PBKDF2 yields 32 bytes for an AES-256 key, with SHA-1 as the hash when none is
            // given.
            cipher.Key = Rfc2898DeriveBytes.Pbkdf2(
                password,
                salt,
                keyIterations,
                keyHashAlgorithm ?? HashAlgorithmName.SHA1,
                32);
        }
        else
        {
            cipher.Key = DeriveLegacyTripleDesKey(password);
        }

        return cipher;
    }

    /// <summary>
    /// Hashes the UTF-8 password with SHA-1 (20 bytes), XORs it into the start of two 64-byte
    /// blocks filled with 0x36 and 0x5c, and hashes each block.
    /// </summary>
    private static byte[] DeriveLegacyTripleDesKey(string password)
    {
        var passwordHash = SHA1.HashData(Encoding.UTF8.GetBytes(password));
        Span<byte> innerPad = stackalloc byte[64];
        Span<byte> outerPad = stackalloc byte[64];
        innerPad.Fill(0x36);
        outerPad.Fill(0x5c);
        for (var index = 0; index < passwordHash.Length; index++)
        {
            innerPad[index] ^= passwordHash[index];
            outerPad[index] ^= passwordHash[index];
        }

        var innerHash = SHA1.HashData(innerPad);
        var outerHash = SHA1.HashData(outerPad);
        var key = new byte[24];
        innerHash.AsSpan().CopyTo(key);
        // The key is 24 bytes: all 20 bytes of the inner hash followed by the first 24 - 20 = 4
        // bytes of the outer hash.
        outerHash.AsSpan(0, key.Length - innerHash.Length).CopyTo(key.AsSpan(innerHash.Length));
        return key;
    }

    public static string GetAlgorithmUri(SsisEncryptionAlgorithm algorithm)
    {
        return algorithm == SsisEncryptionAlgorithm.Aes256 ? Aes256CbcAlgorithm : TripleDesCbcAlgorithm;
    }

    public static bool TryResolveAlgorithmUri(string? algorithmUri, out SsisEncryptionAlgorithm algorithm)
    {
        // Matching ignores case; a null or unknown URI matches neither branch.
        if (string.Equals(algorithmUri, Aes256CbcAlgorithm, StringComparison.OrdinalIgnoreCase))
        {
            algorithm = SsisEncryptionAlgorithm.Aes256;
            return true;
        }

        if (string.Equals(algorithmUri, TripleDesCbcAlgorithm, StringComparison.OrdinalIgnoreCase))
        {
            algorithm = SsisEncryptionAlgorithm.TripleDes;
            return true;
        }

        // The out value is only a placeholder on failure; callers must check the return value.
        algorithm = SsisEncryptionAlgorithm.Aes256;
        return false;
    }

    /// <summary>
    /// Returns false with an empty plaintext on any malformed input or failed decryption instead of
    /// throwing. Missing Salt or IV attributes reach Convert as null and end up in the
    /// ArgumentException catch.
    /// </summary>
    public static bool TryDecryptXmlEncryptedData(XElement encryptedData, string password, out byte[] plaintext)
    {
        plaintext = [];

        try
        {
            var algorithmElement = encryptedData.Elements().FirstOrDefault(element =>
                string.Equals(element.Name.LocalName, "EncryptionMethod", StringComparison.OrdinalIgnoreCase));
            if (!TryResolveAlgorithmUri(ReadAttribute(algorithmElement, "Algorithm"), out var encryptionAlgorithm))
                return false;

            var salt = Convert.FromBase64String(ReadAttribute(encryptedData, "Salt")!);
            var initializationVector = Convert.FromBase64String(ReadAttribute(encryptedData, "IV")!);
            var cipherValue = encryptedData.Descendants().FirstOrDefault(element =>
                string.Equals(element.Name.LocalName, "CipherValue", StringComparison.OrdinalIgnoreCase));
            if (cipherValue is null)
                return false;

            var encryptedBytes = Convert.FromBase64String(cipherValue.Value.Trim());
            // The CipherValue must begin with a copy of the IV and carry at least one byte more.
            // For AES with a 16-byte IV, only the bytes after offset 16 are decrypted.
            if (encryptedBytes.Length <= initializationVector.Length ||
                !encryptedBytes.AsSpan(0, initializationVector.Length).SequenceEqual(initializationVector))
            {
                return false;
            }

            if (!TryResolveKeyDerivation(encryptedData, encryptionAlgorithm, out var keyHashAlgorithm, out var keyIterations))
                return false;

            // ISO 10126 padding is passed here instead of the PKCS7 default.
            using var cipher = CreateCipher(
                encryptionAlgorithm,
                password,
                salt,
                initializationVector,
                PaddingMode.ISO10126,
                keyHashAlgorithm,
                keyIterations);
            using var decryptor = cipher.CreateDecryptor();
            plaintext = decryptor.TransformFinalBlock(
                encryptedBytes,
                initializationVector.Length,
                encryptedBytes.Length - initializationVector.Length);
            return true;
        }
        catch (Exception exception) when (exception is CryptographicException or FormatException or ArgumentException or XmlException)
        {
            plaintext = [];
            return false;
        }
    }

    public static string DecodeXmlPlaintext(byte[] plaintext)
    {
        // Removes any leading byte-order-mark characters that UTF-8 decoding leaves at the start
        // of the string.
        return Encoding.UTF8.GetString(plaintext).TrimStart('\uFEFF');
    }

    public static bool TryResolveKeyDerivation(
        XElement encryptedData,
        SsisEncryptionAlgorithm encryptionAlgorithm,
        out HashAlgorithmName keyHashAlgorithm,
        out int keyIterations)
    {
        keyHashAlgorithm = HashAlgorithmName.SHA1;
        keyIterations = LegacyPbkdf2Iterations;
        // Triple DES always succeeds with the defaults because its key derivation uses neither
        // value.
        if (encryptionAlgorithm == SsisEncryptionAlgorithm.TripleDes)
            return true;

        var declaredKeyAlgorithm = ReadAttribute(encryptedData, "KeyAlgorithm");
        // Without a KeyAlgorithm, the legacy SHA-1 with 1000 iterations applies only if
        // KeyIterations is also absent; an iteration count without an algorithm is rejected.
        if (string.IsNullOrWhiteSpace(declaredKeyAlgorithm))
            return string.IsNullOrWhiteSpace(ReadAttribute(encryptedData, "KeyIterations"));

        if (!string.Equals(declaredKeyAlgorithm, "PBKDF2-SHA256", StringComparison.OrdinalIgnoreCase))
            return false;

        // NumberStyles.None rejects signs, whitespace and separators, so "600000" parses but "
        // 600000" fails. The count must lie in 1 to 1000000, and only then is SHA-256 selected.
        if (!int.TryParse(
                ReadAttribute(encryptedData, "KeyIterations"),
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture,
                out keyIterations) ||
            keyIterations <= 0 ||
            keyIterations > MaximumPbkdf2Iterations)
        {
            return false;
        }

        keyHashAlgorithm = HashAlgorithmName.SHA256;
        return true;
    }

    private static string? ReadAttribute(XElement? element, string localName)
    {
        // Matches on local name ignoring namespace and case, takes the first match, and returns
        // null for a null element or a missing attribute.
        return element?.Attributes().FirstOrDefault(attribute =>
            string.Equals(attribute.Name.LocalName, localName, StringComparison.OrdinalIgnoreCase))?.Value;
    }
}
