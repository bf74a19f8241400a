/*
 * Extends the EF Core context with DbSet properties for templates, voltage types, database views,
 * temporary tables and lookup tables, and adds a layer of database operations on top of them. Most
 * operations pass the context itself to a static helper class and hand the helper's
 * ValidationResult or ApplyResult straight back. Their Async variants run the same work through
 * Task.Run. Three operations skip the helpers and call stored procedures through raw ADO.NET on
 * the context's own connection, copying each result column into a result object by name. Those
 * calls open the connection only when it is closed and close it only if they opened it, so a
 * connection the caller already opened stays open. Because DbContext is not thread-safe, the
 * caller must not use this context while any Task.Run variant is still running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SytaRa;
using Microsoft.EntityFrameworkCore;

#nullable disable
namespace jalnenex.workingdb;

public partial class WorkingDbModel : DbContext
{
	/// <summary>
	/// Each set has a getter and a public setter over a backing field. EF Core assigns public
	/// settable DbSet properties when the context is constructed. Being virtual, the property can
	/// be overridden by a derived context or a test double.
	/// </summary>
	public virtual DbSet<TemplateFile> TemplateFiles
	{
		get
		{
			return templateFiles;
		}
		set
		{
			templateFiles = value;
		}
	}

	public virtual DbSet<Template> Templates
	{
		get
		{
			return templates;
		}
		set
		{
			templates = value;
		}
	}

	public virtual DbSet<VersionTable> VersionTables
	{
		get
		{
			return versionTables;
		}
		set
		{
			versionTables = value;
		}
	}

	public virtual DbSet<VoltageType> VoltageTypes
	{
		get
		{
			return voltageTypes;
		}
		set
		{
			voltageTypes = value;
		}
	}

	/// <summary>
	/// The Vw-prefixed sets, including the T2 to T5 variants, follow the same getter and setter
	/// pattern as the table sets. Each property name is its entity type name with an s appended.
	/// </summary>
	public virtual DbSet<VwCircuitData> VwCircuitDatas
	{
		get
		{
			return circuitDataViews;
		}
		set
		{
			circuitDataViews = value;
		}
	}

	public virtual DbSet<VwCircuitDeviceData> VwCircuitDeviceDatas
	{
		get
		{
			return circuitDeviceDataViews;
		}
		set
		{
			circuitDeviceDataViews = value;
		}
	}

	public virtual DbSet<VwCircuitDeviceDataT2> VwCircuitDeviceDataT2s
	{
		get
		{
			return circuitDeviceDataT2Views;
		}
		set
		{
			circuitDeviceDataT2Views = value;
		}
	}

	public virtual DbSet<VwCircuitDeviceDataT3> VwCircuitDeviceDataT3s
	{
		get
		{
			return circuitDeviceDataT3Views;
		}
		set
		{
			circuitDeviceDataT3Views = value;
		}
	}

	public virtual DbSet<VwCircuitDeviceDataT4> VwCircuitDeviceDataT4s
	{
		get
		{
			return circuitDeviceDataT4Views;
		}
		set
		{
			circuitDeviceDataT4Views = value;
		}
	}

	public virtual DbSet<VwCircuitDeviceDataT5> VwCircuitDeviceDataT5s
	{
		get
		{
			return circuitDeviceDataT5Views;
		}
		set
		{
			circuitDeviceDataT5Views = value;
		}
	}

	/// <summary>
	/// The Tmp-prefixed and Pnl-prefixed sets below follow the same pattern. Nothing in this class
	/// treats them differently from the other sets.
	/// </summary>
	public virtual DbSet<TmpDeviceTemplateItem> TmpDeviceTemplateItems
	{
		get
		{
			return tmpDeviceTemplateItems;
		}
		set
		{
			tmpDeviceTemplateItems = value;
		}
	}

	public virtual DbSet<TmpDeviceTemplateOption> TmpDeviceTemplateOptions
	{
		get
		{
			return tmpDeviceTemplateOptions;
		}
		set
		{
			tmpDeviceTemplateOptions = value;
		}
	}

	public virtual DbSet<TmpEntityList> TmpEntityLists
	{
		get
		{
			return tmpEntityLists;
		}
		set
		{
			tmpEntityLists = value;
		}
	}

	public virtual DbSet<PnlCircuitFunction> PnlCircuitFunctions
	{
		get
		{
			return pnlCircuitFunctions;
		}
		set
		{
			pnlCircuitFunctions = value;
		}
	}

	public virtual DbSet<PnlDeviceFunction> PnlDeviceFunctions
	{
		get
		{
			return pnlDeviceFunctions;
		}
		set
		{
			pnlDeviceFunctions = value;
		}
	}

	public virtual DbSet<PnlFunctionValuesEnum> PnlFunctionValuesEnums
	{
		get
		{
			return pnlFunctionValuesEnums;
		}
		set
		{
			pnlFunctionValuesEnums = value;
		}
	}

	public virtual DbSet<PnlLoopTypeEnum> PnlLoopTypeEnums
	{
		get
		{
			return pnlLoopTypeEnums;
		}
		set
		{
			pnlLoopTypeEnums = value;
		}
	}

	public virtual DbSet<PnlPointTypeEnum> PnlPointTypeEnums
	{
		get
		{
			return pnlPointTypeEnums;
		}
		set
		{
			pnlPointTypeEnums = value;
		}
	}

	public virtual DbSet<SegmentCircuits> SegmentCircuits
	{
		get
		{
			return segmentCircuitSets;
		}
		set
		{
			segmentCircuitSets = value;
		}
	}

	public virtual DbSet<VwCircuitdevicehierarchies> VwCircuitdevicehierarchies
	{
		get
		{
			return circuitDeviceHierarchyViews;
		}
		set
		{
			circuitDeviceHierarchyViews = value;
		}
	}

	/// <summary>
	/// The helper receives this context instance, so whatever it reads or changes goes through this
	/// context's connection and change tracker. Its ApplyResult is returned unchanged.
	/// </summary>
	public ApplySelectedDeviceCircuitTemplateOptionsHelper.ApplyResult ApplySelectedDeviceCircuitTemplateOption()
	{
		return ApplySelectedDeviceCircuitTemplateOptionsHelper.ApplySelectedDeviceCircuitTemplateOptions(this);
	}

	/// <summary>
	/// Runs the same helper as the non-legacy method but discards its ApplyResult. It always
	/// returns a new empty list, so callers of this method never receive any rows.
	/// </summary>
	[Obsolete("Use ApplySelectedDeviceCircuitTemplateOption() which returns ApplyResult with affected devices")]
	public List<ApplySelectedDeviceCircuitTemplateOptionResult> ApplySelectedDeviceCircuitTemplateOptionLegacy()
	{
		ApplySelectedDeviceCircuitTemplateOptionsHelper.ApplySelectedDeviceCircuitTemplateOptions(this);
		return new List<ApplySelectedDeviceCircuitTemplateOptionResult>();
	}

	public Task<ApplySelectedDeviceCircuitTemplateOptionsHelper.ApplyResult> ApplySelectedDeviceCircuitTemplateOptionAsync()
	{
		// The task is returned without being awaited here, so an exception thrown inside
		// ApplyCircuitTemplateOption reaches the caller only when the caller awaits the task. The
		// work runs on a thread-pool thread against this same context.
		return Task.Run(() => ApplyCircuitTemplateOption());
	}

	[Obsolete("Use ApplySelectedDeviceCircuitTemplateOptionAsync() which returns ApplyResult with affected devices")]
	public Task<List<ApplySelectedDeviceCircuitTemplateOptionResult>> ApplySelectedDeviceCircuitTemplateOptionAsyncLegacy()
	{
		// Runs ApplyDeviceCircuitTemplateOptions on the thread pool and returns its task directly.
		// The same rule applies: this context must not be used elsewhere until the task completes.
		return Task.Run(() => ApplyDeviceCircuitTemplateOptions());
	}

	public ValidationResult DuplicateDrawing(Guid? SourceDrawingId, Guid? DestDrawingId)
	{
		// Both ids are required. A missing id produces a failed ValidationResult without any
		// database work, rather than an exception.
		if (!SourceDrawingId.HasValue || !DestDrawingId.HasValue)
		{
			return ValidationResult.Fail("Drawing id cannot be null.");
		}

		return DrawingDuplicationHelper.DuplicateDrawing(this, SourceDrawingId.Value, DestDrawingId.Value);
	}

	public Task<ValidationResult> DuplicateDrawingAsync(Guid? SourceDrawingId, Guid? DestDrawingId)
	{
		// The helper runs on a thread-pool thread with this context. The Guid values are read
		// inside the lambda, when the task runs.
		return Task.Run(() => DrawingDuplicationHelper.DuplicateDrawing(this, SourceDrawingId.Value, DestDrawingId.Value));
	}

	public ValidationResult MoveCircuitDevice(Guid? OldCircuitId, Guid? NewCircuitId)
	{
		// The null check runs before the helper, so a missing id yields a failed result and no
		// devices are moved.
		if (!OldCircuitId.HasValue || !NewCircuitId.HasValue)
		{
			return ValidationResult.Fail("Circuit ids cannot be null.");
		}
		
		return MoveCircuitDevicesHelper.MoveCircuitDevices(this, OldCircuitId.Value, NewCircuitId.Value);
	}

	public async Task<ValidationResult> MoveCircuitDeviceAsync(Guid? OldCircuitId, Guid? NewCircuitId)
	{
		// Here the null check sits inside the task, so a missing id gives the same failed
		// ValidationResult as the synchronous method, delivered through the returned task.
		return await Task.Run(() =>
		{
			if (!OldCircuitId.HasValue || !NewCircuitId.HasValue)
			{
				return ValidationResult.Fail("Circuit ids cannot be null.");
			}
			
			return MoveCircuitDevicesHelper.MoveCircuitDevices(this, OldCircuitId.Value, NewCircuitId.Value);
		});
	}

	public List<DynAssignedConduitId> UpdateCableId()
	{
		// Builds one DynAssignedConduitId per row returned by the UpdateCableId procedure, in
		// reader order. An empty result set yields an empty list, never null.
		List<DynAssignedConduitId> result = new List<DynAssignedConduitId>();
		bool openedHere = false;
		System.Data.Common.DbConnection connection = Database.GetDbConnection();
		try
		{
			// The connection is opened here only if EF Core has not already opened it. openedHere
			// records that this method owns the open, so the finally block closes only a
			// connection this method opened and leaves a caller's open connection or transaction
			// intact.
			if (connection.State != System.Data.ConnectionState.Open)
			{
				connection.Open();
				openedHere = true;
			}

			using var command = connection.CreateCommand();
			// A command created straight from the connection does not pick up EF Core's configured
			// timeout, so it is copied across when set. When no timeout is configured, the
			// provider's default stays in place.
			int? commandTimeout = Database.GetCommandTimeout();
			if (commandTimeout.HasValue)
			{
				command.CommandTimeout = commandTimeout.Value;
			}

			// The procedure is called by name with no parameters.
			command.CommandType = System.Data.CommandType.StoredProcedure;
			command.CommandText = "UpdateCableId";
			using var reader = command.ExecuteReader();
			// Column names are captured once per result set so each field can be checked for
			// presence before GetOrdinal is called. GetOrdinal throws IndexOutOfRangeException for
			// an unknown name, so a missing column leaves the property unset instead of failing
			// the call. Contains compares names exactly, so a column returned as "id" does not
			// match "Id".
			string[] fieldNames = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
			while (reader.Read())
			{
				DynAssignedConduitId item = new DynAssignedConduitId();
				// Id has no else branch. A missing or NULL Id leaves whatever value the
				// DynAssignedConduitId constructor gives it, while the two fields below are set to
				// null explicitly.
				if (fieldNames.Contains("Id") && !reader.IsDBNull(reader.GetOrdinal("Id")))
				{
					// Convert.ChangeType returns the value unchanged when it already has the
					// target type, so a uniqueidentifier column passes through. Guid is not
					// IConvertible, so any other column type throws InvalidCastException.
					item.Id = (Guid)Convert.ChangeType(reader.GetValue(reader.GetOrdinal("Id")), typeof(Guid));
				}

				if (fieldNames.Contains("DynConduitId") && !reader.IsDBNull(reader.GetOrdinal("DynConduitId")))
				{
					// Convert.ChangeType narrows wider integers: a bigint 42 becomes int 42. A
					// value above int.MaxValue throws OverflowException. That ends the call after
					// the finally block runs, and the rows already read are not returned.
					item.DynConduitId = (int)Convert.ChangeType(reader.GetValue(reader.GetOrdinal("DynConduitId")), typeof(int));
				}
				else
				{
					item.DynConduitId = null;
				}

				if (fieldNames.Contains("DynSegmentLabel") && !reader.IsDBNull(reader.GetOrdinal("DynSegmentLabel")))
				{
					item.DynSegmentLabel = (string)Convert.ChangeType(reader.GetValue(reader.GetOrdinal("DynSegmentLabel")), typeof(string));
				}
				else
				{
					item.DynSegmentLabel = null;
				}

				// The item is added even when every column was missing or NULL, so the list has
				// exactly one entry per row.
				result.Add(item);
			}
		}
		finally
		{
			if (openedHere)
			{
				connection.Close();
			}
		}

		return result;
	}

	/// <summary>
	/// Mirrors UpdateCableId, using the async reader calls and checking each column with
	/// IsDBNullAsync before reading it. The column-presence and conversion rules are the same.
	/// </summary>
	public async Task<List<DynAssignedConduitId>> UpdateCableIdAsync()
	{
		List<DynAssignedConduitId> result = new List<DynAssignedConduitId>();
		bool openedHere = false;
		System.Data.Common.DbConnection connection = Database.GetDbConnection();
		// Unlike the synchronous version, the open happens before the try. If OpenAsync throws,
		// the finally block never runs, and openedHere is still false, so nothing needs closing.
		if (connection.State != System.Data.ConnectionState.Open)
		{
			await connection.OpenAsync();
			openedHere = true;
		}
		try
		{
			// The command, its timeout and the procedure name are set up exactly as in the
			// synchronous version.
			using var cmd = connection.CreateCommand();
			int? commandTimeout = Database.GetCommandTimeout();
			if (commandTimeout.HasValue)
			{
				cmd.CommandTimeout = commandTimeout.Value;
			}
			cmd.CommandType = System.Data.CommandType.StoredProcedure;
			cmd.CommandText = "UpdateCableId";
			// The reader is disposed at the end of the try block before the finally block closes
			// the connection, so the connection is never closed under an open reader.
			using var dbDataReader = await cmd.ExecuteReaderAsync();
			string[] fieldNames = Enumerable.Range(0, dbDataReader.FieldCount).Select(dbDataReader.GetName).ToArray();
			while (await dbDataReader.ReadAsync())
			{
				DynAssignedConduitId item = new DynAssignedConduitId();
				if (fieldNames.Contains("Id") && !await dbDataReader.IsDBNullAsync(dbDataReader.GetOrdinal("Id")))
				{
					item.Id = (Guid)Convert.ChangeType(dbDataReader.GetValue(dbDataReader.GetOrdinal("Id")), typeof(Guid));
				}

				if (fieldNames.Contains("DynConduitId") && !await dbDataReader.IsDBNullAsync(dbDataReader.GetOrdinal("DynConduitId")))
				{
					item.DynConduitId = (int)Convert.ChangeType(dbDataReader.GetValue(dbDataReader.GetOrdinal("DynConduitId")), typeof(int));
				}
				else
				{
					item.DynConduitId = null;
				}

				if (fieldNames.Contains("DynSegmentLabel") && !await dbDataReader.IsDBNullAsync(dbDataReader.GetOrdinal("DynSegmentLabel")))
				{
					item.DynSegmentLabel = (string)Convert.ChangeType(dbDataReader.GetValue(dbDataReader.GetOrdinal("DynSegmentLabel")), typeof(string));
				}
				else
				{
					item.DynSegmentLabel = null;
				}

				result.Add(item);
			}
		}
		finally
		{
			if (openedHere)
			{
				// Runs only when this method opened the connection, matching the ownership rule of
				// the synchronous version.
				await connection.CloseAsync();
			}
		}
		return result;
	}

	public ValidationResult UpdateEntityHandle()
	{
		// Forwards this context to the helper and returns its ValidationResult unchanged. The
		// surrounding Update and Validate methods follow the same one-line pattern.
		return UpdateEntityHandlesHelper.UpdateEntityHandles(this);
	}

	public async Task<ValidationResult> UpdateEntityHandleAsync()
	{
		// The await inside the async method means an exception from the helper is rethrown to the
		// caller at its own await. The context must stay unused elsewhere until then.
		return await Task.Run(() => UpdateEntityHandlesHelper.UpdateEntityHandles(this));
	}

	public ValidationResult UpdateIncomingCircuitSelectionsEntityList()
	{
		return UpdateIncomingCircuitSelectionsHelper.UpdateIncomingCircuitSelectionsEntityList(this);
	}

	public async Task<ValidationResult> UpdateIncomingCircuitSelectionsEntityListAsync()
	{
		return await Task.Run(() => UpdateIncomingCircuitSelectionsHelper.UpdateIncomingCircuitSelectionsEntityList(this));
	}

	public ValidationResult UpdateSegmentHandle()
	{
		return UpdateSegmentHandlesHelper.UpdateSegmentHandles(this);
	}

	public async Task<ValidationResult> UpdateSegmentHandleAsync()
	{
		return await Task.Run(() => UpdateSegmentHandlesHelper.UpdateSegmentHandles(this));
	}

	public ValidationResult ValidateCircuit()
	{
		// The synchronous method calls the helper directly, while the Async variant below runs the
		// ValidateCircuits member on the thread pool.
		return CircuitValidationHelper.ValidateCircuits(this);
	}

	public Task<ValidationResult> ValidateCircuitAsync()
	{
		// The task is returned without awaiting, like the other Task-returning wrappers that are
		// not async.
		return Task.Run(() => ValidateCircuits());
	}

	public ValidationResult ValidateDeviceType()
	{
		return DeviceTypeValidationHelper.ValidateDeviceTypes(this);
	}

	public Task<ValidationResult> ValidateDeviceTypeAsync()
	{
		// Runs ValidateDeviceTypes on the thread pool and returns its task directly.
		return Task.Run(() => ValidateDeviceTypes());
	}

	public ValidationResult ValidateDrawing(Guid? ParamDrawingId)
	{
		// ParamDrawingId is required. A missing id returns a failed ValidationResult without
		// calling the helper.
		if (!ParamDrawingId.HasValue)
		{
			return ValidationResult.Fail("ParamDrawingId is required.");
		}

		return DrawingValidationHelper.ValidateDrawing(this, ParamDrawingId.Value);
	}

	public Task<ValidationResult> ValidateDrawingAsync(Guid? ParamDrawingId)
	{
		// The drawing id's Value is read inside the lambda, when the task runs on the thread pool.
		return Task.Run(() => DrawingValidationHelper.ValidateDrawing(this, ParamDrawingId.Value));
	}

	public ValidationResult ValidateEntity()
	{
		return EntityValidationHelper.ValidateEntities(this);
	}

	public Task<ValidationResult> ValidateEntityAsync()
	{
		// Runs ValidateEntities on the thread pool and returns its task directly.
		return Task.Run(() => ValidateEntities());
	}

	public List<GetAssemblyPartSummaryDrawingIdEntityHandleResult> GetAssemblyPartSummaryDrawingIdEntityHandle(Guid? AssemblyDrawingId, string AssemblyEntityHandle)
	{
		// Builds one GetAssemblyPartSummaryDrawingIdEntityHandleResult per row returned by the
		// GetAssemblyPartSummaryDrawingIdEntityHandle procedure. The connection ownership rule
		// matches UpdateCableId.
		List<GetAssemblyPartSummaryDrawingIdEntityHandleResult> result = new List<GetAssemblyPartSummaryDrawingIdEntityHandleResult>();
		bool openedHere = false;
		System.Data.Common.DbConnection connection = Database.GetDbConnection();
		try
		{
			if (connection.State != System.Data.ConnectionState.Open)
			{
				connection.Open();
				openedHere = true;
			}

			using var command = connection.CreateCommand();
			int? commandTimeout = Database.GetCommandTimeout();
			if (commandTimeout.HasValue)
			{
				command.CommandTimeout = commandTimeout.Value;
			}

			command.CommandType = System.Data.CommandType.Text;
			// In a T-SQL exec, the placeholders are passed positionally, so their order here must
			// match the procedure's parameter order. Each placeholder is bound to a parameter
			// object by name below.
			command.CommandText = "exec GetAssemblyPartSummaryDrawingIdEntityHandle @AssemblyDrawingId, @AssemblyEntityHandle";
			System.Data.Common.DbParameter dbParameter = command.CreateParameter();
			dbParameter.ParameterName = "AssemblyDrawingId";
			dbParameter.Direction = System.Data.ParameterDirection.Input;
			dbParameter.DbType = System.Data.DbType.Guid;
			// A missing drawing id is sent as DBNull.Value, so the procedure receives SQL NULL. A
			// C# null Value would instead be treated by the provider as a parameter that was not
			// supplied.
			if (AssemblyDrawingId.HasValue)
			{
				dbParameter.Value = AssemblyDrawingId;
			}
			else
			{
				dbParameter.Size = -1;
				dbParameter.Value = DBNull.Value;
			}

			command.Parameters.Add(dbParameter);
			System.Data.Common.DbParameter dbParameter2 = command.CreateParameter();
			dbParameter2.ParameterName = "AssemblyEntityHandle";
			dbParameter2.Direction = System.Data.ParameterDirection.Input;
			dbParameter2.DbType = System.Data.DbType.String;
			// The declared size of 16 applies whether or not a handle is passed. A null handle is
			// sent as DBNull.Value, like the drawing id.
			dbParameter2.Size = 16;
			if (AssemblyEntityHandle != null)
			{
				dbParameter2.Value = AssemblyEntityHandle;
			}
			else
			{
				dbParameter2.Value = DBNull.Value;
			}

			command.Parameters.Add(dbParameter2);
			using var reader = command.ExecuteReader();
			string[] fieldNames = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
			while (reader.Read())
			{
				GetAssemblyPartSummaryDrawingIdEntityHandleResult item = new GetAssemblyPartSummaryDrawingIdEntityHandleResult();
				// Qty is nullable, so a missing or NULL column becomes null. A bigint 3 converts
				// to int 3, while a value above int.MaxValue throws OverflowException.
				if (fieldNames.Contains("Qty") && !reader.IsDBNull(reader.GetOrdinal("Qty")))
				{
					item.Qty = (int)Convert.ChangeType(reader.GetValue(reader.GetOrdinal("Qty")), typeof(int));
				}
				else
				{
					item.Qty = null;
				}

				if (fieldNames.Contains("AssemblyManufacturer") && !reader.IsDBNull(reader.GetOrdinal("AssemblyManufacturer")))
				{
					item.AssemblyManufacturer = (string)Convert.ChangeType(reader.GetValue(reader.GetOrdinal("AssemblyManufacturer")), typeof(string));
				}
				else
				{
					item.AssemblyManufacturer = null;
				}

				// AssemblyPartNo, AssemblyDeviceId, PartNo and DeviceId have no else branch, so a
				// missing or NULL column leaves the constructor's value instead of an explicit
				// null.
				if (fieldNames.Contains("AssemblyPartNo") && !reader.IsDBNull(reader.GetOrdinal("AssemblyPartNo")))
				{
					item.AssemblyPartNo = (string)Convert.ChangeType(reader.GetValue(reader.GetOrdinal("AssemblyPartNo")), typeof(string));
				}

				if (fieldNames.Contains("AssemblyDescription") && !reader.IsDBNull(reader.GetOrdinal("AssemblyDescription")))
				{
					item.AssemblyDescription = (string)Convert.ChangeType(reader.GetValue(reader.GetOrdinal("AssemblyDescription")), typeof(string));
				}
				else
				{
					item.AssemblyDescription = null;
				}

				if (fieldNames.Contains("AssemblyBlockId") && !reader.IsDBNull(reader.GetOrdinal("AssemblyBlockId")))
				{
					// The boxed Guid from Convert.ChangeType is unboxed straight into Guid?,
					// giving a non-null AssemblyBlockId.
					item.AssemblyBlockId = (Guid?)Convert.ChangeType(reader.GetValue(reader.GetOrdinal("AssemblyBlockId")), typeof(Guid));
				}
				else
				{
					item.AssemblyBlockId = null;
				}

				if (fieldNames.Contains("AssemblyDeviceId") && !reader.IsDBNull(reader.GetOrdinal("AssemblyDeviceId")))
				{
					item.AssemblyDeviceId = (Guid)Convert.ChangeType(reader.GetValue(reader.GetOrdinal("AssemblyDeviceId")), typeof(Guid));
				}

				if (fieldNames.Contains("ManufacturerName") && !reader.IsDBNull(reader.GetOrdinal("ManufacturerName")))
				{
					item.ManufacturerName = (string)Convert.ChangeType(reader.GetValue(reader.GetOrdinal("ManufacturerName")), typeof(string));
				}
				else
				{
					item.ManufacturerName = null;
				}

				if (fieldNames.Contains("PartNo") && !reader.IsDBNull(reader.GetOrdinal("PartNo")))
				{
					item.PartNo = (string)Convert.ChangeType(reader.GetValue(reader.GetOrdinal("PartNo")), typeof(string));
				}

				if (fieldNames.Contains("Description") && !reader.IsDBNull(reader.GetOrdinal("Description")))
				{
					item.Description = (string)Convert.ChangeType(reader.GetValue(reader.GetOrdinal("Description")), typeof(string));
				}
				else
				{
					item.Description = null;
				}

				if (fieldNames.Contains("DeviceId") && !reader.IsDBNull(reader.GetOrdinal("DeviceId")))
				{
					item.DeviceId = (Guid)Convert.ChangeType(reader.GetValue(reader.GetOrdinal("DeviceId")), typeof(Guid));
				}

				if (fieldNames.Contains("TotalStandbyCurrent") && !reader.IsDBNull(reader.GetOrdinal("TotalStandbyCurrent")))
				{
					// A decimal column passes through unchanged, and a float column is converted.
					// For example, a double 0.25 becomes 0.25m.
					item.TotalStandbyCurrent = (decimal)Convert.ChangeType(reader.GetValue(reader.GetOrdinal("TotalStandbyCurrent")), typeof(decimal));
				}
				else
				{
					item.TotalStandbyCurrent = null;
				}

				if (fieldNames.Contains("TotalAlarmCurrent") && !reader.IsDBNull(reader.GetOrdinal("TotalAlarmCurrent")))
				{
					item.TotalAlarmCurrent = (decimal)Convert.ChangeType(reader.GetValue(reader.GetOrdinal("TotalAlarmCurrent")), typeof(decimal));
				}
				else
				{
					item.TotalAlarmCurrent = null;
				}

				if (fieldNames.Contains("IncludeInBatteryCalc") && !reader.IsDBNull(reader.GetOrdinal("IncludeInBatteryCalc")))
				{
					// A bit column arrives as bool and passes through. An integer column would be
					// converted by Convert, with 0 becoming false and any other value true.
					item.IncludeInBatteryCalc = (bool)Convert.ChangeType(reader.GetValue(reader.GetOrdinal("IncludeInBatteryCalc")), typeof(bool));
				}
				else
				{
					item.IncludeInBatteryCalc = null;
				}

				result.Add(item);
			}
		}
		finally
		{
			if (openedHere)
			{
				connection.Close();
			}
		}

		// Reached only if every row was read without an exception. A conversion error on any row
		// propagates after the finally block.
		return result;
	}

	/// <summary>
	/// Async mirror of GetAssemblyPartSummaryDrawingIdEntityHandle: the same command text,
	/// parameters, sizes and column rules, with async open, execute, read, null checks and close.
	/// </summary>
	public async Task<List<GetAssemblyPartSummaryDrawingIdEntityHandleResult>> GetAssemblyPartSummaryDrawingIdEntityHandleAsync(Guid? AssemblyDrawingId, string AssemblyEntityHandle)
	{
		List<GetAssemblyPartSummaryDrawingIdEntityHandleResult> result = new List<GetAssemblyPartSummaryDrawingIdEntityHandleResult>();
		bool openedHere = false;
		System.Data.Common.DbConnection connection = Database.GetDbConnection();
		if (connection.State != System.Data.ConnectionState.Open)
		{
			await connection.OpenAsync();
			openedHere = true;
		}
		try
		{
			// The command is built exactly as in the synchronous version, including the positional
			// exec text and both parameters.
			using var cmd = connection.CreateCommand();
			int? commandTimeout = Database.GetCommandTimeout();
			if (commandTimeout.HasValue)
			{
				cmd.CommandTimeout = commandTimeout.Value;
			}
			cmd.CommandType = System.Data.CommandType.Text;
			cmd.CommandText = "exec GetAssemblyPartSummaryDrawingIdEntityHandle @AssemblyDrawingId, @AssemblyEntityHandle";
			System.Data.Common.DbParameter parameter = cmd.CreateParameter();
			parameter.ParameterName = "AssemblyDrawingId";
			parameter.Direction = System.Data.ParameterDirection.Input;
			parameter.DbType = System.Data.DbType.Guid;
			if (AssemblyDrawingId.HasValue)
			{
				parameter.Value = AssemblyDrawingId;
			}
			else
			{
				parameter.Size = -1;
				parameter.Value = DBNull.Value;
			}
			cmd.Parameters.Add(parameter);
			System.Data.Common.DbParameter parameter2 = cmd.CreateParameter();
			parameter2.ParameterName = "AssemblyEntityHandle";
			parameter2.Direction = System.Data.ParameterDirection.Input;
			parameter2.DbType = System.Data.DbType.String;
			parameter2.Size = 16;
			if (AssemblyEntityHandle != null)
			{
				parameter2.Value = AssemblyEntityHandle;
			}
			else
			{
				parameter2.Value = DBNull.Value;
			}
			cmd.Parameters.Add(parameter2);
			// The reader is disposed before the finally block runs, so CloseAsync never closes a
			// connection that still has an open reader.
			using var dbDataReader = await cmd.ExecuteReaderAsync();
			string[] fieldNames = Enumerable.Range(0, dbDataReader.FieldCount).Select(dbDataReader.GetName).ToArray();
			while (await dbDataReader.ReadAsync())
			{
				GetAssemblyPartSummaryDrawingIdEntityHandleResult item = new GetAssemblyPartSummaryDrawingIdEntityHandleResult();
				if (fieldNames.Contains("Qty") && !await dbDataReader.IsDBNullAsync(dbDataReader.GetOrdinal("Qty")))
				{
					item.Qty = (int)Convert.ChangeType(dbDataReader.GetValue(dbDataReader.GetOrdinal("Qty")), typeof(int));
				}
				else
				{
					item.Qty = null;
				}

				if (fieldNames.Contains("AssemblyManufacturer") && !await dbDataReader.IsDBNullAsync(dbDataReader.GetOrdinal("AssemblyManufacturer")))
				{
					item.AssemblyManufacturer = (string)Convert.ChangeType(dbDataReader.GetValue(dbDataReader.GetOrdinal("AssemblyManufacturer")), typeof(string));
				}
				else
				{
					item.AssemblyManufacturer = null;
				}

				if (fieldNames.Contains("AssemblyPartNo") && !await dbDataReader.IsDBNullAsync(dbDataReader.GetOrdinal("AssemblyPartNo")))
				{
					item.AssemblyPartNo = (string)Convert.ChangeType(dbDataReader.GetValue(dbDataReader.GetOrdinal("AssemblyPartNo")), typeof(string));
				}

				if (fieldNames.Contains("AssemblyDescription") && !await dbDataReader.IsDBNullAsync(dbDataReader.GetOrdinal("AssemblyDescription")))
				{
					item.AssemblyDescription = (string)Convert.ChangeType(dbDataReader.GetValue(dbDataReader.GetOrdinal("AssemblyDescription")), typeof(string));
				}
				else
				{
					item.AssemblyDescription = null;
				}

				if (fieldNames.Contains("AssemblyBlockId") && !await dbDataReader.IsDBNullAsync(dbDataReader.GetOrdinal("AssemblyBlockId")))
				{
					item.AssemblyBlockId = (Guid?)Convert.ChangeType(dbDataReader.GetValue(dbDataReader.GetOrdinal("AssemblyBlockId")), typeof(Guid));
				}
				else
				{
					item.AssemblyBlockId = null;
				}

				if (fieldNames.Contains("AssemblyDeviceId") && !await dbDataReader.IsDBNullAsync(dbDataReader.GetOrdinal("AssemblyDeviceId")))
				{
					item.AssemblyDeviceId = (Guid)Convert.ChangeType(dbDataReader.GetValue(dbDataReader.GetOrdinal("AssemblyDeviceId")), typeof(Guid));
				}

				if (fieldNames.Contains("ManufacturerName") && !await dbDataReader.IsDBNullAsync(dbDataReader.GetOrdinal("ManufacturerName")))
				{
					item.ManufacturerName = (string)Convert.ChangeType(dbDataReader.GetValue(dbDataReader.GetOrdinal("ManufacturerName")), typeof(string));
				}
				else
				{
					item.ManufacturerName = null;
				}

				if (fieldNames.Contains("PartNo") && !await dbDataReader.IsDBNullAsync(dbDataReader.GetOrdinal("PartNo")))
				{
					item.PartNo = (string)Convert.ChangeType(dbDataReader.GetValue(dbDataReader.GetOrdinal("PartNo")), typeof(string));
				}

				if (fieldNames.Contains("Description") && !await dbDataReader.IsDBNullAsync(dbDataReader.GetOrdinal("Description")))
				{
					item.Description = (string)Convert.ChangeType(dbDataReader.GetValue(dbDataReader.GetOrdinal("Description")), typeof(string));
				}
				else
				{
					item.Description = null;
				}

				if (fieldNames.Contains("DeviceId") && !await dbDataReader.IsDBNullAsync(dbDataReader.GetOrdinal("DeviceId")))
				{
					item.DeviceId = (Guid)Convert.ChangeType(dbDataReader.GetValue(dbDataReader.GetOrdinal("DeviceId")), typeof(Guid));
				}

				if (fieldNames.Contains("TotalStandbyCurrent") && !await dbDataReader.IsDBNullAsync(dbDataReader.GetOrdinal("TotalStandbyCurrent")))
				{
					item.TotalStandbyCurrent = (decimal)Convert.ChangeType(dbDataReader.GetValue(dbDataReader.GetOrdinal("TotalStandbyCurrent")), typeof(decimal));
				}
				else
				{
					item.TotalStandbyCurrent = null;
				}

				if (fieldNames.Contains("TotalAlarmCurrent") && !await dbDataReader.IsDBNullAsync(dbDataReader.GetOrdinal("TotalAlarmCurrent")))
				{
					item.TotalAlarmCurrent = (decimal)Convert.ChangeType(dbDataReader.GetValue(dbDataReader.GetOrdinal("TotalAlarmCurrent")), typeof(decimal));
				}
				else
				{
					item.TotalAlarmCurrent = null;
				}

				if (fieldNames.Contains("IncludeInBatteryCalc") && !await dbDataReader.IsDBNullAsync(dbDataReader.GetOrdinal("IncludeInBatteryCalc")))
				{
					item.IncludeInBatteryCalc = (bool)Convert.ChangeType(dbDataReader.GetValue(dbDataReader.GetOrdinal("IncludeInBatteryCalc")), typeof(bool));
				}
				else
				{
					item.IncludeInBatteryCalc = null;
				}

				result.Add(item);
			}
		}
		finally
		{
			if (openedHere)
			{
				await connection.CloseAsync();
			}
		}
		return result;
	}

	public List<GetCompatibleCircuitIdResult> GetCompatibleCircuitId(Guid? CircuitId)
	{
		// Builds one GetCompatibleCircuitIdResult per row returned by the GetCompatibleCircuitId
		// procedure. It follows the same connection ownership rule as the other raw calls and has
		// no async variant.
		List<GetCompatibleCircuitIdResult> result = new List<GetCompatibleCircuitIdResult>();
		bool openedHere = false;
		System.Data.Common.DbConnection connection = Database.GetDbConnection();
		try
		{
			if (connection.State != System.Data.ConnectionState.Open)
			{
				connection.Open();
				openedHere = true;
			}

			using var command = connection.CreateCommand();
			// The configured timeout is read twice here. It is applied only when a value is set.
			if (Database.GetCommandTimeout().HasValue)
			{
				command.CommandTimeout = Database.GetCommandTimeout().Value;
			}

			command.CommandType = System.Data.CommandType.Text;
			command.CommandText = "exec GetCompatibleCircuitId @CircuitId";
			System.Data.Common.DbParameter dbParameter = command.CreateParameter();
			dbParameter.ParameterName = "CircuitId";
			dbParameter.Direction = System.Data.ParameterDirection.Input;
			dbParameter.DbType = System.Data.DbType.Guid;
			// A missing CircuitId is sent as DBNull.Value, so the procedure receives SQL NULL
			// rather than a missing parameter.
			if (CircuitId.HasValue)
			{
				dbParameter.Value = CircuitId;
			}
			else
			{
				dbParameter.Size = -1;
				dbParameter.Value = DBNull.Value;
			}

			command.Parameters.Add(dbParameter);
			using var reader = command.ExecuteReader();
			string[] fieldNames = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
			while (reader.Read())
			{
				GetCompatibleCircuitIdResult item = new GetCompatibleCircuitIdResult();
				// When the procedure returns a single unnamed column, it is read by position as
				// the circuit id; a null value leaves CircuitId at its default, as in the
				// named-column branch.
				if (fieldNames.Length == 1 && string.IsNullOrEmpty(fieldNames[0]) && !reader.IsDBNull(0))
				{
					item.CircuitId = (Guid)Convert.ChangeType(reader.GetValue(0), typeof(Guid));
				}
				else if (fieldNames.Contains("CircuitId") && !reader.IsDBNull(reader.GetOrdinal("CircuitId")))
				{
					// A named CircuitId column is read like the Guid fields elsewhere. If neither
					// branch matches, for example when the value is NULL or the column has another
					// name, CircuitId keeps its constructor value.
					item.CircuitId = (Guid)Convert.ChangeType(reader.GetValue(reader.GetOrdinal("CircuitId")), typeof(Guid));
				}

				// Every row adds an item, even one whose CircuitId was not set.
				result.Add(item);
			}
		}
		finally
		{
			if (openedHere)
			{
				connection.Close();
			}
		}

		return result;
	}
}
