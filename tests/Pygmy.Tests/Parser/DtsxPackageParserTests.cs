/*
 * Checks DtsxPackageParser on the sample package and on small inline documents. These cover format
 * families, compatibility versions and the older layout in which values sit in property elements.
 * It also checks inputs the parser must reject. Each parse result carries the package model
 * together with a detected format family and compatibility version.
 */
using DtsxParser;
using DtsxParser.Models;

namespace Pygmy.Tests.Parser;

public class DtsxPackageParserTests
{
    [Fact]
    public void ParseFile_ReadsPackageExecutablesConnectionsVariablesAndParameters()
    {
        var document = new DtsxPackageParser().ParseFile(TestData.PathOf("Sample.dtsx"));
        var package = document.Package;

        Assert.Equal("Sample", package.ObjectName);
        Assert.Equal("{11111111-1111-1111-1111-111111111111}", package.DtsId);
        Assert.Equal(8, package.PackageFormatVersion);
        Assert.Equal(3, package.VersionBuild);
        Assert.Equal(SsisCompatibilityVersion.SqlServer2022, document.CompatibilityVersion);
        Assert.Equal(DtsxFormatFamily.Unknown, document.FormatFamily);

        // The sample holds one sequence container, which contains Prepare and a disabled Copy.
        var sequence = Assert.Single(package.Executables);
        Assert.Equal("STOCK:SEQUENCE", sequence.ExecutableType);
        Assert.Equal(["Prepare", "Copy"], sequence.Executables.Select(executable => executable.ObjectName));
        Assert.True(sequence.Executables[1].Disabled);

        var connection = Assert.Single(package.ConnectionManagers);
        Assert.Equal("Source", connection.ObjectName);
        Assert.StartsWith("Data Source=localhost;", connection.ConnectionString);

        var variable = Assert.Single(package.Variables);
        // Variable fields are compared as the strings stored in the file.
        Assert.Equal(("User", "RowLimit", "3", "100"), (variable.Namespace, variable.ObjectName, variable.DataType, variable.Value));

        var parameter = Assert.Single(package.Parameters);
        Assert.Equal(("Region", "North"), (parameter.ObjectName, parameter.Value));
    }

    /// <summary>
    /// Only the SSIS.Package.2 type sets the Package2 family. Compatibility follows
    /// LastModifiedProductVersion: 11.x and 17.x map to versions, while 10.50 and 14.x stay
    /// Unknown.
    /// </summary>
    [Theory]
    [InlineData("SSIS.Package.2", "10.50.1600.1", DtsxFormatFamily.Package2, SsisCompatibilityVersion.Unknown)]
    [InlineData("Microsoft.Package", "11.0.2100.60", DtsxFormatFamily.Unknown, SsisCompatibilityVersion.SqlServer2012)]
    [InlineData("Microsoft.Package", "14.0.600.250", DtsxFormatFamily.Unknown, SsisCompatibilityVersion.Unknown)]
    [InlineData("Microsoft.Package", "17.0.100.1", DtsxFormatFamily.Unknown, SsisCompatibilityVersion.SqlServer2025)]
    public void Parse_DetectsFormatFamilyAndCompatibilityVersion(
        string executableType,
        string productVersion,
        DtsxFormatFamily family,
        SsisCompatibilityVersion version)
    {
        var xml = $"""
            <DTS:Executable xmlns:DTS="www.microsoft.com/SqlServer/Dts" DTS:ExecutableType="{executableType}">
              <DTS:Property DTS:Name="LastModifiedProductVersion">{productVersion}</DTS:Property>
            </DTS:Executable>
            """;

        var document = new DtsxPackageParser().Parse(xml);

        Assert.Equal(family, document.FormatFamily);
        Assert.Equal(version, document.CompatibilityVersion);
    }

    [Fact]
    public void Parse_LegacyFormat3_ReadsDirectItemsAndPropertyValues()
    {
        // In this layout, names and namespaces are child Property elements rather than DTS
        // attributes. Variables and executables sit directly under the package, with no wrapper
        // elements.
        const string xml = """
            <DTS:Executable xmlns:DTS="www.microsoft.com/SqlServer/Dts" DTS:ExecutableType="MSDTS.Package.1">
              <DTS:Property DTS:Name="PackageFormatVersion">3</DTS:Property>
              <DTS:Property DTS:Name="ObjectName">Old</DTS:Property>
              <DTS:Variable>
                <DTS:Property DTS:Name="ObjectName">Counter</DTS:Property>
                <DTS:Property DTS:Name="Namespace">User</DTS:Property>
              </DTS:Variable>
              <DTS:Executable DTS:ExecutableType="STOCK:FORLOOP">
                <DTS:Property DTS:Name="ObjectName">Loop</DTS:Property>
              </DTS:Executable>
            </DTS:Executable>
            """;

        var package = new DtsxPackageParser().Parse(xml).Package;

        Assert.Equal("Old", package.ObjectName);
        Assert.Equal(("User", "Counter"), (package.Variables.Single().Namespace, package.Variables.Single().ObjectName));
        Assert.Equal("Loop", Assert.Single(package.Executables).ObjectName);
    }

    [Fact]
    public void Parse_RejectsDocumentsThatAreNotPackages()
    {
        var parser = new DtsxPackageParser();

        // A root other than Executable and an empty document give FormatException, and blank text
        // gives ArgumentException. Malformed XML read from a stream gives an XmlException or a
        // subclass of it.
        Assert.Throws<FormatException>(() => parser.Parse("<Project />"));
        Assert.Throws<FormatException>(() => parser.Parse(new System.Xml.Linq.XDocument()));
        Assert.Throws<ArgumentException>(() => parser.Parse("  "));
        Assert.ThrowsAny<System.Xml.XmlException>(() => parser.Parse(new MemoryStream("<Executable>"u8.ToArray())));
    }
}
