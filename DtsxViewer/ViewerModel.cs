/*
 * Turns a host payload of base64 file content into a ViewerDocument and builds the run context the
 * host needs for one of its packages. ViewerDocumentLoader picks a route by file extension: a
 * .dtsx is parsed alone, a .dtproj is parsed and matched against related files by normalised path,
 * and an .ispac is read as a zip archive. PackageContextBuilder puts project parameters and
 * connection managers ahead of the package's own, settles the protection level, and flattens the
 * executable tree into profile tasks. ViewerSession holds the shown document and selection and
 * returns the host messages. Select and Locate depend on a prior successful Load.
 */
using System.IO.Compression;
using System.Text.Json.Serialization;
using System.Xml.Linq;
using DtsxParser;
using DtsxParser.Models;

namespace DtsxViewer;

/// <summary>The "dtsx/load" message the host posts.</summary>
public sealed record ViewerPayload(
    [property: JsonPropertyName("fileName")] string FileName,
    [property: JsonPropertyName("contentBase64")] string ContentBase64,
    [property: JsonPropertyName("loadId")] string? LoadId,
    [property: JsonPropertyName("relatedFiles")] IReadOnlyList<ViewerRelatedFile>? RelatedFiles);

/// <summary>
/// One extra file sent with a .dtproj payload; Path is matched against the project's entry paths
/// after Normalize.
/// </summary>
public sealed record ViewerRelatedFile(
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("contentBase64")] string ContentBase64);

/// <summary>A package the viewer shows, with its entry path inside the project or archive.</summary>
public sealed record ViewerPackage(string EntryPath, string DisplayName, DtsxPackageDocument Document);

/// <summary>What a payload holds: its packages, project parameters and project connection managers.</summary>
public sealed record ViewerDocument(
    string FileName,
    IReadOnlyList<ViewerPackage> Packages,
    IReadOnlyList<ExecutionParameter> ProjectParameters,
    IReadOnlyList<ExecutionConnectionManager> ProjectConnectionManagers,
    string? ProjectProtectionLevel);

// The context the host reads (DesktopPackageContextPayload and the records it holds).
public sealed record ExecutionParameter(
    [property: JsonPropertyName("scope")] string Scope,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("required")] bool Required,
    [property: JsonPropertyName("sensitive")] bool Sensitive,
    [property: JsonPropertyName("value")] string Value);

/// <summary>
/// Property names come from the ObjectData attributes plus any sensitive property names, so a
/// sensitive property with no attribute is still listed.
/// </summary>
public sealed record ExecutionConnectionManager(
    [property: JsonPropertyName("refId")] string RefId,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("creationName")] string CreationName,
    [property: JsonPropertyName("isProjectConnectionManager")] bool IsProjectConnectionManager,
    [property: JsonPropertyName("properties")] IReadOnlyList<string> Properties,
    [property: JsonPropertyName("propertyValues")] IReadOnlyDictionary<string, string> PropertyValues,
    [property: JsonPropertyName("sensitiveProperties")] IReadOnlyList<string> SensitiveProperties,
    [property: JsonPropertyName("expressionProperties")] IReadOnlyList<string> ExpressionProperties);

/// <summary>
/// IconSvg is always filled with an empty string by BuildProfileTask; PipelineXml and
/// DestinationComponentNames are set only for data flow tasks.
/// </summary>
public sealed record DesktopProfileTask(
    [property: JsonPropertyName("dtsId")] string DtsId,
    [property: JsonPropertyName("iconKey")] string IconKey,
    [property: JsonPropertyName("iconSvg")] string IconSvg,
    [property: JsonPropertyName("objectKind")] string ObjectKind,
    [property: JsonPropertyName("pipelineXml")] string? PipelineXml,
    [property: JsonPropertyName("destinationComponentNames")] IReadOnlyList<string>? DestinationComponentNames);

