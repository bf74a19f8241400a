using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using System.Data;

namespace jalnenex.workingdb;

/// <summary>
/// Helper class for database operations to avoid direct SQL in application code
/// </summary>
public static class DatabaseOperationsHelper
{
	/// <summary>
	/// Clears all entities from the TmpEntityList table
	/// </summary>
	public static void ClearTmpEntityList(WorkingDbModel dc)
	{
		dc.TmpEntityLists.ExecuteDelete();
	}

	/// <summary>
	/// Deletes segments from the SegmentTable for a specific drawing
	/// </summary>
	public static void DeleteSegmentTableByDrawingId(WorkingDbModel dc, Guid drawingId)
	{
		dc.SegmentTables.Where(x => x.DrawingId == drawingId).ExecuteDelete();
	}

	/// <summary>
	/// Deletes erased and missing segments from SegmentTable in bulk
	/// </summary>
	public static int DeleteErasedOrMissingSegments(WorkingDbModel dc)
	{
		// Returns the number of rows deleted; tracked entities already loaded in the context are
		// not updated.
		return dc.SegmentTables.Where(s => s.IsErased == true || s.IsMissing == true).ExecuteDelete();
	}

	/// <summary>
	/// Deletes labels from the LabelTable for a specific drawing
	/// </summary>
	public static void DeleteLabelTableByDrawingId(WorkingDbModel dc, Guid drawingId)
	{
		dc.LabelTables.Where(x => x.DrawingId == drawingId).ExecuteDelete();
	}

	/// <summary>
	/// Deletes both segments and labels for a specific drawing
	/// </summary>
	public static void DeleteDrawingSegmentsAndLabels(WorkingDbModel dc, Guid drawingId)
	{
		// Segments go before labels; no previous segments are removed here.
		DeleteSegmentTableByDrawingId(dc, drawingId);
		DeleteLabelTableByDrawingId(dc, drawingId);
	}

	/// <summary>
	/// Deletes all data related to a specific drawing
	/// </summary>
	public static void DeleteAllDrawingData(WorkingDbModel dc, Guid drawingId)
	{
		// Runs first because later steps delete the circuits and device types these rows point to;
		// each ExecuteDelete runs at once in the database, bypassing the change tracker.
		dc.CircuitDevices.Where(x => x.DrawingId == drawingId).ExecuteDelete();

		// Also removes devices on circuits owned by this drawing's assembly configurations, even
		// when the device carries another drawing id.
		dc.CircuitDevices.Where(x => dc.Circuits.Any(y => y.CircuitId == x.CircuitId &&
														  y.AssemblyConfigurationId.HasValue &&
														  dc.AssemblyConfigurations.Any(z => z.AssemblyConfigurationId == y.AssemblyConfigurationId &&
																							z.DrawingId == drawingId)))
							  .ExecuteDelete();

		dc.Circuits.Where(x => x.DrawingId == drawingId).ExecuteDelete();

		// Must run while the assembly configurations still exist, since the match is made through
		// them.
		dc.Circuits.Where(x => x.AssemblyConfigurationId.HasValue &&
							   dc.AssemblyConfigurations.Any(y => y.AssemblyConfigurationId == x.AssemblyConfigurationId &&
																	y.DrawingId == drawingId)).ExecuteDelete();

		dc.DeviceTypes.Where(x => x.DrawingId == drawingId).ExecuteDelete();

		// Deleted only after every circuit that refers to these configurations is gone.
		dc.AssemblyConfigurations.Where(x => x.DrawingId == drawingId).ExecuteDelete();
		dc.EntityPropertiesTables.Where(x => x.DrawingId == drawingId).ExecuteDelete();
		dc.LabelTables.Where(x => x.DrawingId == drawingId).ExecuteDelete();

		// Must precede the segment delete, since previous segments are found by joining to this
		// drawing's segments.
		dc.PreviousSegmentsTables
			.Where(x => dc.SegmentTables.Any(y => y.SegmentId == x.SegmentId && y.DrawingId == drawingId))
			.ExecuteDelete();

		dc.SegmentTables.Where(x => x.DrawingId == drawingId).ExecuteDelete();

		dc.EntitiesTables.Where(x => x.DrawingId == drawingId).ExecuteDelete();
	}

	/// <summary>
	/// Deletes null or non-virtual entries from PreviousSegmentsTable
	/// </summary>
	public static void DeleteNonVirtualPreviousSegments(WorkingDbModel dc)
	{
		// A null IsVirtual counts as non-virtual, so those rows are removed too.
		dc.PreviousSegmentsTables.Where(x => x.IsVirtual == false || x.IsVirtual == null).ExecuteDelete();
	}

	/// <summary>
	/// Clears all entries from EntityValidationTable
	/// </summary>
	public static void ClearEntityValidationTable(WorkingDbModel dc)
	{
		dc.EntityValidationTables.ExecuteDelete();
	}

	/// <summary>
	/// Clears all entries from DynAssignedConduitId table
	/// </summary>
	public static void ClearDynAssignedConduitIds(WorkingDbModel dc)
	{
		dc.DynAssignedConduitIds.ExecuteDelete();
	}
}
