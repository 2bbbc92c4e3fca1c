/*
 * Checks that the context ViewerSession posts can be read by the host as a package context and
 * used to build run arguments. Also checks how connection manager properties get their types,
 * sensitivity and expression ids, and how override values are validated and matched by name.
 */
using System.Text.Json;
using Pygmy.Win;

namespace Pygmy.Tests.App;

public class ExecutionContextTests
{
    [Fact]
    public void TheViewersContextReachesTheHostAsAnExecutableContext()
    {
        var session = new DtsxViewer.ViewerSession();
        // The payload carries the sample package's bytes with LoadId "1" and no related files, so
        // the document holds one package and no project data.
        var payload = JsonSerializer.Serialize(new DtsxViewer.ViewerPayload(
            "Sample.dtsx", Convert.ToBase64String(File.ReadAllBytes(TestData.PathOf("Sample.dtsx"))), "1", []));
        // The first message returned by Load is the currentPackageChanged message built by
        // Select(0).
        var posted = JsonSerializer.Serialize(session.Load(payload)[0]);

        // As ViewerWebView_WebMessageReceived reads a "dtsx/currentPackageChanged" message.
        var contextJson = JsonDocument.Parse(posted).RootElement.GetProperty("context").GetRawText();
        // The viewer writes camelCase names, and the host reads them case-insensitively into its
        // own payload type before converting to its context.
        var context = JsonSerializer.Deserialize<DesktopPackageContextPayload>(contextJson, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!.ToContext();

        Assert.Equal(("Sample.dtsx", "Sample", "0"), (context.PackageEntryPath, context.PackageDisplayName, context.ProtectionLevel));
        // A lone .dtsx brings no project parameters, so the single parameter is the package's own,
        // with its type name already mapped.
        Assert.Equal(new ExecutionParameter("Package", "Region", "String", false, false, "North"), Assert.Single(context.Parameters));
        var connection = Assert.Single(context.ConnectionManagers);
        Assert.Equal("Source", connection.Name);
        Assert.StartsWith("Data Source=localhost", connection.PropertyValues["ConnectionString"]);
        // The last profile task is the deepest-last executable in the flattened tree; the host
        // exposes the viewer's dtsId as SourceGuid and keeps the type as IconKey.
        Assert.Equal("{88888888-8888-8888-8888-888888888888}", context.ProfileTasks[^1].SourceGuid);
        Assert.Equal("Microsoft.Pipeline", context.ProfileTasks[^1].IconKey);

        var request = new DtexecExecutionRequest(
            new DtexecExecutionTarget(DtexecExecutionTargetKind.File, TestData.PathOf("Sample.dtsx"), context.PackageEntryPath, context.PackageDisplayName),
            context,
            new ExecutionProfile { RunMode = DtexecRunMode.Validate, ValidateOnly = true });
        // A validate-only profile for a file target gives the file argument with its path, the
        // validate switch and verbose reporting "V".
        Assert.Equal(["/File", TestData.PathOf("Sample.dtsx"), "/Validate", "/Reporting", "V"], DtexecCommandBuilder.Build(request).Arguments);
    }

    [Fact]
    public void ConnectionPropertyOverridesFollowThePropertysTypeAndSensitivity()
    {
        var service = new ConnectionManagerPropertyService();
        // The host's own connection manager type, filled through initialisers rather than the
        // viewer's positional record.
        var manager = new ExecutionConnectionManager
        {
            Name = "Warehouse",
            Properties = ["ConnectionString", "RetainSameConnection", "Timeout", "Password", "ServerName"],
            PropertyValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["ConnectionString"] = "Data Source=dw;",
                ["RetainSameConnection"] = "False",
                ["Timeout"] = "30",
                ["Password"] = "hidden"
            },
            SensitiveProperties = ["Password"],
            ExpressionProperties = ["ServerName"]
        };

        var descriptors = service.GetExecutionConnectionManagerPropertyDescriptors(manager).ToDictionary(descriptor => descriptor.Name);

        // Value types follow the property: text for ConnectionString, Boolean and Int32 for the
        // known flag and timeout, and SecureString for the sensitive Password.
        Assert.Equal("System.String", descriptors["ConnectionString"].ValueType);
        Assert.Equal("System.Boolean", descriptors["RetainSameConnection"].ValueType);
        Assert.Equal("System.Int32", descriptors["Timeout"].ValueType);
        Assert.Equal("System.Security.SecureString", descriptors["Password"].ValueType);
        Assert.Equal("ServerName", descriptors["ServerName"].ExpressionId);
        // A sensitive value is never handed back, even though PropertyValues holds one.
        Assert.False(service.TryGetConnectionManagerPropertyValue(manager, "Password", out _, out _));
        // A value that can't parse as the Int32 type is refused with a message the user can act
        // on.
        Assert.False(service.TryCreateExecutionConnectionManagerPropertyOverride(manager, "Timeout", "soon", out _, out var error));
        Assert.Equal("Enter a whole number.", error);
        // Overrides are refused for names not in Properties.
        Assert.False(service.TryCreateExecutionConnectionManagerPropertyOverride(manager, "Port", "1", out _, out _));
        // Name matching ignores case, and the override keeps the canonical "Password" spelling and
        // is marked sensitive.
        Assert.True(service.TryCreateExecutionConnectionManagerPropertyOverride(manager, "password", "s3", out var secret, out _));
        Assert.True(secret.IsSensitive);
        Assert.Equal(("Warehouse", "Password", "s3"), (secret.ConnectionManagerName, secret.PropertyName, secret.Value));
        // An empty string fails validation when a value is required.
        Assert.False(service.IsValidExecutionConnectionManagerPropertyValue("System.String", "", required: true, out _));
    }
}
