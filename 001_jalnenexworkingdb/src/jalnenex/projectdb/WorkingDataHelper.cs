/*
 * Builds Entity Framework Core options for the working database model against SQL Server with
 * Windows authentication. It can either attach a database file or name an existing catalog on a
 * server. The three public option factories each pass their settings to one private
 * connection-string builder and wrap the result with UseSqlServer. A separate query reads circuit
 * default layers for one drawing from an open context.
 */
using System.IO;
using jalnenex.workingdb;
using AlriMex.Infrastructure.Database;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;

namespace jalnenex.projectdb
{
    public static class WorkingDataHelper
    {
        /// <summary>
        /// The encrypt argument is what selects the attach branch in CreateConnectionString. With
        /// dataSource "D:\work\Sample.mdf", the file is attached and the catalog becomes
        /// "Sample.mdf"; the Initiatecatalog value given here works out to the same name.
        /// </summary>
        public static DbContextOptions<WorkingDbModel> CreateWorkingConnectionOptionsForAttach(string dataSource)
        {
            string connectionString = CreateConnectionString(
                WindowsAuth: true,
                dataSource: PathHelper.LocalServerName,
                Initiatecatalog: Path.GetFileName(dataSource),
                attachFilePath: dataSource,
                encrypt: true
            );

            // Only options are returned here, and the caller constructs the WorkingDbModel from
            // them.
            var optionBuilder = new DbContextOptionsBuilder<WorkingDbModel>();
            optionBuilder.UseSqlServer(connectionString);
            return optionBuilder.Options;
        }

        /// <summary>
        /// Targets the server named by PathHelper.LocalServerName, while the overload below takes
        /// the server name from the caller instead.
        /// </summary>
        public static DbContextOptions<WorkingDbModel> CreateWorkingConnectionOptions(string dbName)
        {
            string connectionString = CreateConnectionString(
                WindowsAuth: true,
                dataSource: PathHelper.LocalServerName,
                Initiatecatalog: dbName);
            var optionBuilder = new DbContextOptionsBuilder<WorkingDbModel>();
            optionBuilder.UseSqlServer(connectionString);
            return optionBuilder.Options;
        }

        public static DbContextOptions<WorkingDbModel> CreateWorkingConnectionOptions(string dbName, string localServerName)
        {
            string connectionString = CreateConnectionString(
                WindowsAuth: true,
                dataSource: localServerName, // use the passed-in local server name
                Initiatecatalog: dbName
            );

            var optionBuilder = new DbContextOptionsBuilder<WorkingDbModel>();
            optionBuilder.UseSqlServer(connectionString);
            return optionBuilder.Options;
        }

        /// <summary>
        /// Every argument is optional, so each caller names only what it changes. User and password
        /// become empty strings when null, and with WindowsAuth true the login comes from the
        /// Windows identity.
        /// </summary>
        private static string CreateConnectionString(
            bool multipleActiveResultSets = true,
            bool WindowsAuth = false,
            string? user = null,
            string? password = null,
            string? dataSource = null,
            string? Initiatecatalog = null,
            string? attachFilePath = null,
            bool encrypt = false)
        {
            var builder = new SqlConnectionStringBuilder
            {
                UserID = user ?? string.Empty,
                Password = password ?? string.Empty,
                IntegratedSecurity = WindowsAuth,
            };

            // When attaching, the file path is attached and its file name is used as the catalog.
            if (encrypt == true)
            {
                builder.AttachDBFilename = attachFilePath;
                builder.InitialCatalog = Path.GetFileName(attachFilePath);
            }
            else
            {
                // If you want a normal catalog connection instead
                builder.InitialCatalog = Initiatecatalog;
            }

            // A null dataSource becomes an empty string, which leaves the server unnamed in the
            // connection string.
            builder.DataSource = dataSource ?? string.Empty;
            builder.MultipleActiveResultSets = multipleActiveResultSets;
            // Pooling stays on and the connect timeout is 30 seconds for every connection string
            // built here.
            builder.Pooling = true;
            builder.ConnectTimeout = 30;

            return builder.ConnectionString;
        }

        /// <summary>
        /// The circuit layers of one drawing: each circuit with a device on the drawing, by its id
        /// as text, to the circuit's default layer (circuits without one are left out).
        /// </summary>
        public static Dictionary<string, string> RetrieveTemplateExtra(WorkingDbModel workingDb, Guid drawingId) =>
            workingDb.CircuitDevices
                .Where(cd => cd.DrawingId == drawingId && cd.Circuit.DefaultLayer != null && cd.Circuit.DefaultLayer != "")
                .Select(cd => new { cd.CircuitId, cd.Circuit.DefaultLayer })
                .Distinct()
                .AsEnumerable()
                .GroupBy(c => Convert.ToString(c.CircuitId))
                .ToDictionary(g => g.Key, g => g.First().DefaultLayer);
    }
}
