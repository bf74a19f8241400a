using Microsoft.EntityFrameworkCore;

namespace jalnenex.workingdb
{
	public static partial class DrawingValidationHelper
	{
		/// <summary>
		/// Counts this drawing's "Entity" and "Route" validation rows that have no entity or
		/// segment row yet: the entity and segment rows the later steps will add, reported in the
		/// run's cache impact.
		/// </summary>
		private static (int newEntityTemplateRows, int newSegmentTemplateRows) PopulateEntityAndSegmentTemplates(WorkingDbModel dc, Guid drawingId)
		{
			var entityHandles = dc.EntitiesTables.Where(e => e.DrawingId == drawingId).Select(e => e.EntityHandle).ToHashSet();
			var segmentHandles = dc.SegmentTables.Where(s => s.DrawingId == drawingId).Select(s => s.EntityHandle).ToHashSet();
			var rows = dc.EntityValidationTables
				.Where(evt => evt.DrawingId == drawingId && (evt.EntityType == "Entity" || evt.EntityType == "Route"))
				.Select(evt => new { evt.EntityType, evt.EntityHandle })
				.ToList();
			int newEntities = rows.Count(r => r.EntityType == "Entity" && !entityHandles.Contains(r.EntityHandle));
			int newSegments = rows.Count(r => r.EntityType == "Route" && !segmentHandles.Contains(r.EntityHandle));
			return (newEntities, newSegments);
		}

		/// <summary>
		/// The drawing-scoped step, run for every drawing that still has "Entity" validation rows.
		/// </summary>
		private static void PopulateNewAssemblyConfigurations(WorkingDbModel dc)
		{
			var drawingIds = dc.EntityValidationTables
				.Where(evt => evt.EntityType == "Entity")
				.Select(evt => evt.DrawingId)
				.Distinct()
				.ToList();
			foreach (var drawingId in drawingIds)
				PopulateNewAssemblyConfigurations(dc, drawingId);
		}
	}
}
