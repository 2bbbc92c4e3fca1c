/*
 * Re-encrypts a package in memory with a password after checking that the password opens every
 * encrypted part. ChangePasswords first has SsisEncryptedPackageReader open the outer envelope,
 * which gives the inner package XML. Next, every element-level EncryptedData block is decrypted
 * and rebuilt, and every sensitive Property gets a new salt and IV. The package is then serialized
 * again. When the reader reported Decrypted, that XML is wrapped in a new envelope built like the
 * original one. If any part fails to decrypt, the method throws PasswordReapplyException, so no
 * partly re-encrypted package is returned.
 */
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Pygmy.Win;

/// <summary>A package that could not be read, with the reader's status.</summary>
internal sealed class SsisEncryptedPackageReadException(EncryptedPackageReadStatus status, string message)
    : Exception(message)
{
    /// <summary>
    /// Keeps the reader's status so callers can handle this exception the same way as an
    /// unsuccessful read result.
    /// </summary>
    public EncryptedPackageReadStatus Status { get; } = status;
}

/// <summary>The password could not be applied to every encrypted part of a package.</summary>
internal sealed class PasswordReapplyException(string message, Exception? innerException = null)
    : Exception(message, innerException);

/// <summary>
/// Re-encrypts, in memory, every password-encrypted part of a package with a password: the
/// whole-package envelope, element-level EncryptedData blocks and sensitive properties, each with a
/// fresh salt and IV. legacyKeyDerivation keeps the key derivation SSIS itself reads; otherwise
/// AES keys are derived with PBKDF2-SHA256.
/// </summary>
internal static class SsisEncryptedPackagePasswordWriter
{
    /// <summary>
    /// The XML Encryption namespace. Encrypt uses it for EncryptedData elements that have no
    /// namespace, and as the prefix of the default Type value.
    /// </summary>
    private const string XmlEncryptionNamespace = "http://www.w3.org/2001/04/xmlenc#";
    /// <summary>
    /// Iteration count for PBKDF2-SHA256. Encrypt writes it into the KeyIterations attribute, so
    /// the file records the value needed to decrypt it.
    /// </summary>
    private const int Pbkdf2Sha256Iterations = 100000;

    /// <summary>
    /// Returns the status and bytes of the re-encrypted package. Throws InvalidDataException for a
    /// broken envelope or broken XML, and PasswordReapplyException when any part needs another
    /// password.
    /// </summary>
    public static EncryptedPackageReadResult ChangePasswords(byte[] content, string password, bool legacyKeyDerivation)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentException.ThrowIfNullOrEmpty(password);

        // Reading with the same password proves it opens the envelope before any part is
        // rewritten.
        var read = SsisEncryptedPackageReader.Read(content, password);
        if (read.Status == EncryptedPackageReadStatus.InvalidEnvelope)
        {
            throw new InvalidDataException(read.ErrorMessage);
        }

        // Any status other than Decrypted or NotEncrypted means the password did not open the
        // package. The reader's status is kept as the inner exception.
        if (read.Status is not (EncryptedPackageReadStatus.Decrypted or EncryptedPackageReadStatus.NotEncrypted))
        {
            throw new PasswordReapplyException(
                "The password could not be applied to the package.",
                new SsisEncryptedPackageReadException(read.Status, read.ErrorMessage ?? "The package could not be decrypted with this password."));
        }

        // Read.Content is the decrypted inner package. When it is null, the original bytes are
        // parsed as the package itself.
        var document = Load(read.Content ?? content);
        // ToList takes a snapshot first, because ReplaceWith changes the tree and would break a
        // lazy Descendants enumeration.
        foreach (var encryptedData in document.Descendants().Where(IsEncryptedData).ToList())
        {
            // A block the password cannot decrypt throws before it is replaced, so a failure never
            // leaves a mix of old and new blocks in the result.
            encryptedData.ReplaceWith(Encrypt(DecryptElement(encryptedData, password), encryptedData, password, legacyKeyDerivation));
        }

        foreach (var property in document.Descendants().Where(IsEncryptedProperty).ToList())
        {
            ReencryptProperty(property, password);
        }

