/*
 * Builds SQL Server connection strings and EF Core options for ServerDataMdfContext, either naming
 * a database on a server or attaching a database file. Both options methods pass their inputs to
 * CreateSqlClientConnectionString with MARS on, then enable SQL Server and lazy-loading proxies.
 */
using System.IO;
using Microsoft.EntityFrameworkCore;

namespace jalnenex.serverdb;

public static class ServerConnectionHelper
{
    public static Microsoft.EntityFrameworkCore.DbContextOptions<jalnenex.serverdb.Data.ServerDataMdfContext> CreateServerConnectionOptionsForAttach(string serverName, string dataSource, bool windowsAuthentication, string userName, string password)
    {
        // The initialCatalog argument is ignored on the attach path, because the builder sets the
        // catalog from dbFileName's file name instead.
        var connectionString = CreateSqlClientConnectionString
            (marsActive: true,
            integratedSecurity: windowsAuthentication,
            userId: userName,
            password: password,
            dataSource: serverName,
            initialCatalog: Path.GetFileName(dataSource),
            dbFileName: dataSource,
            attachDbFile: true);

        var optionsBuilder = new Microsoft.EntityFrameworkCore.DbContextOptionsBuilder<jalnenex.serverdb.Data.ServerDataMdfContext>();

        optionsBuilder.UseSqlServer(connectionString);

        // With proxies on, the virtual navigation properties on the models load from the database
        // when first read.
        optionsBuilder.UseLazyLoadingProxies();

        return optionsBuilder.Options;
    }

    public static Microsoft.EntityFrameworkCore.DbContextOptions<jalnenex.serverdb.Data.ServerDataMdfContext> CreateServerConnectionOptions(string serverName, string dbName, bool windowsAuthentication, string userName, string password)
    {
        var connectionString = CreateSqlClientConnectionString
            (marsActive: true,
            integratedSecurity: windowsAuthentication,
            userId: userName,
            password: password,
            dataSource: serverName,
            initialCatalog: dbName,
            dbFileName: null,
            attachDbFile: false);

        var optionsBuilder = new Microsoft.EntityFrameworkCore.DbContextOptionsBuilder<jalnenex.serverdb.Data.ServerDataMdfContext>();
        optionsBuilder.UseSqlServer(connectionString);
        optionsBuilder.UseLazyLoadingProxies();
        return optionsBuilder.Options;
    }

    public static string CreateSqlClientConnectionString(bool marsActive, bool integratedSecurity, string userId, string password, string dataSource, string initialCatalog, string dbFileName, bool attachDbFile)
    {
        var sqlClientConnectionString = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder();
        // Under Windows authentication the user name and password are cleared even if supplied;
        // otherwise a null value becomes an empty string.
        sqlClientConnectionString.UserID = (!integratedSecurity) ? userId ?? string.Empty : string.Empty;
        sqlClientConnectionString.Password = (!integratedSecurity) ? password ?? string.Empty : string.Empty;
        sqlClientConnectionString.IntegratedSecurity = integratedSecurity;
        sqlClientConnectionString.MultipleActiveResultSets = marsActive;
        if (attachDbFile)
        {
            //Database already exists. Just attach.
            sqlClientConnectionString.AttachDBFilename = dbFileName;
            // The catalog takes the file name of the attached file, so "data\proj.mdf" gives the
            // catalog name "proj.mdf".
            sqlClientConnectionString.InitialCatalog = Path.GetFileName(dbFileName);
        }
        else
        {
            sqlClientConnectionString.InitialCatalog = initialCatalog;
        }
        // A null server name becomes an empty string.
        sqlClientConnectionString.DataSource = dataSource ?? string.Empty;
        sqlClientConnectionString.Pooling = true;
        // A connection attempt gives up after 30 seconds.
        sqlClientConnectionString.ConnectTimeout = 30;
        return sqlClientConnectionString.ConnectionString;
    }
}
