/*
 * Checks DtprojParser on the sample project file, on a project without an SSIS section, and on
 * inputs that it must reject.
 */
using DtsxParser;

namespace Pygmy.Tests.Parser;

public class DtprojParserTests
{
    [Fact]
    public void ParseFile_ReadsPackagesPropertiesConnectionManagersAndTargetServerVersion()
    {
        var project = new DtprojParser().ParseFile(TestData.PathOf("Sample.dtproj")).Project;

        Assert.Equal("Sales Load", project.Name);
        Assert.Equal("DontSaveSensitive", project.ProtectionLevel);
        Assert.Equal("SQLServer2019", project.TargetServerVersion);
        Assert.Contains(project.Properties, property => property is { Name: "VersionMajor", Value: "1" });
        // Packages keep the order of the project file. DisplayName is the last path segment, and
        // only the first package carries metadata.
        Assert.Equal(["Sample.dtsx", "Sub/Child.dtsx"], project.Packages.Select(package => package.EntryPath));
        Assert.Equal([true, false], project.Packages.Select(package => package.IsEntryPoint));
        Assert.Equal("Child.dtsx", project.Packages[1].DisplayName);
        Assert.Equal("builder", project.Packages[0].Metadata?.CreatorName);
        Assert.Null(project.Packages[1].Metadata);
        Assert.Equal(["Warehouse.conmgr"], project.ConnectionManagerPaths);
    }

    [Fact]
    public void Parse_WithoutSsisSection_NamesTheProjectAfterItsFile()
    {
        // Without an SSIS section, the name is the file name without .dtproj, and no packages are
        // listed.
        var project = new DtprojParser().Parse("<Project><ProductVersion>15.0</ProductVersion></Project>", Path.Combine("work", "Orders.dtproj")).Project;

        Assert.Equal("Orders", project.Name);
        Assert.Equal("15.0", project.ProductVersion);
        Assert.Empty(project.Packages);
    }

    [Fact]
    public void Parse_RejectsDocumentsThatAreNotProjects()
    {
        var parser = new DtprojParser();

        // Root matching is case-sensitive, so a lowercase project root gives FormatException, as
        // does an empty document; an empty string gives ArgumentException.
        Assert.Throws<FormatException>(() => parser.Parse("<project />"));
        Assert.Throws<FormatException>(() => parser.Parse(new System.Xml.Linq.XDocument()));
        Assert.Throws<ArgumentException>(() => parser.Parse(""));
    }
}
