/*
 * Tests how the SSIS catalog client builds connections and describes errors, without a live
 * server. Each authentication kind is turned into a SqlConnection, and the test inspects its
 * connection string or SqlCredential. Failures are passed to DescribeError to check the text the
 * user would see for them.
 */
using System.Net;
using System.Net.Sockets;
using System.Security;
using Microsoft.Data.SqlClient;
using Pygmy.Win;

namespace Pygmy.Tests.Catalog;

public class SsisCatalogClientTests
{
    /// <summary>
    /// Uses server db01 with the two trailing flags set to true, false; the Windows case shows that
    /// these give Encrypt Mandatory and TrustServerCertificate off.
    /// </summary>
    private static SsisCatalogConnectionOptions Options(SsisCatalogAuthentication authentication, string? user = null) =>
        new("db01", authentication, user, true, false);

    [Fact]
    public void EachAuthenticationGivesItsConnectionSettings()
    {
        using var windows = new SsisCatalogClient(Options(SsisCatalogAuthentication.Windows)).CreateConnection();
        var builder = new SqlConnectionStringBuilder(windows.ConnectionString);
        Assert.Equal(("db01", "SSISDB", true, false), (builder.DataSource, builder.InitialCatalog, builder.IntegratedSecurity, builder.TrustServerCertificate));
        Assert.Equal(SqlConnectionEncryptOption.Mandatory, builder.Encrypt);

        using var password = new SecureString();
        foreach (var character in "s3cret") password.AppendChar(character);
        // A SQL Server login takes its password as a SecureString; the test expects it in
        // SqlCredential (six characters for s3cret) and never in the connection string text.
        using var client = new SsisCatalogClient(Options(SsisCatalogAuthentication.SqlServer, "etl"), password);
        using var sql = client.CreateConnection();
        Assert.Equal("etl", sql.Credential.UserId);
        Assert.Equal(6, sql.Credential.Password.Length);
        Assert.DoesNotContain("s3cret", sql.ConnectionString);
        Assert.False(new SqlConnectionStringBuilder(sql.ConnectionString).IntegratedSecurity);

        using var mfa = new SsisCatalogClient(Options(SsisCatalogAuthentication.EntraMfa, "me@contoso.com")).CreateConnection();
        var mfaBuilder = new SqlConnectionStringBuilder(mfa.ConnectionString);
        Assert.Equal((SqlAuthenticationMethod.ActiveDirectoryInteractive, "me@contoso.com"), (mfaBuilder.Authentication, mfaBuilder.UserID));

        // A SQL Server login with no user name fails inside CreateConnection, and DescribeError
        // passes that message through unchanged.
        var noLogin = Assert.Throws<ArgumentException>(() => new SsisCatalogClient(Options(SsisCatalogAuthentication.SqlServer)).CreateConnection());
        Assert.Equal(noLogin.Message, SsisCatalogClient.DescribeError(noLogin));
        // AuthenticationTypes must hold one entry for each enum value.
        Assert.Equal(Enum.GetValues<SsisCatalogAuthentication>().Length, SsisCatalogClient.AuthenticationTypes.Count);
    }

    [Fact]
    public async Task ErrorsWithoutAServerAreDescribed()
    {
        // Integrated authentication fails before any server is contacted, and its message is shown
        // unchanged.
        var integrated = await Assert.ThrowsAsync<IntegratedAuthenticationUnavailableException>(() =>
            new SsisCatalogClient(Options(SsisCatalogAuthentication.Integrated)).GetProjectsAsync(CancellationToken.None));
        Assert.Equal(integrated.Message, SsisCatalogClient.DescribeError(integrated));

        // Binding to port 0 and stopping at once gives a loopback port with no listener, so the
        // connection attempt fails fast with a SqlException.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var unreachable = new SsisCatalogClient(new SsisCatalogConnectionOptions($"tcp:localhost,{port}", SsisCatalogAuthentication.SqlServer, "etl", false, true));

        var error = await Assert.ThrowsAsync<SqlException>(() => unreachable.InspectCatalogAsync(CancellationToken.None));

        Assert.StartsWith("The server could not be reached", SsisCatalogClient.DescribeError(error));
        // A failed inspection leaves Projects empty.
        Assert.Empty(unreachable.Projects);
        Assert.Equal("The connection was cancelled.", SsisCatalogClient.DescribeError(new OperationCanceledException()));
    }
}
