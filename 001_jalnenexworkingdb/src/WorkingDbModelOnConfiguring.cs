/*
 * Chooses the database and attaches interceptors whenever the options are built. SQL Server with
 * the "Working" connection string from an optional appsettings.json is used only when no
 * connection or provider was supplied. A performance interceptor and every interceptor from
 * DbContextInterceptorRegistry are then added before the base call.
 */
namespace jalnenex.workingdb;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.Configuration;

public partial class WorkingDbModel : DbContext
{
	protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
	{
		// Because && binds before ||, an unconfigured builder always gets SQL Server. A configured
		// builder gets it only when it has neither a connection or connection string nor a
		// database provider.
		if (!optionsBuilder.IsConfigured || !optionsBuilder.Options.Extensions.OfType<RelationalOptionsExtension>().Any(c => c.ConnectionString != null || c.Connection != null) && !optionsBuilder.Options.Extensions.Any(c => c.Info.IsDatabaseProvider))
		{
			optionsBuilder.UseSqlServer(ReadConnectionString("Working"));
		}
		ConfigureInterceptors(ref optionsBuilder);

		base.OnConfiguring(optionsBuilder);
	}

	private static string ReadConnectionString(string connectionStringName) {
		IConfigurationRoot config = new ConfigurationBuilder()
		.AddJsonFile("appsettings.json", true, false)
		.Build();
		return config.GetConnectionString(connectionStringName);
	}

	private void ConfigureInterceptors(ref DbContextOptionsBuilder optionsBuilder) {
		optionsBuilder.AddInterceptors(new IInterceptor[] { new DatabasePerformanceInterceptor(), });

		foreach (IInterceptor? interceptor in DbContextInterceptorRegistry.CreateInterceptors()) {
			optionsBuilder.AddInterceptors(interceptor);
		}
	}
}
