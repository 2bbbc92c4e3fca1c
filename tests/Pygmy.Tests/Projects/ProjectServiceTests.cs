/*
 * Covers turning packages into SSIS projects and finding them again. DtsxConvertService unpacks an
 * .ispac or wraps a standalone package in a new project folder. VisualStudioSsisIntegrationService
 * creates, finds and reads project files and lists Visual Studio installs and target versions.
 * VisualStudioDebugService stages a package for a debug run. Tests that write files each use a new
 * temporary folder, and a name that is already taken gets a numbered suffix such as " 2".
 */
using System.IO.Compression;
using DtsxParser;
using Pygmy.Win;

namespace Pygmy.Tests.Projects;

public class ProjectServiceTests
{
    /// <summary>
    /// A Visual Studio 17.10 instance whose install path does not exist.
    /// </summary>
    private static readonly VisualStudioInstance VisualStudio2022 = new("abc", "Visual Studio 2022", "/nowhere", "17.10.0");

    private static string CopySample(string directory, string name = "Sample.dtsx")
    {
        var path = Path.Combine(directory, name);
        File.Copy(TestData.PathOf("Sample.dtsx"), path);
        return path;
    }

    [Fact]
    public async Task AnIspacBecomesAProjectWhoseDtprojReadsBack()
    {
        var directory = TestData.CreateTempDirectory();
        var ispac = Path.Combine(directory, "Sales.ispac");
        // The archive stores the package under a URL-encoded name and adds a manifest naming the
        // project and its entry package, a parameters file, a connection manager and a
        // [Content_Types].xml entry.
        using (var archive = ZipFile.Open(ispac, ZipArchiveMode.Create))
        {
            archive.CreateEntryFromFile(TestData.PathOf("Sample.dtsx"), "Load%20Sales.dtsx");
            using (var writer = new StreamWriter(archive.CreateEntry("@Project.manifest").Open()))
                writer.Write("""
                    <SSIS:Project SSIS:ProtectionLevel="DontSaveSensitive" xmlns:SSIS="www.microsoft.com/SqlServer/SSIS">
                      <SSIS:Properties><SSIS:Property SSIS:Name="Name">Sales</SSIS:Property></SSIS:Properties>
                      <SSIS:Packages><SSIS:Package SSIS:Name="Load Sales.dtsx" SSIS:EntryPoint="1" /></SSIS:Packages>
                      <SSIS:ConnectionManagers><SSIS:ConnectionManager SSIS:Name="Warehouse.conmgr" /></SSIS:ConnectionManagers>
                    </SSIS:Project>
                    """);
            using (var writer = new StreamWriter(archive.CreateEntry("Project.params").Open())) writer.Write("<SSIS:Parameters xmlns:SSIS=\"www.microsoft.com/SqlServer/SSIS\" />");
            using (var writer = new StreamWriter(archive.CreateEntry("Warehouse.conmgr").Open())) writer.Write("<DTS:ConnectionManager xmlns:DTS=\"www.microsoft.com/SqlServer/Dts\" />");
            using (var writer = new StreamWriter(archive.CreateEntry("[Content_Types].xml").Open())) writer.Write("<Types />");
        }

        // No Sales folder exists yet, so the requested path comes back unchanged.
        var target = DtsxConvertService.GetAvailableDirectory(Path.Combine(directory, "Sales"));
        var result = await DtsxConvertService.ConvertIspacToProjectAsync(ispac, "Sales", target);

        Assert.Equal(Path.Combine(directory, "Sales", "Sales.dtproj"), result.ProjectPath);
        // The encoded entry name is decoded to Load Sales.dtsx when the package is extracted.
        Assert.True(File.Exists(Path.Combine(target, "Load Sales.dtsx")));
        Assert.True(File.Exists(Path.Combine(target, "Project.params")));
        Assert.True(File.Exists(Path.Combine(target, "Warehouse.conmgr")));
        // The zip bookkeeping entry is not copied into the project.
        Assert.False(File.Exists(Path.Combine(target, "[Content_Types].xml")));
        var project = new DtprojParser().ParseFile(result.ProjectPath).Project;
        Assert.Equal("Sales", project.Name);
        Assert.Equal(["Load Sales.dtsx"], project.Packages.Select(package => package.EntryPath));
        // The manifest names no target version, yet the written project reads back as
        // SQLServer2022.
        Assert.Equal("SQLServer2022", project.TargetServerVersion);
        // Now that Sales is taken, the next free name gets the suffix " 2".
        Assert.Equal(Path.Combine(directory, "Sales 2"), DtsxConvertService.GetAvailableDirectory(Path.Combine(directory, "Sales")));
    }

