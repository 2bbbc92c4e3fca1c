/*
 * Decides whether a package file needs a password before it is opened or converted. The file is
 * read into memory once. Any envelope status other than NotEncrypted counts as encrypted, with no
 * level. Otherwise the root element's ProtectionLevel attribute is read and matched against the
 * two password levels, in numeric or named form.
 */
using System.Xml;

namespace Pygmy.Win;

internal sealed record DtsxProtection(bool IsEncrypted, string? ProtectionLevel);

/// <summary>Tells whether a package needs a password: a whole-package envelope, or a password protection level.</summary>
internal static class DtsxProtectionInspector
{
    public static DtsxProtection Inspect(string packagePath)
    {
        var content = File.ReadAllBytes(packagePath);
        if (SsisEncryptedPackageReader.Read(content).Status != EncryptedPackageReadStatus.NotEncrypted)
        {
            return new DtsxProtection(true, null);
        }

        // Stays null when the root element has no ProtectionLevel or the XML cannot be parsed, and
        // the package then counts as not protected.
        string? protectionLevel = null;
        try
        {
            // With DTDs prohibited, a document that declares one throws XmlException, which is
            // caught below.
            using var reader = XmlReader.Create(new MemoryStream(content, writable: false), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit });
            if (reader.MoveToContent() == XmlNodeType.Element && reader.MoveToFirstAttribute())
            {
                do
                {
                    if (reader.LocalName == "ProtectionLevel")
                    {
                        protectionLevel = reader.Value;
                    }
                }
                while (reader.MoveToNextAttribute());
            }
        }
        catch (XmlException)
        {
        }

        // 2 is EncryptSensitiveWithPassword, 3 EncryptAllWithPassword.
        return new DtsxProtection(
            protectionLevel is "2" or "3" or "EncryptSensitiveWithPassword" or "EncryptAllWithPassword",
            protectionLevel);
    }
}