/// <summary>
/// PackageIndex is the position in ViewerDocument.Packages, and ProfileTasks follow the depth-first
/// order of Flatten, with the package itself first.
/// </summary>
public sealed record PackageContext(
    [property: JsonPropertyName("packageIndex")] int PackageIndex,
    [property: JsonPropertyName("packageEntryPath")] string PackageEntryPath,
    [property: JsonPropertyName("packageDisplayName")] string PackageDisplayName,
    [property: JsonPropertyName("protectionLevel")] string ProtectionLevel,
    [property: JsonPropertyName("parameters")] IReadOnlyList<ExecutionParameter> Parameters,
    [property: JsonPropertyName("connectionManagers")] IReadOnlyList<ExecutionConnectionManager> ConnectionManagers,
    [property: JsonPropertyName("profileTasks")] IReadOnlyList<DesktopProfileTask> ProfileTasks);

/// <summary>Reads a payload: a .dtsx, a .dtproj with its related files, or an .ispac archive.</summary>
public static class ViewerDocumentLoader
{
    /// <summary>
    /// Any exception raised here, such as FormatException for bad base64 or XmlException for bad
    /// XML, reaches ViewerSession.Load, which turns the listed types into an error message.
    /// </summary>
    public static ViewerDocument Load(ViewerPayload payload)
    {
        var content = Convert.FromBase64String(payload.ContentBase64);
        // The extension is lower-cased so that "Load.DTSX" takes the same route as "Load.dtsx".
        var extension = Path.GetExtension(payload.FileName).ToLowerInvariant();
        return extension switch
        {
            ".dtsx" => new ViewerDocument(payload.FileName, [ReadPackage(payload.FileName, content)], [], [], null),
            ".dtproj" => LoadProject(payload, content),
            ".ispac" => LoadArchive(payload.FileName, content),
            _ => throw new NotSupportedException($"{payload.FileName}: only .dtsx, .dtproj and .ispac files can be shown.")
        };
    }

    private static ViewerDocument LoadProject(ViewerPayload payload, byte[] content)
    {
        // Only the project model is kept; package and connection content comes from the related
        // files, not from disk.
        var project = new DtprojParser().Parse(new MemoryStream(content), payload.FileName).Project;
        // Keys are normalised and compared case-insensitively, so "Pkg\\A.dtsx" and "pkg/a.dtsx"
        // collide and ToDictionary throws ArgumentException, which ViewerSession reports as a load
        // error.
        var related = (payload.RelatedFiles ?? []).ToDictionary(
            file => Normalize(file.Path),
            file => Convert.FromBase64String(file.ContentBase64),
            StringComparer.OrdinalIgnoreCase);
        // A package listed in the project with no matching related file is skipped without error,
        // and the order follows the project's package list.
        var packages = project.Packages
            .Where(package => related.ContainsKey(Normalize(package.EntryPath)))
            .Select(package => ReadPackage(package.EntryPath, related[Normalize(package.EntryPath)]))
            .ToList();
        // Only a related file whose normalised path is exactly "Project.params" (ignoring case) is
        // read; without one the project has no parameters.
        var parameters = related.TryGetValue("Project.params", out var parametersXml) ? ReadProjectParameters(parametersXml) : [];
        // Connection managers follow the same rule as packages: a path with no matching related
        // file is skipped.
        var connections = project.ConnectionManagerPaths
            .Where(path => related.ContainsKey(Normalize(path)))
            .Select(path => ReadProjectConnectionManager(related[Normalize(path)]))
            .ToList();
        return new ViewerDocument(payload.FileName, packages, parameters, connections, project.ProtectionLevel);
    }

