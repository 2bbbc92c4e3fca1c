/*
 * Sorts a byte array into plain content or an SSIS whole-package EncryptedData envelope, and
 * decrypts the envelope when given a password. Read runs checks in a fixed order: a streaming
 * sniff of the first element, a full XML load, the root name, an RSA-wrapped key, algorithm and
 * key-derivation support, presence of Salt, IV and CipherValue, the password, decryption, and
 * finally a parse of the plaintext. The first check that fails decides the returned status.
 * Element and attribute names are compared by local name ignoring case, so namespace prefixes and
 * letter case do not affect any check.
 */
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;

namespace Pygmy.Win;

/// <summary>
/// Only Decrypted carries Content. ErrorMessage is filled for InvalidEnvelope,
/// UnsupportedEncryption and RsaKeyRequired, and left null for the other statuses.
/// </summary>
internal enum EncryptedPackageReadStatus
{
    NotEncrypted,
    PasswordRequired,
    Decrypted,
    InvalidPassword,
    UnsupportedEncryption,
    InvalidEnvelope,
    RsaKeyRequired
}

internal sealed record EncryptedPackageReadResult(
    EncryptedPackageReadStatus Status,
    byte[] Content = null,
    string ErrorMessage = null);

/// <summary>Reads SSIS whole-package password encryption without retaining the supplied password.</summary>
internal static class SsisEncryptedPackageReader
{
    public static EncryptedPackageReadResult Read(byte[] content, string password = null)
    {
        ArgumentNullException.ThrowIfNull(content);

        // The sniff stops at the first element, so a plain package returns without building a
        // whole XDocument.
        if (!IsEncryptedPackageDocument(content))
        {
            return new EncryptedPackageReadResult(EncryptedPackageReadStatus.NotEncrypted);
        }

        XDocument document;
        try
        {
            using var contentStream = new MemoryStream(content, writable: false);
            // A document with a DOCTYPE makes the prohibited-DTD sniff throw and return
            // NotEncrypted, so it never reaches this load.
            document = XDocument.Load(contentStream, LoadOptions.PreserveWhitespace);
        }
        catch (Exception exception) when (exception is XmlException or InvalidOperationException)
        {
            return new EncryptedPackageReadResult(
                EncryptedPackageReadStatus.InvalidEnvelope,
                ErrorMessage: "The encrypted package envelope is not valid XML.");
        }

        var encryptedData = document.Root;
        if (encryptedData is null
            || !string.Equals(encryptedData.Name.LocalName, "EncryptedData", StringComparison.OrdinalIgnoreCase))
        {
            return new EncryptedPackageReadResult(EncryptedPackageReadStatus.NotEncrypted);
        }

        // A key wrapped with RSA (EncryptedKey in KeyInfo) means user-key protection, which needs
        // the Windows user's key rather than a password.
        if (encryptedData.Descendants().Any(element =>
                string.Equals(element.Name.LocalName, "EncryptedKey", StringComparison.OrdinalIgnoreCase)))
        {
            return new EncryptedPackageReadResult(
                EncryptedPackageReadStatus.RsaKeyRequired,
                ErrorMessage: "This package is encrypted with a user key, which only the user who saved it can open.");
        }

        // A missing EncryptionMethod child passes a null URI to the resolver. The key-derivation
        // outputs are thrown away because this is only a support check, done before any password
        // is needed.
        if (!SsisPasswordCryptography.TryResolveAlgorithmUri(
                ReadAttribute(encryptedData.Elements().FirstOrDefault(element =>
                    string.Equals(element.Name.LocalName, "EncryptionMethod", StringComparison.OrdinalIgnoreCase)), "Algorithm"),
                out var encryptionAlgorithm)
            || !SsisPasswordCryptography.TryResolveKeyDerivation(
                encryptedData, encryptionAlgorithm, out _, out _))
        {
            return new EncryptedPackageReadResult(
                EncryptedPackageReadStatus.UnsupportedEncryption,
                ErrorMessage: "This package uses an unsupported whole-package encryption method.");
        }

        // Salt and IV must be attributes on the root itself, while CipherValue may sit at any
        // depth.
        var hasRequiredEnvelope = ReadAttribute(encryptedData, "Salt") is not null
            && ReadAttribute(encryptedData, "IV") is not null
            && encryptedData.Descendants().Any(element =>
                string.Equals(element.Name.LocalName, "CipherValue", StringComparison.OrdinalIgnoreCase));
        if (!hasRequiredEnvelope)
        {
            return new EncryptedPackageReadResult(
                EncryptedPackageReadStatus.InvalidEnvelope,
                ErrorMessage: "The encrypted package envelope is incomplete.");
        }

        // The whole envelope is checked before the password, so a caller without one still learns
        // of an unsupported or broken envelope. An empty string counts as no password.
        if (string.IsNullOrEmpty(password))
        {
            return new EncryptedPackageReadResult(EncryptedPackageReadStatus.PasswordRequired);
        }

        // A decryption failure is reported as a wrong password, not as an error.
        if (!SsisPasswordCryptography.TryDecryptXmlEncryptedData(encryptedData, password, out var plaintextBytes))
        {
            return new EncryptedPackageReadResult(EncryptedPackageReadStatus.InvalidPassword);
        }

        var decodedPlaintext = SsisPasswordCryptography.DecodeXmlPlaintext(plaintextBytes);
        try
        {
            var decryptedDocument = XDocument.Parse(decodedPlaintext, LoadOptions.PreserveWhitespace);
            // A successful decryption alone is not accepted. The plaintext must also parse with an
            // Executable root, otherwise the password is reported as invalid.
            if (decryptedDocument.Root is null
                || !string.Equals(decryptedDocument.Root.Name.LocalName, "Executable", StringComparison.OrdinalIgnoreCase))
            {
                return new EncryptedPackageReadResult(EncryptedPackageReadStatus.InvalidPassword);
            }
        }
        catch (XmlException)
        {
            return new EncryptedPackageReadResult(EncryptedPackageReadStatus.InvalidPassword);
        }

        // Content holds the UTF-8 encoding of the decoded string, with no byte order mark, not the
        // raw decrypted bytes.
        return new EncryptedPackageReadResult(
            EncryptedPackageReadStatus.Decrypted,
            Encoding.UTF8.GetBytes(decodedPlaintext));
    }

    /// <summary>
    /// Returns true only when the first element is EncryptedData. Malformed XML, a DTD, or content
    /// with no element gives false.
    /// </summary>
    private static bool IsEncryptedPackageDocument(byte[] content)
    {
        try
        {
            using var contentStream = new MemoryStream(content, writable: false);
            using var reader = XmlReader.Create(contentStream, new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                IgnoreComments = true,
                IgnoreWhitespace = true
            });
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    // Only the first element decides the result, so malformed content after it is
                    // not seen here.
                    return string.Equals(reader.LocalName, "EncryptedData", StringComparison.OrdinalIgnoreCase);
                }
            }
        }
        catch (XmlException)
        {
            return false;
        }

        return false;
    }

    /// <summary>
    /// A null element, such as a missing EncryptionMethod, yields null. Otherwise it returns the
    /// first attribute whose local name matches, ignoring case and namespace.
    /// </summary>
    private static string ReadAttribute(XElement element, string localName)
    {
        if (element is null)
        {
            return null;
        }

        return element.Attributes()
            .FirstOrDefault(attribute => string.Equals(attribute.Name.LocalName, localName, StringComparison.OrdinalIgnoreCase))?
            .Value;
    }
}
