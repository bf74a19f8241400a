namespace jalnenex.workingdb;

using SytaRa;
using Microsoft.EntityFrameworkCore;
using System.Data;
using System.Data.Common;

public partial class WorkingDbModel : DbContext {

	// Runs any custom select sql query and returns a datatable containing the fields and data of the query
	public DataTable DataTable(string sqlQuery, params DbParameter[] parameters)
	{
		// Create a new DataTable to hold the results
		var toReturn = new DataTable();

		// The DbConnection is just a base class. Change it according to the database type you're going to be using.
		var connection = Database.GetDbConnection();

		// Create a new database command to execute with
		using var command = DbProviderFactories.GetFactory(connection)?.CreateCommand();

		// When the provider factory cannot create a command, the method returns an empty table
		// instead of throwing.
		if (command != null) {
			// Assign the connection, command type, and the expected SQL query expression
			command.Connection = connection;
			command.CommandType = CommandType.Text;
			command.CommandText = sqlQuery;
			// 2400 seconds is 40 minutes, so long reports are not cut off by the provider's
			// default timeout.
			command.CommandTimeout = 2400; // 40 Minute

			// If there are any sql parameters set, add them to the DbCommand
			if (parameters != null)
			foreach (var parameter in parameters) {
				// Parameters are attached to this command, so the same DbParameter instances
				// should not be reused in another command at the same time.
				command.Parameters.Add(parameter);
			}

			// Define a data adapter and fill the table with the results
			using var dataAdapter = DbProviderFactories.GetFactory(connection)?.CreateDataAdapter();
			dataAdapter.SelectCommand = command;
			// Fill opens the connection if it is closed and restores that state afterwards, so the
			// context keeps control of the connection.
			dataAdapter.Fill(toReturn);
		}

		// return the formed DataTable
		return toReturn;
	}

	/// <summary>
	/// Runs synchronously on the calling thread; the returned task is already completed when the
	/// method returns.
	/// </summary>
	public Task<DataTable> DataTableAsync(string sqlQuery, params DbParameter[] parameters) {
		// Mirrors the synchronous version and returns its result as a completed task.
		var toReturn = new DataTable();
		var connection = Database.GetDbConnection();
		using var command = DbProviderFactories.GetFactory(connection)?.CreateCommand();
		if (command != null) {
			command.Connection = connection;
			command.CommandType = CommandType.Text;
			command.CommandText = sqlQuery;
			command.CommandTimeout = 2400; // 40 Minute

			if (parameters != null)
				foreach (var parameter in parameters) {
					command.Parameters.Add(parameter);
				}

			using var dataAdapter = DbProviderFactories.GetFactory(connection)?.CreateDataAdapter();
			dataAdapter.SelectCommand = command;
			dataAdapter.Fill(toReturn);
		}

		return Task.FromResult(toReturn);
	}

}