    private static ViewerDocument LoadArchive(string fileName, byte[] content)
    {
        // A byte array that is not a valid zip makes the constructor throw InvalidDataException,
        // which ViewerSession catches.
        using var archive = new ZipArchive(new MemoryStream(content), ZipArchiveMode.Read);
        // Copies one entry fully into memory so the XML and package parsers can work on a byte
        // array; both streams are disposed on return.
        byte[] Read(ZipArchiveEntry entry)
        {
            using var stream = entry.Open();
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            return memory.ToArray();
        }

        List<ViewerPackage> packages = [];
        List<ExecutionParameter> parameters = [];
        List<ExecutionConnectionManager> connections = [];
        string? protectionLevel = null;
        foreach (var entry in archive.Entries)
        {
            // Entry names are stored percent-encoded, so they are decoded first, e.g.
            // "My%20Load.dtsx" becomes "My Load.dtsx" for the entry path and display name.
            var name = Uri.UnescapeDataString(entry.FullName);
            // Entries with any other extension are ignored, and packages keep the archive's entry
            // order.
            switch (Path.GetExtension(name).ToLowerInvariant())
            {
                case ".dtsx":
                    packages.Add(ReadPackage(name, Read(entry)));
                    break;
                // Every .params entry adds its parameters, and all of them are scoped "Project".
                case ".params":
                    parameters.AddRange(ReadProjectParameters(Read(entry)));
                    break;
                case ".conmgr":
                    connections.Add(ReadProjectConnectionManager(Read(entry)));
                    break;
                case ".manifest":
                    // The protection level is read from the manifest root only; if several
                    // .manifest entries exist, the last one read wins.
                    protectionLevel = Attribute(XElement.Load(new MemoryStream(Read(entry))), "ProtectionLevel");
                    break;
            }
        }

        return new ViewerDocument(fileName, packages, parameters, connections, protectionLevel);
    }

    private static ViewerPackage ReadPackage(string entryPath, byte[] content)
    {
        var document = new DtsxPackageParser().Parse(new MemoryStream(content), entryPath);
        // EntryPath is normalised to forward slashes, and DisplayName drops folder and extension,
        // e.g. "Packages/Load.dtsx" gives "Load".
        return new ViewerPackage(Normalize(entryPath), Path.GetFileNameWithoutExtension(entryPath), document);
    }

    /// <summary>Project.params: SSIS:Parameter elements whose properties hold a TypeCode DataType, Value, Required and Sensitive.</summary>
    private static List<ExecutionParameter> ReadProjectParameters(byte[] content)
    {
        // Only direct children of the root named Parameter in any namespace are read; nested
        // elements of that name are not.
        return XElement.Load(new MemoryStream(content)).Elements()
            .Where(element => element.Name.LocalName == "Parameter")
            .Select(parameter =>
            {
                // Finds the first Property descendant with a matching Name attribute and returns
                // its text, or "" when there is none.
                string Property(string name) => parameter.Descendants()
                    .FirstOrDefault(element => element.Name.LocalName == "Property" && Attribute(element, "Name") == name)?.Value ?? "";
                return new ExecutionParameter(
                    "Project",
                    Attribute(parameter, "Name") ?? "",
                    int.TryParse(Property("DataType"), out var code) ? ((TypeCode)code).ToString() : "",
                    Property("Required") == "1",
                    Property("Sensitive") == "1",
                    Property("Value"));
            })
            .ToList();
    }

    /// <summary>A .conmgr file: a DTS:ConnectionManager whose ObjectData holds the connection's attributes.</summary>
    private static ExecutionConnectionManager ReadProjectConnectionManager(byte[] content)
    {
        var root = XElement.Load(new MemoryStream(content));
        // The connection's settings are the attributes of the first element inside the first
        // ObjectData child; when either is missing, inner is null and every derived list is empty.
        var inner = root.Elements().FirstOrDefault(element => element.Name.LocalName == "ObjectData")?.Elements().FirstOrDefault();
        // Keys use the attribute's local name, so a namespaced attribute is found as plain
        // "ConnectionString", and lookups ignore case.
        var values = inner?.Attributes().ToDictionary(attribute => attribute.Name.LocalName, attribute => attribute.Value, StringComparer.OrdinalIgnoreCase)
            ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Sensitive properties are child elements of the inner element that carry Sensitive="1";
        // their Name attribute gives the property name.
        var sensitive = inner?.Elements().Where(element => Attribute(element, "Sensitive") == "1").Select(element => Attribute(element, "Name") ?? "").ToList() ?? [];
        // Expression properties are read from the root's direct PropertyExpression children, not
        // from inside ObjectData.
        var expressions = root.Elements().Where(element => element.Name.LocalName == "PropertyExpression").Select(element => Attribute(element, "Name") ?? "").ToList();
        return new ExecutionConnectionManager(
            Attribute(root, "refId") ?? "",
            Attribute(root, "ObjectName") ?? "",
            Attribute(root, "CreationName") ?? "",
            true,
            values.Keys.Concat(sensitive).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            values,
            sensitive,
            expressions);
    }

