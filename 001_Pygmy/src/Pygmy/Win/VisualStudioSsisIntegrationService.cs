namespace Pygmy.Win;

/// <summary>Finds Visual Studio installs with the SSIS projects extension and works with SSIS projects for them.</summary>
internal sealed class VisualStudioSsisIntegrationService
{
    /// <summary>
    /// The target server versions an install's SSIS extension offers: Visual Studio 2022 and later
    /// from SQL Server 2017 on, older ones up to SQL Server 2022. Never empty.
    /// </summary>
    public static IReadOnlyList<TargetSqlServerVersionOption> GetCompatibleTargetServerVersions(VisualStudioInstance visualStudio)
    {
        return TargetSqlServerVersionOption.All.Where(option => SupportsTargetServerVersion(visualStudio, option.Value)).ToList();
    }

    public static bool SupportsTargetServerVersion(VisualStudioInstance visualStudio, string? targetServerVersion)
    {
        int index = TargetSqlServerVersionOption.All.ToList().FindIndex(option =>
            string.Equals(option.Value, targetServerVersion, StringComparison.OrdinalIgnoreCase));
        if (index < 0)
        {
            return false;
        }

        return visualStudio.MajorVersion >= 17
            ? index >= 3
            : index <= 5;
    }
}
