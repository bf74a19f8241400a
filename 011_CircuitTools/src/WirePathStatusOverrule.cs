/*
 * Overlays wire path status markers on model space curves during on-screen drawing. WorldDraw lets
 * the base draw the entity, then returns that result early at each guard: plotting, no project or
 * a foreign layout, the setting turned off, another space, or a missing or mismatched segment
 * record. Otherwise it places the marker block 40% along the curve and an arrow label near 30%.
 * The label goes on the marker layer with a text style cached per drawing. Exceptions raised while
 * drawing the markers are logged, not thrown.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Geometry;
using CircuitTools.Project;
using zalrora.Settings;
using SytaRa.Logging;
using BelveTix.AutocadDrawing.Helpers;
using BelveTix.AutocadDrawing.Models;
using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;

internal sealed partial class WirePathStatusOverrule : DrawableOverrule
{
	private static WirePathStatusOverrule instance;

	/// <summary>
	/// Keyed weakly by drawing, so a cached height and style go away with their Database.
	/// </summary>
	private static readonly ConditionalWeakTable<Database, Tuple<double, TextStyle>> StatusTextStyleCache =
		new ConditionalWeakTable<Database, Tuple<double, TextStyle>>();

	private static readonly ConditionalWeakTable<Database, object> PlottingFixApplied =
		new ConditionalWeakTable<Database, object>();

	/// <summary>
	/// Draws the base entity, then a marker block and an arrow label on wire path segments. Returns
	/// the base result.
	/// </summary>
	public override bool WorldDraw(Drawable drawable, WorldDraw worldDraw)
	{
		// Base drawing runs first so the entity itself shows whatever the guards below decide.
		var result = base.WorldDraw(drawable, worldDraw);

		if (worldDraw.Context != null && worldDraw.Context.IsPlotGeneration)
			return result;

		// The current layout id must be among LayoutCache.GetDrawingIds() for markers to show.
		if (ProjectHelper.LocalProjectFilePath == null ||
			LayoutCache.GetDrawingIds().All(guid => LayoutCache.CurrentId != guid))
			return result;

		if (!SettingsHelper.CurrentProjectSettings.ShowWirepathStatus)
			return result;
		var dbObj = drawable as DBObject;

		try
		{
			var database = dbObj.Database;
			var entity = dbObj as Entity;
			if (database == null || entity == null || !entity.ObjectId.IsValid)
				return result;
			// Only model space gets markers; this read-only transaction is committed on both
			// paths.
			using (var tr = database.TransactionManager.StartOpenCloseTransaction())
			{
				var bt = tr.GetObject(database.BlockTableId, OpenMode.ForRead) as BlockTable;
				var ms = bt[BlockTableRecord.ModelSpace];
				if (database.CurrentSpaceId != ms)
				{
					tr.Commit();
					return result;
				}

				tr.Commit();
			}

			XRecordSegmentInfo segInfo = null;

			// A failed xrecord read aborts and leaves segInfo null, which the next check turns
			// into an early return.
			using (var tr = database.TransactionManager.StartOpenCloseTransaction())
			{
				try
				{
					segInfo = XRecordHelper.GetXRecordSetting<XRecordSegmentInfo>(dbObj, database,
						tr, amtsdata.GlobalConstants.XREC_SEGMENTS);
					tr.Commit();
				}
				catch
				{
					tr.Abort();
				}
			}

			if (segInfo == null ||
				segInfo.EntityHandle1 == "0" || segInfo.EntityHandle2 == "0" ||
				ProjectDocumentHandler.GetMarkerBlockObjectId() == ObjectId.Null)
				return result;
			// The record must carry this object's handle and the current drawing id; otherwise no
			// marker is drawn.
			if (segInfo.OriginalHandle != dbObj.Handle.ToString() ||
				segInfo.OriginalDrawingId != LayoutCache.CurrentId)
				return result;

			// Both points stay at the origin for an erased object or for any type other than the
			// four curves below.
			Point3d mid, endMid;
			mid = endMid = Point3d.Origin;
			double len = 0;

			if (!dbObj.IsErased)
			{
				// Each curve takes points at 30% and 40% of its length: on a 10-unit line, mid is
				// 3 units and endMid 4 units from the start.
				if (dbObj is Polyline pl1)
				{
					var n = pl1.NumberOfVertices;
					len = pl1.GetDistanceAtParameter(pl1.EndParam);
					var st = pl1.GetParameterAtDistance(len * 0.3);
					mid = pl1.GetPointAtParameter(st);
					var end = pl1.GetParameterAtDistance(len * 0.4);
					endMid = pl1.GetPointAtParameter(end);
				}

				if (dbObj is Spline pl2)
				{
					len = pl2.GetDistanceAtParameter(pl2.EndParam);
					var st = pl2.GetParameterAtDistance(len * 0.3);
					mid = pl2.GetPointAtParameter(st);
					var end = pl2.GetParameterAtDistance(len * 0.4);
					endMid = pl2.GetPointAtParameter(end);
				}

				if (dbObj is Line pl3)
				{
					len = pl3.GetDistanceAtParameter(pl3.EndParam);
					var st = pl3.GetParameterAtDistance(len * 0.3);
					mid = pl3.GetPointAtParameter(st);
					var end = pl3.GetParameterAtDistance(len * 0.4);
					endMid = pl3.GetPointAtParameter(end);
				}

				if (dbObj is Arc pl4)
				{
					len = pl4.GetDistanceAtParameter(pl4.EndParam);
					var st = pl4.GetParameterAtDistance(len * 0.3);
					mid = pl4.GetPointAtParameter(st);
					var end = pl4.GetParameterAtDistance(len * 0.4);
					endMid = pl4.GetPointAtParameter(end);
				}
			}

			// Built at the origin, the reference is scaled about its own position and then moved
			// onto endMid.
			var iconSize = SettingsHelper.CurrentProjectSettings.GetScaledWirePathStatusIconSize();
			var br = new BlockReference(Point3d.Origin, ProjectDocumentHandler.GetMarkerBlockObjectId());
			if (!ProjectDocumentHandler.GetMarkerBlockObjectId().IsErased)
			{
				br.TransformBy(Matrix3d.Scaling(iconSize, br.Position));
				br.TransformBy(Matrix3d.Displacement(br.Position.GetVectorTo(endMid)));
				worldDraw.Geometry.Draw(br);
				br.Dispose();
			}

			var markerStatus = dbObj.IsErased
				? EntityIndex.WirePathStatus.None
				: EntityIndex.GetMarkerStatus(LayoutCache.CurrentId,
					dbObj.Handle.ToString(), CircuitLayout.GetDatabaseCurrentDrawing(dbObj, dbObj.Database));
			if (markerStatus != EntityIndex.WirePathStatus.None)
			{
				// Saved so the finally block can hand the traits back unchanged.
				var color = worldDraw.SubEntityTraits.Color;
				var layer = worldDraw.SubEntityTraits.Layer;
				try
				{
					var markerLayer = GetOrCreateMarkerLayer(dbObj.Database);
					if (!markerLayer.IsNull)
					{
						worldDraw.SubEntityTraits.Layer = markerLayer;
					}

					// Any status other than the two named ones gets colour index 4 and the last
					// arrow.
					var (statusColor, statusText) = markerStatus switch
					{
						EntityIndex.WirePathStatus.TraceWithoutMaster => ((short)30, "⇢"),
						EntityIndex.WirePathStatus.TraceSuccess => ((short)1, "⤳"),
						_ => ((short)4, "↝")
					};

					worldDraw.SubEntityTraits.Color = statusColor;

					// The direction is flipped to run rightward, or upward when vertical, so the
					// text runs left to right or bottom to top. For example, a span from (10,0) to
					// (0,0) gives (-1,0), which is flipped to (1,0), so perp is (0,1) and the
					// label sits above the curve.
					var dir = mid.GetVectorTo(endMid);
					dir = dir.Length > 1e-9 ? dir.GetNormal() : Vector3d.XAxis;
					if (dir.X < -1e-9 || (Math.Abs(dir.X) <= 1e-9 && dir.Y < 0))
						dir = dir.Negate();
					var perp = Vector3d.ZAxis.CrossProduct(dir).GetNormal();
					var labelHeight = SettingsHelper.CurrentProjectSettings.GetScaledWireLabelHeight();
					// A non-positive configured height falls back to 60% of the icon size, e.g.
					// 0.6 for an icon size of 1.
					if (labelHeight <= 0)
						labelHeight = iconSize * 0.6;
					var pos = mid + perp * labelHeight;

					// The styled overload takes its size from the style; the fallback passes
					// labelHeight with width factor 1 and no oblique angle.
					var style = GetStatusTextStyle(dbObj.Database, labelHeight);
					if (style != null)
					{
						worldDraw.Geometry.Text(pos,
							Vector3d.ZAxis, dir,
							statusText, true, style);
					}
					else
					{
						worldDraw.Geometry.Text(pos,
							Vector3d.ZAxis, dir,
							labelHeight, 1, 0, statusText);
					}
				}
				finally
				{
					// Restoring here keeps the marker colour and layer out of later drawing, even
					// when an exception occurs.
					worldDraw.SubEntityTraits.Color = color;
					worldDraw.SubEntityTraits.Layer = layer;
				}
			}
		}
		catch (Exception ex)
		{
			ErrorLogger.LogException(ex);
		}

		return result;
	}

	/// <summary>Name of the layer the status markers are drawn on.</summary>
	private const string MarkerLayerName = "JALNENEX_WIREPATH_STATUS";

	/// <summary>The drawing's marker layer, made (colour index 4) when the drawing lacks it; ObjectId.Null when it can't be had.</summary>
	private static ObjectId GetOrCreateMarkerLayer(Database database)
	{
		try
		{
			using (var tr = database.TransactionManager.StartTransaction())
			{
				var layers = (LayerTable)tr.GetObject(database.LayerTableId, OpenMode.ForRead);
				// The table is upgraded to write only when the layer is missing.
				if (!layers.Has(MarkerLayerName))
				{
					layers.UpgradeOpen();
					var layer = new LayerTableRecord { Name = MarkerLayerName, Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, 4) };
					layers.Add(layer);
					tr.AddNewlyCreatedDBObject(layer, true);
				}

				var id = layers[MarkerLayerName];
				tr.Commit();
				return id;
			}
		}
		catch (Exception ex)
		{
			// WorldDraw reads this null id as a signal to leave the current layer in place.
			ErrorLogger.LogException(ex);
			return ObjectId.Null;
		}
	}

	/// <summary>The label text style of the drawing at the given height, kept per drawing until the height changes.</summary>
	private static TextStyle GetStatusTextStyle(Database database, double height)
	{
		// Reuse needs equal heights: a cached 2.5 serves a request for 2.5, while 3.0 builds a new
		// style that replaces it.
		if (StatusTextStyleCache.TryGetValue(database, out var cached) && cached.Item1 == height)
			return cached.Item2;
		var style = new TextStyle { TextSize = height };
		StatusTextStyleCache.AddOrUpdate(database, Tuple.Create(height, style));
		return style;
	}
}