    /// <summary>
    /// Matches by local name so namespace prefixes don't matter; the first match wins, and the
    /// result is null when the attribute is absent. PackageContextBuilder uses it too.
    /// </summary>
    internal static string? Attribute(XElement element, string localName) =>
        element.Attributes().FirstOrDefault(attribute => attribute.Name.LocalName == localName)?.Value;

    /// <summary>
    /// Makes paths comparable: backslashes become forward slashes and surrounding whitespace is
    /// removed.
    /// </summary>
    private static string Normalize(string path) => path.Replace('\\', '/').Trim();
}

/// <summary>Builds the context the host needs to run the package shown.</summary>
public static class PackageContextBuilder
{
    /// <summary>
    /// Executable types counted as containers; the match ignores case.
    /// </summary>
    private static readonly string[] ContainerTypes = ["STOCK:SEQUENCE", "STOCK:FORLOOP", "STOCK:FOREACHLOOP"];

    public static PackageContext Build(ViewerDocument document, int packageIndex)
    {
        // The index is not checked, so callers must pass a position within Packages.
        var viewerPackage = document.Packages[packageIndex];
        var package = viewerPackage.Document.Package;
        // Project parameters come first, then the package's own as "Package" scope; entries with
        // the same name are both kept, not merged.
        var parameters = document.ProjectParameters
            .Concat(package.Parameters.Select(parameter => new ExecutionParameter(
                "Package",
                parameter.ObjectName ?? "",
                VariantTypeName(parameter.DataType),
                parameter.Required ?? false,
                parameter.Sensitive ?? false,
                parameter.Value ?? "")))
            .ToList();
        // Project connection managers come first, followed by the package's own converted ones.
        var connections = document.ProjectConnectionManagers
            .Concat(package.ConnectionManagers.Select(BuildConnectionManager))
            .ToList();
        // The package attribute whose key ends in "ProtectionLevel" wins whatever its prefix. When
        // there is none, the default pair's null value falls through to the project level, then to
        // "0".
        var protectionLevel = package.Attributes.FirstOrDefault(attribute => attribute.Key.EndsWith("ProtectionLevel", StringComparison.Ordinal)).Value
            ?? document.ProjectProtectionLevel
            ?? "0";
        return new PackageContext(
            packageIndex,
            viewerPackage.EntryPath,
            viewerPackage.DisplayName,
            protectionLevel,
            parameters,
            connections,
            Flatten(package).Select(BuildProfileTask).ToList());
    }

    /// <summary>
    /// Depth-first, parent before children: a package P with children A (holding A1) and B gives P,
    /// A, A1, B.
    /// </summary>
    public static IEnumerable<DtsxExecutable> Flatten(DtsxExecutable executable) =>
        new[] { executable }.Concat(executable.Executables.SelectMany(Flatten));

