namespace Pygmy.Win;

/// <summary>A Visual Studio install with the SSIS projects extension, as vswhere reports it.</summary>
internal sealed record VisualStudioInstance(
    string InstanceId,
    string DisplayName,
    string InstallationPath,
    string Version)
{
    public string Id => InstanceId;

    public int MajorVersion => int.TryParse(Version.Split('.')[0], out var major) ? major : 0;

    public bool IsCompatibleWith(string? targetServerVersion) =>
        VisualStudioSsisIntegrationService.SupportsTargetServerVersion(this, targetServerVersion);

    public override string ToString() => DisplayName;
}

/// <summary>A TargetServerVersion value of an SSIS project, such as "SQLServer2019".</summary>
internal sealed record TargetSqlServerVersionOption(string Value, string DisplayName)
{
    public static IReadOnlyList<TargetSqlServerVersionOption> All { get; } =
    [
        new("SQLServer2012", "SQL Server 2012"),
        new("SQLServer2014", "SQL Server 2014"),
        new("SQLServer2016", "SQL Server 2016"),
        new("SQLServer2017", "SQL Server 2017"),
        new("SQLServer2019", "SQL Server 2019"),
        new("SQLServer2022", "SQL Server 2022"),
        new("SQLServer2025", "SQL Server 2025")
    ];

    /// <summary>The option's place in All, oldest first; -1 for a value that is none of them.</summary>
    public static int IndexOf(string? value)
    {
        for (var index = 0; index < All.Count; index++)
        {
            if (string.Equals(All[index].Value, value, StringComparison.OrdinalIgnoreCase))
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>The target version of what the SSIS product version saved: 11.x is SQL Server 2012 ... 17.x SQL Server 2025.</summary>
    public static string? FromProductVersion(string? productVersion)
    {
        return int.TryParse(productVersion?.Split('.')[0], out var major) && major is >= 11 and <= 17
            ? All[major - 11].Value
            : null;
    }

    public override string ToString() => DisplayName;
}