        // Only the root is serialized, without an XML declaration, because this text becomes the
        // plaintext of the outer envelope.
        var packageXml = Encoding.UTF8.GetBytes(document.Root!.ToString(SaveOptions.DisableFormatting));
        if (read.Status == EncryptedPackageReadStatus.Decrypted)
        {
            // The original envelope is parsed again only to copy its algorithm, Type and namespace
            // into the replacement.
            var envelope = XDocument.Load(new MemoryStream(content, writable: false)).Root!;
            var replacement = Encrypt(packageXml, envelope, password, legacyKeyDerivation);
            return new EncryptedPackageReadResult(read.Status, Encoding.UTF8.GetBytes(new XDocument(replacement).ToString(SaveOptions.DisableFormatting)));
        }

        // An unencrypted package keeps its document-level content, such as the declaration, and
        // only its inner encrypted parts change.
        return new EncryptedPackageReadResult(read.Status, Encoding.UTF8.GetBytes(document.ToString(SaveOptions.DisableFormatting)));
    }

    /// <summary>
    /// Prohibiting DTDs makes a package with a DOCTYPE fail as invalid XML. PreserveWhitespace
    /// keeps the text layout around the re-encrypted parts.
    /// </summary>
    private static XDocument Load(byte[] content)
    {
        try
        {
            using var stream = new MemoryStream(content, writable: false);
            using var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit });
            return XDocument.Load(reader, LoadOptions.PreserveWhitespace);
        }
        catch (XmlException exception)
        {
            throw new InvalidDataException("The package is not valid XML.", exception);
        }
    }

    /// <summary>
    /// Any decryption failure is reported as OtherPassword, the same error a mismatched sensitive
    /// property produces.
    /// </summary>
    private static byte[] DecryptElement(XElement encryptedData, string password)
    {
        if (!SsisPasswordCryptography.TryDecryptXmlEncryptedData(encryptedData, password, out var plaintext))
        {
            throw OtherPassword();
        }

        return plaintext;
    }

    /// <summary>Builds an EncryptedData envelope like the original's (same algorithm and type) around the plaintext.</summary>
    private static XElement Encrypt(byte[] plaintext, XElement original, string password, bool legacyKeyDerivation)
    {
        // The algorithm comes from the Algorithm attribute of the original's EncryptionMethod
        // child; the match is on local name only, so any namespace works.
        var algorithmUri = original.Elements().FirstOrDefault(element => element.Name.LocalName == "EncryptionMethod")?.Attribute("Algorithm")?.Value;
        SsisPasswordCryptography.TryResolveAlgorithmUri(algorithmUri, out var algorithm);
        // SHA-256 key derivation is used only for AES-256 when legacyKeyDerivation is false. Every
        // other case keeps the legacy iterations, which SSIS itself reads.
        var useSha256 = algorithm == SsisEncryptionAlgorithm.Aes256 && !legacyKeyDerivation;
        // A new 16-byte salt on each call, so re-encrypting the same plaintext gives a different
        // key and ciphertext each time.
        var salt = RandomNumberGenerator.GetBytes(16);
        using var cipher = SsisPasswordCryptography.CreateCipher(
            algorithm,
            password,
            salt,
            null,
            PaddingMode.ISO10126,
            useSha256 ? HashAlgorithmName.SHA256 : null,
            useSha256 ? Pbkdf2Sha256Iterations : SsisPasswordCryptography.LegacyPbkdf2Iterations);
        // The IV argument is null, so the IV is read back from the cipher after creation. It goes
        // both into the IV attribute and in front of the ciphertext.
        using var encryptor = cipher.CreateEncryptor();
        var encrypted = encryptor.TransformFinalBlock(plaintext, 0, plaintext.Length);
        XNamespace ns = original.Name.Namespace == XNamespace.None ? XmlEncryptionNamespace : original.Name.Namespace;
        return new XElement(
            ns + "EncryptedData",
            new XAttribute("Type", original.Attribute("Type")?.Value ?? XmlEncryptionNamespace + "Element"),
            new XAttribute("Salt", Convert.ToBase64String(salt)),
            new XAttribute("IV", Convert.ToBase64String(cipher.IV)),
            useSha256 ? new XAttribute("KeyAlgorithm", "PBKDF2-SHA256") : null,
            useSha256 ? new XAttribute("KeyIterations", Pbkdf2Sha256Iterations) : null,
            new XElement(ns + "EncryptionMethod", new XAttribute("Algorithm", SsisPasswordCryptography.GetAlgorithmUri(algorithm))),
            new XElement(ns + "CipherData", new XElement(ns + "CipherValue", Convert.ToBase64String([.. cipher.IV, .. encrypted]))));
    }

    /// <summary>
    /// Properties whose algorithm cannot be resolved are left exactly as they are. Any other
    /// failure to decrypt aborts the whole change.
    /// </summary>
    private static void ReencryptProperty(XElement property, string password)
    {
        var salt = Attribute(property, "Salt")!;
        var iv = Attribute(property, "IV")!;
        if (!SsisPasswordCryptography.TryResolveAlgorithmUri(Attribute(property, "Algorithm")?.Value, out var algorithm))
        {
            return;
        }

        byte[] plaintext;
        try
        {
            // The old salt and IV are needed to prove the password before new ones replace them.
            using var decryptCipher = SsisPasswordCryptography.CreateCipher(algorithm, password, Convert.FromBase64String(salt.Value), Convert.FromBase64String(iv.Value));
            using var decryptor = decryptCipher.CreateDecryptor();
            var cipherValue = Convert.FromBase64String(property.Value.Trim());
            plaintext = decryptor.TransformFinalBlock(cipherValue, 0, cipherValue.Length);
            var decrypted = XElement.Parse(SsisPasswordCryptography.DecodeXmlPlaintext(plaintext));
            // A padding check alone can pass with a wrong key. The decrypted XML must therefore
            // also carry the same Name as the outer Property, compared case-insensitively.
            if (!string.Equals(Attribute(decrypted, "Name")?.Value, Attribute(property, "Name")?.Value, StringComparison.OrdinalIgnoreCase))
            {
                throw OtherPassword();
            }
        }
        catch (Exception exception) when (exception is CryptographicException or FormatException or XmlException)
        {
            throw OtherPassword();
        }

        var newSalt = RandomNumberGenerator.GetBytes(16);
        // This call passes no hash or iteration count, unlike Encrypt, so the cipher uses
        // CreateCipher's defaults for those.
        using var cipher = SsisPasswordCryptography.CreateCipher(algorithm, password, newSalt, null);
        using var encryptor = cipher.CreateEncryptor();
        // Salt, IV and value are replaced together from the same new cipher, so they stay
        // consistent with each other.
        salt.Value = Convert.ToBase64String(newSalt);
        iv.Value = Convert.ToBase64String(cipher.IV);
        property.Value = Convert.ToBase64String(encryptor.TransformFinalBlock(plaintext, 0, plaintext.Length));
    }

    /// <summary>
    /// The inner PasswordRequired status lets callers treat a part encrypted with another password
    /// like a package that needs a password.
    /// </summary>
    private static PasswordReapplyException OtherPassword() => new(
        "A part of the package is encrypted with another password.",
        new SsisEncryptedPackageReadException(EncryptedPackageReadStatus.PasswordRequired, "The password does not decrypt every encrypted part."));

    /// <summary>
    /// Only blocks that carry Salt and IV attributes are treated as password-encrypted; other
    /// EncryptedData elements stay as they are.
    /// </summary>
    private static bool IsEncryptedData(XElement element) =>
        element.Name.LocalName == "EncryptedData" && Attribute(element, "Salt") is not null && Attribute(element, "IV") is not null;

    /// <summary>
    /// A property is included only if Sensitive is exactly "1", it has Salt, IV and Algorithm
    /// attributes, and its text is not empty or whitespace.
    /// </summary>
    private static bool IsEncryptedProperty(XElement element) =>
        element.Name.LocalName == "Property"
        && Attribute(element, "Sensitive")?.Value == "1"
        && Attribute(element, "Salt") is not null
        && Attribute(element, "IV") is not null
        && Attribute(element, "Algorithm") is not null
        && !string.IsNullOrWhiteSpace(element.Value);

    /// <summary>
    /// Finds an attribute by local name, ignoring namespace and letter case, so both "Salt" and a
    /// namespaced "salt" are found.
    /// </summary>
    private static XAttribute? Attribute(XElement element, string localName) =>
        element.Attributes().FirstOrDefault(attribute => string.Equals(attribute.Name.LocalName, localName, StringComparison.OrdinalIgnoreCase));
}