    private static ExecutionConnectionManager BuildConnectionManager(DtsxConnectionManager manager)
    {
        var inner = manager.ObjectData?.Children.FirstOrDefault();
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Strips any "{namespace}" prefix from the attribute name, e.g. "{urn:x}ServerName"
        // becomes "ServerName"; a name with no '}' has LastIndexOf -1 and is kept whole. A later
        // duplicate overwrites an earlier one.
        foreach (var (name, value) in inner?.Attributes ?? [])
        {
            values[name[(name.LastIndexOf('}') + 1)..]] = value;
        }

        // The manager's own ConnectionString replaces any value of that name taken from the
        // attributes.
        if (!string.IsNullOrEmpty(manager.ConnectionString))
        {
            values["ConnectionString"] = manager.ConnectionString;
        }

        // A child counts as sensitive when an attribute key ending in "Sensitive" is "1", and its
        // name comes from the first attribute key ending in "Name", or "" when there is none.
        var sensitive = (inner?.Children ?? [])
            .Where(child => child.Attributes.Any(attribute => attribute.Key.EndsWith("Sensitive", StringComparison.Ordinal) && attribute.Value == "1"))
            .Select(child => child.Attributes.FirstOrDefault(attribute => attribute.Key.EndsWith("Name", StringComparison.Ordinal)).Value ?? "")
            .ToList();
        return new ExecutionConnectionManager(
            manager.RefId ?? "",
            manager.ObjectName ?? "",
            manager.CreationName ?? "",
            manager.IsProjectConnectionManager,
            values.Keys.Concat(sensitive).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            values,
            sensitive,
            manager.PropertyExpressions.Select(expression => expression.Name ?? "").ToList());
    }

    private static DesktopProfileTask BuildProfileTask(DtsxExecutable executable)
    {
        // The package root is "Package", the listed loop and sequence types are "Container", and
        // everything else is "Executable".
        var kind = executable is DtsxPackage ? "Package"
            : ContainerTypes.Contains(executable.ExecutableType ?? "", StringComparer.OrdinalIgnoreCase) ? "Container"
            : "Executable";
        // Only data flow tasks get a pipeline: the first ObjectData child with local name
        // "pipeline", whose raw XML is passed on and also scanned for destination names.
        var pipeline = IsDataFlow(executable) ? executable.ObjectData?.Children.FirstOrDefault(child => child.LocalName == "pipeline") : null;
        return new DesktopProfileTask(
            executable.DtsId ?? "",
            executable.ExecutableType ?? executable.CreationName ?? "",
            "",
            kind,
            pipeline?.RawXml,
            pipeline is null ? null : DestinationNames(pipeline.RawXml));
    }

    /// <summary>
    /// Any type or creation name containing "Pipeline" in any case counts as a data flow, e.g.
    /// "Microsoft.Pipeline".
    /// </summary>
    public static bool IsDataFlow(DtsxExecutable executable) =>
        (executable.ExecutableType ?? executable.CreationName ?? "").Contains("Pipeline", StringComparison.OrdinalIgnoreCase);

    private static IReadOnlyList<string>? DestinationNames(string? pipelineXml)
    {
        // Without pipeline XML there are no destinations to list, so null is returned instead of
        // an empty list.
        if (string.IsNullOrEmpty(pipelineXml))
        {
            return null;
        }

        // Malformed pipeline XML makes Parse throw XmlException. Otherwise every component element
        // anywhere in the tree whose componentClassID contains "Destination" is listed by name, in
        // document order.
        return XElement.Parse(pipelineXml).Descendants()
            .Where(element => element.Name.LocalName == "component"
                && (ViewerDocumentLoader.Attribute(element, "componentClassID") ?? "").Contains("Destination", StringComparison.OrdinalIgnoreCase))
            .Select(element => ViewerDocumentLoader.Attribute(element, "name") ?? "")
            .ToList();
    }

    /// <summary>The data type codes of package parameters and variables (VARIANT types) by name.</summary>
    public static string VariantTypeName(string? code) => code switch
    {
        "2" => "Int16",
        "3" => "Int32",
        "4" => "Single",
        "5" => "Double",
        "6" or "14" => "Decimal",
        "7" => "DateTime",
        "8" => "String",
        "11" => "Boolean",
        "13" => "Object",
        "16" => "SByte",
        "17" => "Byte",
        "18" => "UInt16",
        "19" => "UInt32",
        "20" => "Int64",
        "21" => "UInt64",
        _ => code ?? ""
    };
}

