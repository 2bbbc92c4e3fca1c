namespace Pygmy.Win;

/// <summary>In the order of the authentication combo boxes.</summary>
internal enum SsisCatalogAuthentication
{
    Windows,
    SqlServer,
    EntraMfa,
    Integrated
}

/// <summary>Where to reach an SSIS catalog; never holds a password.</summary>
internal sealed record SsisCatalogConnectionOptions(
    string Server,
    SsisCatalogAuthentication Authentication,
    string? UserName,
    bool Encrypt,
    bool TrustServerCertificate);

internal sealed record SsisCatalogProject(
    string FolderName,
    string ProjectName,
    string? Description,
    DateTimeOffset? LastDeployedTime);

internal sealed record SsisCatalogRecentProject(
    SsisCatalogConnectionOptions Connection,
    string FolderName,
    string ProjectName);
