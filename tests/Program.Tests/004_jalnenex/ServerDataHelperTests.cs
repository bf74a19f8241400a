/*
 * Checks the connection strings that ServerDataHelper builds by parsing each one back through
 * SqlConnectionStringBuilder and reading its named keywords. For a remote server, Windows sign-in
 * must drop the saved user name and password, and SQL Server sign-in must carry them. The local
 * database must point at the local instance, with the settings file as its catalog. That last case
 * reads the static ConnectionWindowSettingsInstance, so the settings have to be assigned before
 * the string is built.
 */
using jalnenex.master;
using jalnenex.master.Enums;
using Microsoft.Data.SqlClient;
using Xunit;

namespace Program.Tests.Master;

public class ServerDataHelperTests
{
    /// <summary>
    /// Both the user name and the password are always filled here, so the Windows case proves that
    /// the builder drops them itself.
    /// </summary>
    private static SqlConnectionStringBuilder ForServer(ConnectionTypeEnum auth) =>
        new(ServerDataHelper.CreateServerDbSqlClientConnectionString(true, new PreviousServer
        {
            ServerName = "localhost",
            DatabaseName = "catalog",
            AuthConnectionType = auth,
            UserName = "user",
            Password = "secret",
        }));

    [Fact]
    public void WindowsSignInCarriesNoCredentials()
    {
        var builder = ForServer(ConnectionTypeEnum.WindowsAuth);

        Assert.True(builder.IntegratedSecurity);
        // SqlConnectionStringBuilder returns an empty string for a keyword that was never set, so
        // "" here means the key is absent from the string.
        Assert.Equal("", builder.UserID);
        Assert.Equal("", builder.Password);
        Assert.Equal("localhost", builder.DataSource);
        Assert.Equal("catalog", builder.InitialCatalog);
        Assert.Equal("", builder.AttachDBFilename);
    }

    [Fact]
    public void SqlServerSignInCarriesTheSavedCredentials()
    {
        var builder = ForServer(ConnectionTypeEnum.SqlServerAuth);

        Assert.False(builder.IntegratedSecurity);
        Assert.Equal("user", builder.UserID);
        Assert.Equal("secret", builder.Password);
    }

    [Fact]
    public void LocalDatabaseIsTheSettingsFileOnTheLocalInstance()
    {
        // The static settings instance is shared with anything else that reads it, and the local
        // builder reads it at call time.
        ServerDataHelper.ConnectionWindowSettingsInstance = new ConnectionWindowSettings
        {
            LocalDbFilePath = Path.Combine(Path.GetTempPath(), "MDF", "Local_Catalog.mdf"),
        };

        var builder = new SqlConnectionStringBuilder(ServerDataHelper.CreateLocalFirecadDbSqlClientConnectionString(true));

        Assert.Equal(ConnectionWindowSettings.LocalServerName, builder.DataSource);
        // Only the file name of LocalDbFilePath becomes the catalog, so the temp folder path is
        // not part of it.
        Assert.Equal("Local_Catalog.mdf", builder.InitialCatalog);
        Assert.True(builder.IntegratedSecurity);
        Assert.True(builder.MultipleActiveResultSets);
    }
}
