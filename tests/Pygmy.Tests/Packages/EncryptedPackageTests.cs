/*
 * Checks reading, validating, inspecting and re-encrypting password-protected packages. Helper
 * methods use SsisPasswordCryptography to build whole-document envelopes and packages with one
 * encrypted sensitive property, so the ciphertext has the layout the reader expects. The tests
 * pass these bytes, or files written from them, to the reader, the validator, the protection
 * inspector and the password writer. They compare the resulting statuses for right, wrong, absent
 * and unusable passwords.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Pygmy.Win;

namespace Pygmy.Tests.Packages;

public class EncryptedPackageTests
{
    /// <summary>
    /// The ObjectName Secret is checked after decryption to confirm that the real XML came back.
    /// </summary>
    private const string Plain = """<DTS:Executable xmlns:DTS="www.microsoft.com/SqlServer/Dts" DTS:ObjectName="Secret" DTS:ProtectionLevel="3" />""";

    /// <summary>An EncryptAllWithPassword envelope made with the project's own cipher code.</summary>
    private static byte[] EncryptAll(string xml, string password, SsisEncryptionAlgorithm algorithm)
    {
        // A fresh 16-byte salt on each call means two envelopes of the same XML never share a
        // salt.
        var salt = RandomNumberGenerator.GetBytes(16);
        // ISO10126 padding is passed explicitly here, while the sensitive-property helper keeps
        // the default of CreateCipher.
        using var cipher = SsisPasswordCryptography.CreateCipher(algorithm, password, salt, null, PaddingMode.ISO10126);
        var plaintext = Encoding.UTF8.GetBytes(xml);
        var encrypted = cipher.CreateEncryptor().TransformFinalBlock(plaintext, 0, plaintext.Length);
        // CipherValue carries the IV followed by the ciphertext; the salt and the IV also appear
        // as attributes on EncryptedData.
        return Encoding.UTF8.GetBytes($"""
            <EncryptedData Salt="{Convert.ToBase64String(salt)}" IV="{Convert.ToBase64String(cipher.IV)}" Type="http://www.w3.org/2001/04/xmlenc#Element" xmlns="http://www.w3.org/2001/04/xmlenc#">
              <EncryptionMethod Algorithm="{SsisPasswordCryptography.GetAlgorithmUri(algorithm)}" />
              <CipherData><CipherValue>{Convert.ToBase64String([.. cipher.IV, .. encrypted])}</CipherValue></CipherData>
            </EncryptedData>
            """);
    }

    /// <summary>An EncryptSensitiveWithPassword package whose connection password is a sensitive property.</summary>
    private static byte[] EncryptSensitive(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        using var cipher = SsisPasswordCryptography.CreateCipher(SsisEncryptionAlgorithm.TripleDes, password, salt, null);
        // Only this Password property element is encrypted. Its base64 ciphertext becomes the text
        // of a Sensitive property that carries its own Salt, IV and Algorithm.
        var plaintext = Encoding.UTF8.GetBytes("""<DTS:Property xmlns:DTS="www.microsoft.com/SqlServer/Dts" DTS:Name="Password">p@ss</DTS:Property>""");
        var encrypted = cipher.CreateEncryptor().TransformFinalBlock(plaintext, 0, plaintext.Length);
        return Encoding.UTF8.GetBytes($"""
            <DTS:Executable xmlns:DTS="www.microsoft.com/SqlServer/Dts" DTS:ObjectName="Sensitive" DTS:ProtectionLevel="2">
              <DTS:ConnectionManagers><DTS:ConnectionManager DTS:ObjectName="Db"><DTS:ObjectData><DTS:ConnectionManager>
                <DTS:Property DTS:Name="Password" Sensitive="1" Salt="{Convert.ToBase64String(salt)}" IV="{Convert.ToBase64String(cipher.IV)}" Algorithm="{SsisPasswordCryptography.GetAlgorithmUri(SsisEncryptionAlgorithm.TripleDes)}">{Convert.ToBase64String(encrypted)}</DTS:Property>
              </DTS:ConnectionManager></DTS:ObjectData></DTS:ConnectionManager></DTS:ConnectionManagers>
            </DTS:Executable>
            """);
    }

    private static string WriteFile(string name, byte[] content)
    {
        // Each call gets its own temp folder, so tests may reuse the same file names.
        var path = Path.Combine(TestData.CreateTempDirectory(), name);
        File.WriteAllBytes(path, content);
        return path;
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void EncryptAllWithPassword_OpensOnlyWithTheRightPassword(bool tripleDes)
    {
        var algorithm = tripleDes ? SsisEncryptionAlgorithm.TripleDes : SsisEncryptionAlgorithm.Aes256;
        var content = EncryptAll(Plain, "right", algorithm);

        // The right password decrypts to the original XML, a wrong one gives InvalidPassword, and
        // no password gives PasswordRequired rather than an exception.
        var opened = SsisEncryptedPackageReader.Read(content, "right");
        Assert.Equal(EncryptedPackageReadStatus.Decrypted, opened.Status);
        Assert.Equal("Secret", XElement.Parse(Encoding.UTF8.GetString(opened.Content)).Attributes().First(a => a.Name.LocalName == "ObjectName").Value);
        Assert.Equal(EncryptedPackageReadStatus.InvalidPassword, SsisEncryptedPackageReader.Read(content, "wrong").Status);
        Assert.Equal(EncryptedPackageReadStatus.PasswordRequired, SsisEncryptedPackageReader.Read(content).Status);

        var path = WriteFile("All.dtsx", content);
        // Repeats the checks through a file path instead of bytes.
        Assert.Equal(PackagePasswordValidationResult.Valid, SsisPackagePasswordValidator.Validate(path, "right"));
        Assert.Equal(PackagePasswordValidationStatus.Invalid, SsisPackagePasswordValidator.Validate(path, "wrong").Status);
        Assert.True(DtsxProtectionInspector.Inspect(path).IsEncrypted);
    }

    [Fact]
    public void EncryptSensitiveWithPassword_OpensWithoutPasswordAndValidatesIt()
    {
        var path = WriteFile("Sensitive.dtsx", EncryptSensitive("right"));

        // Only one property is encrypted, so the document itself reads as NotEncrypted without a
        // password; the validator still tests the password against that property.
        Assert.Equal(EncryptedPackageReadStatus.NotEncrypted, SsisEncryptedPackageReader.Read(File.ReadAllBytes(path)).Status);
        Assert.Equal(PackagePasswordValidationResult.Valid, SsisPackagePasswordValidator.Validate(path, "right"));
        Assert.Equal(PackagePasswordValidationResult.Invalid, SsisPackagePasswordValidator.Validate(path, "wrong"));
        // The inspector reports encryption along with the protection level attribute text.
        Assert.Equal(new DtsxProtection(true, "2"), DtsxProtectionInspector.Inspect(path));
        Assert.False(DtsxProtectionInspector.Inspect(TestData.PathOf("Sample.dtsx")).IsEncrypted);
        // Nothing in the sample is encrypted, so no password can be confirmed and the status is
        // Unverified.
        Assert.Equal(PackagePasswordValidationStatus.Unverified, SsisPackagePasswordValidator.Validate(TestData.PathOf("Sample.dtsx"), "any").Status);
    }

    [Fact]
    public void UserKeyProtection_ReportsThatItNeedsTheUserKey()
    {
        var content = Encoding.UTF8.GetBytes("""
            <EncryptedData Type="http://www.w3.org/2001/04/xmlenc#Element" xmlns="http://www.w3.org/2001/04/xmlenc#">
              <EncryptionMethod Algorithm="http://www.w3.org/2001/04/xmlenc#tripledes-cbc" />
              <KeyInfo xmlns="http://www.w3.org/2000/09/xmldsig#"><EncryptedKey xmlns="http://www.w3.org/2001/04/xmlenc#"><EncryptionMethod Algorithm="http://www.w3.org/2001/04/xmlenc#rsa-1_5" /></EncryptedKey></KeyInfo>
              <CipherData><CipherValue>AAAA</CipherValue></CipherData>
            </EncryptedData>
            """);

        // With an RSA-wrapped EncryptedKey present, the reader reports RsaKeyRequired whatever
        // password is given, and the validator reports NotVerifiable.
        Assert.Equal(EncryptedPackageReadStatus.RsaKeyRequired, SsisEncryptedPackageReader.Read(content, "any").Status);
        Assert.Equal(PackagePasswordValidationResult.NotVerifiable, SsisPackagePasswordValidator.Validate(WriteFile("User.dtsx", content), "any"));
    }

    [Fact]
    public void ChangePasswords_ReencryptsEveryPartWithFreshSaltsForThePassword()
    {
        // Nests a sensitive-property package inside a whole-document envelope, both using the same
        // password.
        var content = EncryptAll(Encoding.UTF8.GetString(EncryptSensitive("right")), "right", SsisEncryptionAlgorithm.Aes256);

        // With legacy key derivation the writer must still draw new salts.
        var changed = SsisEncryptedPackagePasswordWriter.ChangePasswords(content, "right", legacyKeyDerivation: true);

        // A changed outer Salt shows that the envelope was re-encrypted.
        Assert.NotEqual(XElement.Parse(Encoding.UTF8.GetString(content)).Attribute("Salt")!.Value,
            XElement.Parse(Encoding.UTF8.GetString(changed.Content)).Attribute("Salt")!.Value);
        Assert.Equal(EncryptedPackageReadStatus.InvalidPassword, SsisEncryptedPackageReader.Read(changed.Content, "wrong").Status);
        var reopened = SsisEncryptedPackageReader.Read(changed.Content, "right");
        Assert.Equal(EncryptedPackageReadStatus.Decrypted, reopened.Status);
        var inner = WriteFile("Inner.dtsx", reopened.Content);
        Assert.Equal(PackagePasswordValidationResult.Valid, SsisPackagePasswordValidator.Validate(inner, "right"));
        // The decrypted inner XML differs from before because its sensitive property got a new
        // salt and ciphertext, yet the same password still validates it.
        Assert.NotEqual(Encoding.UTF8.GetString(reopened.Content), Encoding.UTF8.GetString(SsisEncryptedPackageReader.Read(content, "right").Content));

        var modern = SsisEncryptedPackagePasswordWriter.ChangePasswords(content, "right", legacyKeyDerivation: false);
        // Modern derivation adds a KeyAlgorithm attribute naming PBKDF2-SHA256, and the package
        // still opens with the same password.
        Assert.Equal("PBKDF2-SHA256", XElement.Parse(Encoding.UTF8.GetString(modern.Content)).Attribute("KeyAlgorithm")?.Value);
        Assert.Equal(EncryptedPackageReadStatus.Decrypted, SsisEncryptedPackageReader.Read(modern.Content, "right").Status);
    }

    [Fact]
    public void ChangePasswords_RefusesWhatThePasswordCannotOpen()
    {
        // The outer envelope uses "right" and the inner property uses "other".
        var mixed = EncryptAll(Encoding.UTF8.GetString(EncryptSensitive("other")), "right", SsisEncryptionAlgorithm.TripleDes);

        // The outer layer opens with "right" but the inner property does not. The writer wraps
        // that read failure, whose status is PasswordRequired, in PasswordReapplyException, so no
        // content is returned.
        var otherPassword = Assert.Throws<PasswordReapplyException>(() => SsisEncryptedPackagePasswordWriter.ChangePasswords(mixed, "right", true));
        Assert.Equal(EncryptedPackageReadStatus.PasswordRequired, Assert.IsType<SsisEncryptedPackageReadException>(otherPassword.InnerException).Status);
        var wrong = Assert.Throws<PasswordReapplyException>(() => SsisEncryptedPackagePasswordWriter.ChangePasswords(mixed, "wrong", true));
        Assert.Equal(EncryptedPackageReadStatus.InvalidPassword, Assert.IsType<SsisEncryptedPackageReadException>(wrong.InnerException).Status);
        // Bytes that are not XML raise InvalidDataException instead of the reapply exception.
        Assert.Throws<InvalidDataException>(() => SsisEncryptedPackagePasswordWriter.ChangePasswords("not xml"u8.ToArray(), "right", true));
    }

    [Fact]
    public void ValidateProjectPackage_ChecksTheEntryInsideTheIspac()
    {
        var path = Path.Combine(TestData.CreateTempDirectory(), "Project.ispac");
        using (var archive = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            using var stream = archive.CreateEntry("Load.dtsx").Open();
            // The archive entry holds a whole-document envelope written straight into it.
            stream.Write(EncryptAll(Plain, "right", SsisEncryptionAlgorithm.TripleDes));
        }

        Assert.Equal(PackagePasswordValidationResult.Valid, SsisPackagePasswordValidator.ValidateProjectPackage(path, "Load.dtsx", "right"));
        // The lowercase name still finds the entry, because a wrong password gives Invalid and not
        // NotVerifiable; an entry that is not there gives NotVerifiable.
        Assert.Equal(PackagePasswordValidationResult.Invalid, SsisPackagePasswordValidator.ValidateProjectPackage(path, "load.dtsx", "wrong"));
        Assert.Equal(PackagePasswordValidationResult.NotVerifiable, SsisPackagePasswordValidator.ValidateProjectPackage(path, "Other.dtsx", "right"));
    }
}