    [Fact]
    public async Task AStandalonePackageBecomesAProjectFolderBesideIt()
    {
        var directory = TestData.CreateTempDirectory();
        var package = CopySample(directory);
        // Creating Sample Project first forces the converter to use Sample Project 2 beside the
        // package.
        Directory.CreateDirectory(Path.Combine(directory, "Sample Project"));

        var result = await DtsxConvertService.ConvertToProjectAsync(package, null);

        Assert.Equal(Path.Combine(directory, "Sample Project 2", "Sample.dtproj"), result!.Value.ProjectPath);
        Assert.True(File.Exists(Path.Combine(directory, "Sample Project 2", "Sample.dtsx")));
        var project = new DtprojParser().ParseFile(result.Value.ProjectPath).Project;
        // The project name comes from the package file name, and the project is written with
        // SQLServer2022 and DontSaveSensitive.
        Assert.Equal(("Sample", "SQLServer2022", "DontSaveSensitive"), (project.Name, project.TargetServerVersion, project.ProtectionLevel));
        Assert.Equal(["Sample.dtsx"], project.Packages.Select(item => item.EntryPath));
    }

    [Fact]
    public void AProjectIsCreatedForAStandalonePackageAndFoundAgain()
    {
        var directory = TestData.CreateTempDirectory();
        var package = CopySample(directory);
        // The package is rewritten with protection level 2, and the project created below then
        // accepts only the password pw.
        File.WriteAllText(package, File.ReadAllText(package).Replace("DTS:ProtectionLevel=\"0\"", "DTS:ProtectionLevel=\"2\""));
        var service = new VisualStudioSsisIntegrationService();
        Assert.Null(service.FindProjectForPackage(package));
        // An unrelated Orders.dtproj already holds the requested name, so creation writes Orders
        // 2.dtproj, and the finder later returns that new file rather than this one.
        File.WriteAllText(Path.Combine(directory, "Orders.dtproj"), "<Project />");

        var created = service.CreateProjectForStandalonePackage(package, VisualStudio2022, new SsisProjectCreationOptions("Orders", "SQLServer2019", "pw"));

        // The boolean is true in the reference returned by creation and false in the reference the
        // finder returns later.
        Assert.Equal(new SsisProjectReference(Path.Combine(directory, "Orders 2.dtproj"), "SQLServer2019", true), created);
        Assert.Equal("SQLServer2019", service.GetProjectTargetServerVersion(created.LaunchPath));
        Assert.Equal(new SsisProjectReference(created.LaunchPath, "SQLServer2019", false), service.FindProjectForPackage(package));
        Assert.Equal(PackagePasswordValidationResult.Valid, SsisPackagePasswordValidator.Validate(created.LaunchPath, "pw"));
        Assert.Equal(PackagePasswordValidationResult.Invalid, SsisPackagePasswordValidator.Validate(created.LaunchPath, "wrong"));
        // A second creation for the same package, with different options, throws
        // InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() =>
            service.CreateProjectForStandalonePackage(package, VisualStudio2022, new SsisProjectCreationOptions("Old", "SQLServer2012", null)));
    }

    [Fact]
    public void ProjectsInTheParentFolderCountOnlyWhenTheyListThePackage()
    {
        var directory = TestData.CreateTempDirectory();
        Directory.CreateDirectory(Path.Combine(directory, "Sub"));
        var package = CopySample(Path.Combine(directory, "Sub"), "Child.dtsx");
        var other = CopySample(directory, "Other.dtsx");
        // The data project in the parent folder lists Sub/Child.dtsx but not Other.dtsx, so only
        // the child package is matched, even though Other.dtsx sits beside the project file.
        File.Copy(TestData.PathOf("Sample.dtproj"), Path.Combine(directory, "Sales.dtproj"));
        var service = new VisualStudioSsisIntegrationService();

        Assert.Equal(new SsisProjectReference(Path.Combine(directory, "Sales.dtproj"), "SQLServer2019", false), service.FindProjectForPackage(package));
        Assert.Null(service.FindProjectForPackage(other));
    }

    [Fact]
    public void VisualStudioDiscoveryAndTargetsFollowTheInstall()
    {
        // The test expects no installs to be found on the machine running it.
        Assert.Empty(new VisualStudioSsisIntegrationService().GetInstalledVisualStudios());
        // A 17.x install offers SQLServer2017 through SQLServer2025, while a 16.x install still
        // accepts SQLServer2012.
        Assert.Equal(["SQLServer2017", "SQLServer2019", "SQLServer2022", "SQLServer2025"],
            VisualStudioSsisIntegrationService.GetCompatibleTargetServerVersions(VisualStudio2022).Select(option => option.Value));
        Assert.True(new VisualStudioInstance("x", "VS 2019", "/", "16.11").IsCompatibleWith("SQLServer2012"));
        Assert.False(VisualStudio2022.IsCompatibleWith("SQLServer2014"));
        // The defaults for the sample package are its file name, SQLServer2022 and false.
        Assert.Equal(new SsisStandaloneProjectDefaults("Sample", "SQLServer2022", false),
            new VisualStudioSsisIntegrationService().GetStandaloneProjectDefaults(TestData.PathOf("Sample.dtsx"), null));
    }

    [Fact]
    public async Task TheDebugEngineStagesThePackageWithTheInstallsRuntime()
    {
        // The debug host path depends on the install and the target version. An empty file is
        // created there for SQLServer2022 only, while the SQLServer2019 request below has no such
        // file.
        var install = TestData.CreateTempDirectory();
        var visualStudio = new VisualStudioInstance("vs", "VS", install, "17.12");
        var host = VisualStudioDebugService.GetDebugHostPath(visualStudio, "SQLServer2022");
        Directory.CreateDirectory(Path.GetDirectoryName(host)!);
        File.WriteAllText(host, "");
        // The password and the parameter override must both reach the staged run.
        var request = new DtexecExecutionRequest
        {
            Target = new DtexecExecutionTarget(DtexecExecutionTargetKind.File, TestData.PathOf("Sample.dtsx"), "", "Sample"),
            DtexecPath = "",
            Engine = PackageExecutionEngine.VisualStudioDebug,
            VisualStudio = visualStudio,
            Password = "secret",
            ParameterOverrides = [new ExecutionParameterOverride { Name = "Region", Value = "South" }]
        };

        Assert.Equal(["SQLServer2022"], VisualStudioDebugService.GetAvailableTargets(visualStudio).Select(option => option.Value));
        Assert.Equal("SQLServer2022", VisualStudioDebugService.ResolvePackageTarget(request.Target, null));
        string runDirectory;
        // Disposing the prepared run deletes its staging folder, while CleanupStaleExecutions
        // called inside the block leaves the live folder in place.
        using (var prepared = await VisualStudioDebugService.PrepareAsync(request, CancellationToken.None))
        {
            runDirectory = prepared.RunDirectory;
            Assert.True(File.Exists(Path.Combine(runDirectory, "Sample.dtsx")));
            // The override is written with its Package scope prefix.
            Assert.Contains("Package::Region", File.ReadAllText(Path.Combine(runDirectory, "overrides.json")));
            Assert.Equal(PackageExecutionEngine.VisualStudioDebug, prepared.Command.Engine);
            // The value that follows -RuntimeDirectory is the folder holding the debug host.
            Assert.Equal(Path.GetDirectoryName(host), prepared.Command.Arguments[prepared.Command.Arguments.ToList().IndexOf("-RuntimeDirectory") + 1]);
            // The password is the only value marked sensitive in the command.
            Assert.Equal(["secret"], prepared.Command.SensitiveValues);
            VisualStudioDebugService.CleanupStaleExecutions();
            Assert.True(Directory.Exists(runDirectory));
        }

        Assert.False(Directory.Exists(runDirectory));
        // Asking for SQLServer2019, whose host file was never created, throws
        // FileNotFoundException.
        await Assert.ThrowsAsync<FileNotFoundException>(() => VisualStudioDebugService.PrepareAsync(
            new DtexecExecutionRequest { Target = request.Target, DtexecPath = "", VisualStudio = visualStudio, TargetServerVersion = "SQLServer2019" },
            CancellationToken.None));
    }
}
