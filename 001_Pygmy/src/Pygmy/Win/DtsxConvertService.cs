using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using DtsxParser;

namespace Pygmy.Win;

internal readonly record struct SsisProjectConversionResult(string ProjectPath);

/// <summary>Turns a standalone package or an .ispac into an SSIS project folder with a .dtproj.</summary>
internal static class DtsxConvertService
{
    private static readonly XNamespace Ssis = "www.microsoft.com/SqlServer/SSIS";
    private const string DefaultTargetServerVersion = "SQLServer2019";

    /// <summary>Copies the package into a new project folder next to it (or into projectDirectory) and writes the project for it.</summary>
    public static async Task<SsisProjectConversionResult?> ConvertToProjectAsync(string packagePath, string? projectDirectory, string? packagePassword = null)
    {
        var projectName = Path.GetFileNameWithoutExtension(packagePath);
        var directory = projectDirectory ?? GetAvailableDirectory(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(packagePath))!, projectName + " Project"));
        Directory.CreateDirectory(directory);
        var packageFileName = Path.GetFileName(packagePath);
        await Task.Run(() => File.Copy(packagePath, Path.Combine(directory, packageFileName)));
        var projectPath = Path.Combine(directory, projectName + ".dtproj");
        var (targetServerVersion, protectionLevel) = ReadPackageSettings(File.ReadAllBytes(packagePath), packagePassword);
        WriteProject(projectPath, CreateManifest(projectName, protectionLevel, [packageFileName], [], packagePassword), targetServerVersion);
        return new SsisProjectConversionResult(projectPath);
    }

    /// <summary>
    /// Extracts an .ispac (from the file, or from content already read) into projectDirectory:
    /// its packages, Project.params and connection managers, and a .dtproj whose manifest is the
    /// .ispac's own.
    /// </summary>
    public static async Task<SsisProjectConversionResult> ConvertIspacToProjectAsync(string ispacPath, string projectName, string projectDirectory, byte[]? content = null)
    {
        content ??= await File.ReadAllBytesAsync(ispacPath);
        using var archive = new ZipArchive(new MemoryStream(content, writable: false), ZipArchiveMode.Read);
        Directory.CreateDirectory(projectDirectory);
        XElement? manifest = null;
        string? targetServerVersion = null;
        foreach (var entry in archive.Entries.Where(entry => entry.Length > 0 || entry.Name.Length > 0))
        {
            var name = Uri.UnescapeDataString(entry.FullName.Replace('\\', '/'));
            if (string.Equals(name, "@Project.manifest", StringComparison.OrdinalIgnoreCase))
            {
                using var stream = entry.Open();
                manifest = XDocument.Load(stream).Root;
                continue;
            }

            var extension = Path.GetExtension(name).ToLowerInvariant();
            if (extension is not (".dtsx" or ".params" or ".conmgr") || name.Contains("..", StringComparison.Ordinal))
            {
                continue;
            }

            var destination = Path.Combine(projectDirectory, name.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            entry.ExtractToFile(destination, overwrite: false);
            if (extension == ".dtsx" && targetServerVersion is null)
            {
                targetServerVersion = ReadPackageSettings(File.ReadAllBytes(destination), null).TargetServerVersion;
            }
        }

        if (manifest is null)
        {
            throw new InvalidDataException("The .ispac has no @Project.manifest.");
        }

        var declaredVersion = manifest.Descendants(Ssis + "Property")
            .FirstOrDefault(property => (string?)property.Attribute(Ssis + "Name") == "TargetServerVersion")?.Value;
        var projectPath = Path.Combine(projectDirectory, projectName + ".dtproj");
        WriteProject(projectPath, manifest, declaredVersion ?? targetServerVersion ?? DefaultTargetServerVersion);
        return new SsisProjectConversionResult(projectPath);
    }

    /// <summary>Tries "Base", then "Base 2" up to "Base 999", rejecting names used by a folder or a file.</summary>
    public static string GetAvailableDirectory(string basePath)
    {
        for (int i = 1; i < 1000; i++)
        {
            var candidate = i == 1 ? basePath : $"{basePath} {i}";
            if (!Directory.Exists(candidate) && !File.Exists(candidate))
            {
                return candidate;
            }
        }

        throw new IOException($"Could not find a free folder name next to '{basePath}'.");
    }

    /// <summary>The target version a package was saved for and its protection level, decrypting it with the password if need be.</summary>
    internal static (string TargetServerVersion, string ProtectionLevel) ReadPackageSettings(byte[] content, string? password)
    {
        var read = SsisEncryptedPackageReader.Read(content, password);
        if (read.Status is not (EncryptedPackageReadStatus.NotEncrypted or EncryptedPackageReadStatus.Decrypted))
        {
            return (DefaultTargetServerVersion, "EncryptAllWithPassword");
        }

        var package = new DtsxPackageParser().Parse(new MemoryStream(read.Content ?? content, writable: false)).Package;
        var level = package.Attributes.FirstOrDefault(attribute => attribute.Key.EndsWith("ProtectionLevel", StringComparison.Ordinal)).Value;
        return (
            TargetSqlServerVersionOption.FromProductVersion(package.LastModifiedProductVersion) ?? DefaultTargetServerVersion,
            read.Status == EncryptedPackageReadStatus.Decrypted ? "EncryptAllWithPassword" : ProtectionLevelName(level));
    }

    /// <summary>The SSIS:Project manifest of a project with these packages; a password protection level gets a PasswordVerifier encrypted with the password.</summary>
    internal static XElement CreateManifest(
        string projectName,
        string protectionLevel,
        IReadOnlyList<string> packageFileNames,
        IReadOnlyList<string> connectionManagerFileNames,
        string? password)
    {
        var properties = new XElement(Ssis + "Properties",
            Property("ID", "{" + Guid.NewGuid() + "}"),
            Property("Name", projectName),
            Property("VersionMajor", "1"),
            Property("VersionMinor", "0"),
            Property("VersionBuild", "0"),
            Property("FormatVersion", "1"));
        if (!string.IsNullOrEmpty(password) && protectionLevel.EndsWith("WithPassword", StringComparison.Ordinal))
        {
            properties.Add(EncryptedProperty("PasswordVerifier", "SSIS", password));
        }

        return new XElement(Ssis + "Project",
            new XAttribute(XNamespace.Xmlns + "SSIS", Ssis),
            new XAttribute(Ssis + "ProtectionLevel", protectionLevel),
            properties,
            new XElement(Ssis + "Packages", packageFileNames.Select(name =>
                new XElement(Ssis + "Package", new XAttribute(Ssis + "Name", name), new XAttribute(Ssis + "EntryPoint", "1")))),
            new XElement(Ssis + "ConnectionManagers", connectionManagerFileNames.Select(name =>
                new XElement(Ssis + "ConnectionManager", new XAttribute(Ssis + "Name", name)))),
            new XElement(Ssis + "DeploymentInfo", new XElement(Ssis + "ProjectConnectionParameters"), new XElement(Ssis + "PackageInfo")));
    }

    /// <summary>Writes a .dtproj around a manifest, for the target server version.</summary>
    internal static void WriteProject(string projectPath, XElement manifest, string targetServerVersion)
    {
        var project = new XElement("Project",
            new XElement("DeploymentModel", "Project"),
            new XElement("DeploymentModelSpecificContent", new XElement("Manifest", manifest)),
            new XElement("Configurations", new XElement("Configuration",
                new XElement("Name", "Development"),
                new XElement("Options",
                    new XElement("OutputPath", "bin"),
                    new XElement("TargetServerVersion", targetServerVersion)))));
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(projectPath))!);
        new XDocument(new XDeclaration("1.0", "utf-8", null), project).Save(projectPath);
    }

    private static string ProtectionLevelName(string? level) => level switch
    {
        "1" => "EncryptSensitiveWithUserKey",
        "2" => "EncryptSensitiveWithPassword",
        "3" => "EncryptAllWithPassword",
        "4" => "EncryptAllWithUserKey",
        "5" => "ServerStorage",
        null or "" or "0" => "DontSaveSensitive",
        _ => level
    };

    private static XElement Property(string name, string value) =>
        new(Ssis + "Property", new XAttribute(Ssis + "Name", name), value);

    /// <summary>A sensitive property in the form SsisPackagePasswordValidator checks: the encrypted Property element.</summary>
    private static XElement EncryptedProperty(string name, string value, string password)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        using var cipher = SsisPasswordCryptography.CreateCipher(SsisEncryptionAlgorithm.TripleDes, password, salt, null);
        var plaintext = Encoding.UTF8.GetBytes(new XElement(Ssis + "Property", new XAttribute(Ssis + "Name", name), value).ToString(SaveOptions.DisableFormatting));
        using var encryptor = cipher.CreateEncryptor();
        return new XElement(Ssis + "Property",
            new XAttribute(Ssis + "Name", name),
            new XAttribute("Sensitive", "1"),
            new XAttribute("Salt", Convert.ToBase64String(salt)),
            new XAttribute("IV", Convert.ToBase64String(cipher.IV)),
            new XAttribute("Algorithm", SsisPasswordCryptography.GetAlgorithmUri(SsisEncryptionAlgorithm.TripleDes)),
            Convert.ToBase64String(encryptor.TransformFinalBlock(plaintext, 0, plaintext.Length)));
    }
}