/// <summary>A message for the host; null members are left out.</summary>
public sealed record HostMessage(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("message"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Message = null,
    [property: JsonPropertyName("context"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] PackageContext? Context = null,
    [property: JsonPropertyName("dtsId"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? DtsId = null);

/// <summary>The viewer's state: the document shown, the selected package and task, and what to tell the host on each change.</summary>
public sealed class ViewerSession
{
    /// <summary>Posted as "dtsx/webviewWarn" when a payload is shown; the host takes it as loaded.</summary>
    public const string LoadCompletedMessage = "Package loaded.";

    /// <summary>
    /// Null until a load succeeds and reset to null by a failed load; Select and Locate read it.
    /// </summary>
    public ViewerDocument? Document { get; private set; }
    public int SelectedIndex { get; private set; }
    public PackageContext? Context { get; private set; }
    public string? Error { get; private set; }
    public string? LocatedDtsId { get; private set; }
    /// <summary>
    /// Set only by a successful load, so a later payload with the same id is ignored.
    /// </summary>
    public string? LastLoadId { get; private set; }

    public IReadOnlyList<HostMessage> Load(string payloadJson)
    {
        try
        {
            // Property names must match the JsonPropertyName spellings exactly, since no options
            // are passed; a JSON "null" payload deserialises to null and is reported as empty.
            var payload = System.Text.Json.JsonSerializer.Deserialize<ViewerPayload>(payloadJson)
                ?? throw new InvalidDataException("The payload is empty.");
            // A repeated non-null LoadId returns no messages and leaves all state as it is; a
            // payload without a LoadId is always loaded.
            if (payload.LoadId is not null && payload.LoadId == LastLoadId)
            {
                return [];
            }

            var document = ViewerDocumentLoader.Load(payload);
            // A project whose listed packages had no related files ends up empty, and stopping
            // here keeps Select(0) from indexing an empty list.
            if (document.Packages.Count == 0)
            {
                throw new InvalidDataException($"{payload.FileName} holds no package.");
            }

            (Document, LastLoadId, Error, LocatedDtsId) = (document, payload.LoadId, null, null);
            // The package context message comes first and the load-completed notice second;
            // callers reading the first message get the context.
            return [Select(0), new HostMessage("dtsx/webviewWarn", LoadCompletedMessage)];
        }
        catch (Exception exception) when (exception is FormatException or InvalidDataException or NotSupportedException
            or System.Text.Json.JsonException or System.Xml.XmlException or ArgumentException or KeyNotFoundException)
        {
            (Document, Context) = (null, null);
            // Only the listed exception types become an error message; any other exception
            // propagates to the caller, leaving the earlier state in place.
            Error = "Could not show the file: " + exception.Message;
            return [new HostMessage("dtsx/webviewError", Error)];
        }
    }

    public HostMessage Select(int index)
    {
        SelectedIndex = index;
        // The null-forgiving operator means this must run only after a successful Load; with
        // Document null it throws.
        Context = PackageContextBuilder.Build(Document!, index);
        return new HostMessage("dtsx/currentPackageChanged", Context: Context);
    }

    /// <summary>Shows the package with that entry path and marks the task; the host is told it was located.</summary>
    public IReadOnlyList<HostMessage> Locate(string entryPath, string dtsId)
    {
        if (Document is null)
        {
            return [];
        }

        // The argument's backslashes become forward slashes before a case-insensitive comparison
        // with the normalised entry paths.
        var index = Document.Packages.ToList().FindIndex(package =>
            string.Equals(package.EntryPath, entryPath.Replace('\\', '/'), StringComparison.OrdinalIgnoreCase));
        List<HostMessage> messages = [];
        // A package change is reported only when the path is found and differs from the current
        // selection; an unknown path keeps the current package.
        if (index >= 0 && index != SelectedIndex)
        {
            messages.Add(Select(index));
        }

        // The located task is recorded and reported even when the entry path matched no package.
        LocatedDtsId = dtsId;
        messages.Add(new HostMessage("dtsx/profileTaskLocated", DtsId: dtsId));
        return messages;
    }
}
