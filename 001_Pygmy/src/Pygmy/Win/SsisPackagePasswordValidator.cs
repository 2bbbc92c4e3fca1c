/*
 * Checks a password against a standalone package file or against one package entry inside a .ispac
 * zip, without returning any decrypted data. Both public entry points read raw bytes and hand them
 * to the private Validate. That method first lets SsisEncryptedPackageReader handle whole-package
 * encryption and maps its status. Otherwise it scans the package XML for sensitive Property
 * elements and then nested EncryptedData elements, returning Valid at the first one the password
 * decrypts into well-formed XML. Invalid is returned only when at least one supported encrypted
 * item was found and none decrypted; read or parse failures, or no supported items at all, give
 * NotVerifiable.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Pygmy.Win;

/// <summary>
/// Invalid means the password was checked and rejected. NotVerifiable means nothing could be
/// checked, so the password may still be right.
/// </summary>
internal enum PackagePasswordValidationResult
{
    Valid,
    Invalid,
    NotVerifiable
}

internal enum PackagePasswordValidationStatus
{
    Verified,
    Invalid,
    Unverified
}

/// <summary>What the password dialogs read of a validation result.</summary>
internal static class PackagePasswordValidationResultExtensions
{
    /// <summary>
    /// This C# extension block lets callers read Status and Message as if they were properties of a
    /// result value.
    /// </summary>
    extension(PackagePasswordValidationResult result)
    {
        // Any value outside the three members, such as a cast integer, maps to Unverified.
        public PackagePasswordValidationStatus Status => result switch
        {
            PackagePasswordValidationResult.Valid => PackagePasswordValidationStatus.Verified,
            PackagePasswordValidationResult.Invalid => PackagePasswordValidationStatus.Invalid,
            _ => PackagePasswordValidationStatus.Unverified
        };

        // Valid has no message, so the dialog shows nothing on success.
        public string? Message => result switch
        {
            PackagePasswordValidationResult.Invalid => "The password is incorrect.",
            PackagePasswordValidationResult.NotVerifiable => "The package holds nothing this password can be checked against.",
            _ => null
        };
    }
}

/// <summary>Validates a package or project-deployment (.ispac) password.</summary>
internal static class SsisPackagePasswordValidator
{
    public static PackagePasswordValidationResult Validate(string packagePath, string password)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(packagePath);

        // A null path throws, but a null or empty password returns Invalid without touching the
        // file. A whitespace-only password is not rejected here.
        if (string.IsNullOrEmpty(password))
        {
            return PackagePasswordValidationResult.Invalid;
        }

        byte[] content;
        try
        {
            content = File.ReadAllBytes(packagePath);
        }
        catch
        {
            // Any read failure, such as a missing file or denied access, becomes NotVerifiable
            // instead of an exception.
            return PackagePasswordValidationResult.NotVerifiable;
        }

        return Validate(content, password);
    }

    public static PackagePasswordValidationResult ValidateProjectPackage(
        string projectPath,
        string packageEntryPath,
        string password)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(packageEntryPath);
        if (string.IsNullOrEmpty(password))
        {
            return PackagePasswordValidationResult.Invalid;
        }

        try
        {
            using var archive = ZipFile.OpenRead(projectPath);
            // Backslashes become slashes on both sides and case is ignored, so
            // "Packages\Load.dtsx" matches "packages/load.dtsx". If several entries match, the
            // first one wins.
            var normalizedEntryPath = packageEntryPath.Replace('\\', '/');
            var entry = archive.Entries.FirstOrDefault(archiveEntry =>
                string.Equals(archiveEntry.FullName.Replace('\\', '/'), normalizedEntryPath, StringComparison.OrdinalIgnoreCase));
            if (entry is null)
            {
                return PackagePasswordValidationResult.NotVerifiable;
            }

            using var entryStream = entry.Open();
            using var memory = new MemoryStream();
            // The entry is copied into memory because Validate works on a byte array, and the
            // reader and the XML load each open their own stream over it.
            entryStream.CopyTo(memory);
            return Validate(memory.ToArray(), password);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            // Only I/O, invalid-zip and access errors are mapped here; other exception types reach
            // the caller.
            return PackagePasswordValidationResult.NotVerifiable;
        }
    }

    private static PackagePasswordValidationResult Validate(byte[] packageContent, string password)
    {
        var encryptedPackage = SsisEncryptedPackageReader.Read(packageContent, password);
        // Any status other than NotEncrypted means the whole package is an envelope, so the
        // property scan is skipped. RsaKeyRequired, UnsupportedEncryption and InvalidEnvelope all
        // become NotVerifiable.
        if (encryptedPackage.Status != EncryptedPackageReadStatus.NotEncrypted)
        {
            return encryptedPackage.Status switch
            {
                EncryptedPackageReadStatus.Decrypted => PackagePasswordValidationResult.Valid,
                EncryptedPackageReadStatus.InvalidPassword => PackagePasswordValidationResult.Invalid,
                _ => PackagePasswordValidationResult.NotVerifiable
            };
        }

        XDocument document;
        try
        {
            using var contentStream = new MemoryStream(packageContent, writable: false);
            // DTDs are prohibited, so a DOCTYPE raises an XmlException and the result is
            // NotVerifiable.
            using var reader = XmlReader.Create(
                contentStream,
                new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit });
            document = XDocument.Load(reader, LoadOptions.PreserveWhitespace);
        }
        catch (Exception exception) when (exception is XmlException or InvalidOperationException)
        {
            return PackagePasswordValidationResult.NotVerifiable;
        }

        // Sorting on the bool in descending order puts PasswordVerifier properties first. The sort
        // is stable, so the rest keep their document order.
        var encryptedProperties = document
            .Descendants()
            .Where(IsEncryptedProperty)
            .OrderByDescending(property =>
                string.Equals(ReadAttribute(property, "Name"), "PasswordVerifier", StringComparison.OrdinalIgnoreCase))
            .ToList();
        var sawSupportedEncryption = false;
        foreach (var encryptedProperty in encryptedProperties)
        {
            if (!SsisPasswordCryptography.TryResolveAlgorithmUri(
                    ReadAttribute(encryptedProperty, "Algorithm"),
                    out var encryptionAlgorithm))
            {
                // A property with an unrecognised algorithm URI is skipped and does not count
                // toward an Invalid result.
                continue;
            }

            // The flag is set before decryption is tried, so a failed attempt makes the final
            // answer Invalid rather than NotVerifiable.
            sawSupportedEncryption = true;
            if (TryDecryptProperty(encryptedProperty, password, encryptionAlgorithm))
            {
                return PackagePasswordValidationResult.Valid;
            }
        }

        // This second pass runs only when no property matched. It checks every EncryptedData
        // element that has Salt and IV, at any depth.
        foreach (var encryptedData in document.Descendants().Where(IsXmlEncryptedData))
        {
            if (!SsisPasswordCryptography.TryResolveAlgorithmUri(
                    ReadAttribute(encryptedData.Elements().FirstOrDefault(element =>
                        string.Equals(element.Name.LocalName, "EncryptionMethod", StringComparison.OrdinalIgnoreCase)), "Algorithm"),
                    out _))
            {
                continue;
            }

            sawSupportedEncryption = true;
            if (!SsisPasswordCryptography.TryDecryptXmlEncryptedData(encryptedData, password, out var decryptedValue))
            {
                // A failed element does not end the search; a single success anywhere is enough.
                continue;
            }

            try
            {
                // The decrypted value must also parse as an XML element. A parse failure falls
                // through to the next element.
                _ = XElement.Parse(SsisPasswordCryptography.DecodeXmlPlaintext(decryptedValue), LoadOptions.PreserveWhitespace);
                return PackagePasswordValidationResult.Valid;
            }
            catch (XmlException)
            {
            }
        }

        // For example, one property with a supported algorithm that fails to decrypt gives
        // Invalid, while a package with only unsupported algorithms gives NotVerifiable.
        return sawSupportedEncryption
            ? PackagePasswordValidationResult.Invalid
            : PackagePasswordValidationResult.NotVerifiable;
    }

    /// <summary>
    /// Sensitive must be exactly "1". Salt, IV and Algorithm must be present, and the element text,
    /// which holds the base64 cipher text, must not be blank.
    /// </summary>
    private static bool IsEncryptedProperty(XElement element)
    {
        return string.Equals(element.Name.LocalName, "Property", StringComparison.OrdinalIgnoreCase)
            && string.Equals(ReadAttribute(element, "Sensitive"), "1", StringComparison.Ordinal)
            && ReadAttribute(element, "Salt") is not null
            && ReadAttribute(element, "IV") is not null
            && ReadAttribute(element, "Algorithm") is not null
            && !string.IsNullOrWhiteSpace(element.Value);
    }

    private static bool IsXmlEncryptedData(XElement element)
    {
        return string.Equals(element.Name.LocalName, "EncryptedData", StringComparison.OrdinalIgnoreCase)
            && ReadAttribute(element, "Salt") is not null
            && ReadAttribute(element, "IV") is not null;
    }

    /// <summary>
    /// Returns true only when the plaintext is a Property element with the same Name as the
    /// encrypted one. For PasswordVerifier its value must also be exactly "SSIS". Bad base64, a
    /// decryption failure or malformed XML all yield false instead of throwing.
    /// </summary>
    private static bool TryDecryptProperty(
        XElement encryptedProperty,
        string password,
        SsisEncryptionAlgorithm encryptionAlgorithm)
    {
        try
        {
            var salt = Convert.FromBase64String(ReadAttribute(encryptedProperty, "Salt"));
            var initializationVector = Convert.FromBase64String(ReadAttribute(encryptedProperty, "IV"));
            var cipherValue = Convert.FromBase64String(encryptedProperty.Value.Trim());
            using var algorithm = SsisPasswordCryptography.CreateCipher(
                encryptionAlgorithm,
                password,
                salt,
                initializationVector);
            using var decryptor = algorithm.CreateDecryptor();
            var plainBytes = decryptor.TransformFinalBlock(cipherValue, 0, cipherValue.Length);
            // A leading U+FEFF byte order mark is removed so it does not reach the XML parser.
            var plainText = Encoding.UTF8.GetString(plainBytes).TrimStart('\uFEFF');
            var decryptedProperty = XElement.Parse(plainText, LoadOptions.PreserveWhitespace);
            var propertyName = ReadAttribute(encryptedProperty, "Name");
            return string.Equals(decryptedProperty.Name.LocalName, "Property", StringComparison.OrdinalIgnoreCase)
                && string.Equals(ReadAttribute(decryptedProperty, "Name"), propertyName, StringComparison.OrdinalIgnoreCase)
                && (!string.Equals(propertyName, "PasswordVerifier", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(decryptedProperty.Value, "SSIS", StringComparison.Ordinal));
        }
        catch (Exception exception) when (exception is CryptographicException or FormatException or ArgumentException or XmlException)
        {
            return false;
        }
    }

    /// <summary>
    /// Same lookup as in the package reader: null for a null element, otherwise the first attribute
    /// matching the local name, ignoring case and namespace.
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
