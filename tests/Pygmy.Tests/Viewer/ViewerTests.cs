/*
 * Feeds ViewerSession JSON payloads that carry a base64 file, a fresh load id and optional related
 * files. The tests then check the messages that Load and Locate return, along with the Document
 * and Context the session keeps. Single packages, .dtproj projects with related files, .ispac
 * archives and unreadable payloads are all covered. Messages are serialised to JSON to check the
 * property names the receiving side reads.
 */
using System.IO.Compression;
using System.Text.Json;
using DtsxViewer;

namespace Pygmy.Tests.Viewer;

public class ViewerTests
{
    /// <summary>
    /// Holds one project parameter, which the expected ExecutionParameter below reads as an Int32
    /// named Batch, required, not sensitive, with value 5.
    /// </summary>
    private const string ProjectParams = """
        <SSIS:Parameters xmlns:SSIS="www.microsoft.com/SqlServer/SSIS">
          <SSIS:Parameter SSIS:Name="Batch"><SSIS:Properties>
            <SSIS:Property SSIS:Name="DataType">9</SSIS:Property><SSIS:Property SSIS:Name="Value">5</SSIS:Property>
            <SSIS:Property SSIS:Name="Required">1</SSIS:Property><SSIS:Property SSIS:Name="Sensitive">0</SSIS:Property>
          </SSIS:Properties></SSIS:Parameter>
        </SSIS:Parameters>
        """;

    /// <summary>
    /// A project connection manager with an expression on ServerName, a sensitive password and a
    /// connection string nested inside ObjectData.
    /// </summary>
    private const string ConnectionManager = """
        <DTS:ConnectionManager xmlns:DTS="www.microsoft.com/SqlServer/Dts" DTS:ObjectName="Warehouse" DTS:CreationName="OLEDB" DTS:refId="Project.ConnectionManagers[Warehouse]">
          <DTS:PropertyExpression DTS:Name="ServerName">@[$Project::Server]</DTS:PropertyExpression>
          <DTS:ObjectData><DTS:ConnectionManager DTS:ConnectionString="Data Source=dw;">
            <DTS:Password DTS:Name="Password" Sensitive="1">x</DTS:Password>
          </DTS:ConnectionManager></DTS:ObjectData>
        </DTS:ConnectionManager>
        """;

    private static string Base64(string text) => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// Each payload gets a new load id, and related files are base64 encoded just like the main
    /// file.
    /// </summary>
    private static string Payload(string fileName, byte[] content, params (string Path, string Content)[] related) =>
        JsonSerializer.Serialize(new ViewerPayload(fileName, Convert.ToBase64String(content), Guid.NewGuid().ToString("N"),
            related.Select(file => new ViewerRelatedFile(file.Path, Base64(file.Content))).ToList()));

    [Fact]
    public void APackageIsShownAndItsContextPosted()
    {
        var session = new ViewerSession();

        var messages = session.Load(Payload("Sample.dtsx", File.ReadAllBytes(TestData.PathOf("Sample.dtsx"))));

        // A successful load posts the package change first, then a warning carrying the
        // load-completed text.
        Assert.Equal(["dtsx/currentPackageChanged", "dtsx/webviewWarn"], messages.Select(message => message.Type));
        Assert.Equal(ViewerSession.LoadCompletedMessage, messages[1].Message);
        var json = JsonDocument.Parse(JsonSerializer.Serialize(messages[0])).RootElement.GetProperty("context");
        Assert.Equal("Sample.dtsx", json.GetProperty("packageEntryPath").GetString());
        Assert.Equal("0", json.GetProperty("protectionLevel").GetString());
        var parameter = json.GetProperty("parameters")[0];
        Assert.Equal(("Package", "Region", "String", "North"), (parameter.GetProperty("scope").GetString(), parameter.GetProperty("name").GetString(), parameter.GetProperty("type").GetString(), parameter.GetProperty("value").GetString()));
        var connection = json.GetProperty("connectionManagers")[0];
        Assert.Equal("Source", connection.GetProperty("name").GetString());
        Assert.StartsWith("Data Source=localhost", connection.GetProperty("propertyValues").GetProperty("ConnectionString").GetString());
        var tasks = json.GetProperty("profileTasks").EnumerateArray().ToList();
        // Profile tasks list the package, its container and two executables, in that order.
        Assert.Equal(["Package", "Container", "Executable", "Executable"], tasks.Select(task => task.GetProperty("objectKind").GetString()));
        Assert.Equal("{88888888-8888-8888-8888-888888888888}", tasks[3].GetProperty("dtsId").GetString());
    }

    [Fact]
    public void AProjectReadsItsPackagesParametersAndConnectionsFromTheRelatedFiles()
    {
        var session = new ViewerSession();
        var sample = File.ReadAllText(TestData.PathOf("Sample.dtsx"));

        session.Load(Payload("Sales.dtproj", File.ReadAllBytes(TestData.PathOf("Sample.dtproj")),
            ("Sample.dtsx", sample), ("Sub/Child.dtsx", sample.Replace("ObjectName=\"Sample\"", "ObjectName=\"Child\"")),
            ("Project.params", ProjectParams), ("Warehouse.conmgr", ConnectionManager)));

        // The packages shown are the ones the project file lists, each read from the related file
        // with the same path.
        Assert.Equal(["Sample.dtsx", "Sub/Child.dtsx"], session.Document!.Packages.Select(package => package.EntryPath));
        var context = session.Context!;
        // Project parameters read from Project.params come first in the context.
        Assert.Equal(new ExecutionParameter("Project", "Batch", "Int32", true, false, "5"), context.Parameters[0]);
        var warehouse = context.ConnectionManagers[0];
        Assert.True(warehouse.IsProjectConnectionManager);
        Assert.Equal(["Password"], warehouse.SensitiveProperties);
        Assert.Equal(["ServerName"], warehouse.ExpressionProperties);
        Assert.Equal("Data Source=dw;", warehouse.PropertyValues["ConnectionString"]);

        // A backslash path still finds the Sub/Child.dtsx entry. Locating switches the selection
        // to index 1 and posts the package change before the located task.
        var located = session.Locate(@"Sub\Child.dtsx", "{77777777-7777-7777-7777-777777777777}");
        Assert.Equal(["dtsx/currentPackageChanged", "dtsx/profileTaskLocated"], located.Select(message => message.Type));
        Assert.Equal(("Sub/Child.dtsx", 1), (located[0].Context!.PackageEntryPath, session.SelectedIndex));
        Assert.Equal("{77777777-7777-7777-7777-777777777777}", session.LocatedDtsId);
    }

    [Fact]
    public void AnIspacShowsItsPackagesWithTheProjectsParametersAndProtection()
    {
        using var stream = new MemoryStream();
        // leaveOpen keeps the stream usable after the archive is disposed, and disposing is what
        // writes the zip's central directory, so ToArray returns a complete archive.
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
        {
            archive.CreateEntryFromFile(TestData.PathOf("Sample.dtsx"), "Load%20Sales.dtsx");
            using (var writer = new StreamWriter(archive.CreateEntry("Project.params").Open())) writer.Write(ProjectParams);
            using (var writer = new StreamWriter(archive.CreateEntry("@Project.manifest").Open()))
                writer.Write("""<SSIS:Project xmlns:SSIS="www.microsoft.com/SqlServer/SSIS" SSIS:ProtectionLevel="EncryptSensitiveWithPassword" />""");
        }

        var session = new ViewerSession();
        session.Load(Payload("Sales.ispac", stream.ToArray()));

        // The URL-encoded entry name is shown decoded.
        Assert.Equal("Load Sales.dtsx", session.Context!.PackageEntryPath);
        Assert.Equal(["Project::Batch", "Package::Region"], session.Context.Parameters.Select(parameter => parameter.Scope + "::" + parameter.Name));
        // The protection level shown is the package's own 0, not the manifest's
        // EncryptSensitiveWithPassword.
        Assert.Equal("0", session.Context.ProtectionLevel);
    }

    [Fact]
    public void AnUnreadablePayloadIsReportedAsAViewerError()
    {
        var session = new ViewerSession();

        // Three failures are covered: XML cut off mid-tag, content that is not valid base64, and a
        // file type the viewer does not show.
        var notXml = session.Load(Payload("Broken.dtsx", "<DTS:Executable"u8.ToArray()));
        var notBase64 = session.Load("""{"fileName":"A.dtsx","contentBase64":"%%%","loadId":"1"}""");
        var unknown = session.Load(Payload("Notes.txt", "hello"u8.ToArray()));

        Assert.Equal("dtsx/webviewError", Assert.Single(notXml).Type);
        Assert.StartsWith("Could not show the file:", notXml[0].Message);
        Assert.Equal("dtsx/webviewError", Assert.Single(notBase64).Type);
        Assert.Contains("Notes.txt", Assert.Single(unknown).Message);
        // Failed loads leave no document, so Locate has nothing to find and returns no messages.
        Assert.Null(session.Document);
        Assert.Empty(session.Locate("A.dtsx", "{X}"));
    }
}
