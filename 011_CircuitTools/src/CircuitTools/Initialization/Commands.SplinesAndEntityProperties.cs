/*
 * Defines AutoCAD commands that draw splines between blocks or through picked points and record
 * how each spline links to the markers created for it. atquick_spline asks for a "Building" block
 * and then for "Meeting room" blocks, one after another. It draws a spline from the centre of the
 * previous block's extents to the centre of the new one, so the splines form a chain. atspline
 * builds a fit spline from points collected by a jig and tries to create markers against every
 * model-space entity. Both commands use one transaction per spline, append and style the spline,
 * and attach an XRecordSegmentInfo when at least two marker ids exist. They gather all new ids and
 * pass them to LayoutCache.ManageObjectIds after the document lock is released, but only when a
 * project file path is set. The last three commands open an attribute-visibility dialog, clear
 * style information, or hand off to atset_entity_properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.PlottingServices;
using Autodesk.AutoCAD.Runtime;

using CircuitTools.Project;
using Serilog;

using CircuitTools.WPF_Forms;
using System.Diagnostics;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;
using Environment = System.Environment;
using TextHorizontalMode = Autodesk.AutoCAD.DatabaseServices.TextHorizontalMode;
using System.Security.Cryptography;
using AcApplication = Autodesk.AutoCAD.ApplicationServices.Application;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.GraphicsInterface;
using BelveTix.AutocadDrawing.Services;
using BelveTix.AutocadDrawing.Helpers;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;
using jalnenex.Dialogs;
using CircuitTools.Logging;
using SytaRa.Logging;
using BelveTix.AutocadDrawing.Models;
using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;
using zalrora.Settings;

namespace CircuitTools.Initialization
{
	public partial class Commands
	{
		[Autodesk.AutoCAD.Runtime.CommandMethod("atquick_spline")]
		[LogCommand]
		public void atquick_spline()
		{
			// When EnsureLicensed returns false the command ends before it touches the document.
			if (!EnsureLicensed())
			{
				return;
			}

			// Gathers the marker ids and spline ids from every pass that commits, so they can be
			// handed over once after the loop.
			List<ObjectId> splines = new List<ObjectId>();

			Document acDoc = Application.DocumentManager.MdiActiveDocument;
			if (acDoc == null)
				return;
			using (acDoc.LockDocument())
			{
				Matrix3d acWcsToUserCoordMat = acDoc.Editor.CurrentUserCoordinateSystem;
				// ObjectId.Null means no start block has been chosen yet. After each spline this
				// is set to the meeting room just used, so the next spline starts where the last
				// one ended.
				ObjectId currentBaseBlockId = ObjectId.Null;

				PromptSelectionResult prSelMeetingRoomResult = null;
				// The null check lets the first pass run. The loop stops through one of the breaks
				// when either selection is cancelled or empty, or when a meeting-room prompt
				// returns a status other than OK.
				while (prSelMeetingRoomResult == null || prSelMeetingRoomResult.Status == PromptStatus.OK)
				{
					Database acCurDb = acDoc.Database;
					// Each spline gets its own transaction, so a failure aborts only that spline
					// while earlier ones stay committed.
					Transaction acTrans = acCurDb.TransactionManager.StartTransaction();
					try
					{
						Point3d referenceCenter = new Point3d();
						if (currentBaseBlockId == ObjectId.Null)
						{
							Dictionary<string, ObjectId> buildingData = new Dictionary<string, ObjectId>();
							// Cancelling the building prompt, or selecting nothing, commits the
							// still-empty transaction and leaves the loop without drawing.
							if (ProjectScopes.EntitySelectionHelper(true, out buildingData, $"Building", true, true, true).Status != PromptStatus.OK || !buildingData.Any())
							{
								acTrans.Commit();
								break;
							}
							else
							{
								var buildingBlock = acTrans.GetObject(buildingData.Values.First(), OpenMode.ForRead, true, true) as BlockReference;
								currentBaseBlockId = buildingBlock.ObjectId;
								Extents3d buildingClonedExtends = new Extents3d();
								// Bounds is taken first and then replaced by
								// GeometryExtentsBestFit. If that call throws, the exception is
								// logged and the Bounds value is kept, or default extents are used
								// if Bounds had no value.
								try { buildingClonedExtends = buildingBlock.Bounds.GetValueOrDefault(); buildingClonedExtends = buildingBlock.GeometryExtentsBestFit(); } catch (System.Exception exception) { ErrorLogger.LogException(exception); }
								// The centre is the midpoint of the extents on each axis: min
								// (0,0,0) and max (10,4,2) give (5,2,1).
								referenceCenter = new Point3d((buildingClonedExtends.MinPoint.X + (buildingClonedExtends.MaxPoint.X - buildingClonedExtends.MinPoint.X) / 2), (buildingClonedExtends.MinPoint.Y + (buildingClonedExtends.MaxPoint.Y - buildingClonedExtends.MinPoint.Y) / 2), (buildingClonedExtends.MinPoint.Z + (buildingClonedExtends.MaxPoint.Z - buildingClonedExtends.MinPoint.Z) / 2));
							}
						}
						else
						{
							// On later passes the start centre is worked out again from the block
							// reached by the previous spline.
							var currentBaseBlock = acTrans.GetObject(currentBaseBlockId, OpenMode.ForRead, true, true) as BlockReference;
							Extents3d clonedExtends = new Extents3d();
							try { clonedExtends = currentBaseBlock.Bounds.GetValueOrDefault(); clonedExtends = currentBaseBlock.GeometryExtentsBestFit(); } catch (System.Exception exception) { ErrorLogger.LogException(exception); }
							referenceCenter = new Point3d((clonedExtends.MinPoint.X + (clonedExtends.MaxPoint.X - clonedExtends.MinPoint.X) / 2), (clonedExtends.MinPoint.Y + (clonedExtends.MaxPoint.Y - clonedExtends.MinPoint.Y) / 2), (clonedExtends.MinPoint.Z + (clonedExtends.MaxPoint.Z - clonedExtends.MinPoint.Z) / 2));
						}

						Dictionary<string, ObjectId> attributedata = new Dictionary<string, ObjectId>();
						// The result is stored in the loop variable, so the while condition checks
						// this prompt.
						prSelMeetingRoomResult = ProjectScopes.EntitySelectionHelper(true, out attributedata, $"Meeting room", true, true, true);
						if (prSelMeetingRoomResult.Status != PromptStatus.OK || !attributedata.Any())
						{
							acTrans.Commit();
							break;
						}

						// Only the first selected entry is used. If it is not a BlockReference the
						// cast gives null, a later access throws, and the outer catch aborts this
						// spline while the loop keeps going.
						var currentMeetingRoomBlock = acTrans.GetObject(attributedata.Values.First(), OpenMode.ForRead, true, true) as BlockReference;
						Extents3d meetingRoomClonedExtends = new Extents3d();
						try { meetingRoomClonedExtends = currentMeetingRoomBlock.Bounds.GetValueOrDefault(); meetingRoomClonedExtends = currentMeetingRoomBlock.GeometryExtentsBestFit(); } catch (System.Exception exception) { ErrorLogger.LogException(exception); }
						double mrYCoordMid = meetingRoomClonedExtends.MinPoint.Y + (meetingRoomClonedExtends.MaxPoint.Y - meetingRoomClonedExtends.MinPoint.Y) / 2;
						double m2rXCoordMid = meetingRoomClonedExtends.MinPoint.X + (meetingRoomClonedExtends.MaxPoint.X - meetingRoomClonedExtends.MinPoint.X) / 2;
						Point3d mrCenter = new Point3d(m2rXCoordMid, mrYCoordMid, meetingRoomClonedExtends.MinPoint.Z + (meetingRoomClonedExtends.MaxPoint.Z - meetingRoomClonedExtends.MinPoint.Z) / 2);

						BlockTable bt = (BlockTable)acTrans.GetObject(acCurDb.BlockTableId,
																	 OpenMode.ForRead, false);
						BlockTableRecord btr = (BlockTableRecord)acTrans.GetObject(bt[BlockTableRecord.ModelSpace],
																	  OpenMode.ForWrite, false, true);

						// The spline's fit points are the start centre and the meeting-room
						// centre; the point named intermediatePoint has the same coordinates as
						// mrCenter, so it is the end point.
						Point3dCollection controlPoints = new Point3dCollection();
						controlPoints.Add(referenceCenter);

						// Create an intermediate 3D control point
						var xCoord = mrCenter.X;
						var yCoord = mrCenter.Y;
						var zCoord = meetingRoomClonedExtends.MinPoint.Z + (meetingRoomClonedExtends.MaxPoint.Z - meetingRoomClonedExtends.MinPoint.Z) / 2;
						Point3d intermediatePoint = new Point3d(xCoord, yCoord, zCoord);
						controlPoints.Add(intermediatePoint);


						// Define tangents for the spline
						var vectorFromCenterToMr = referenceCenter.GetVectorTo(intermediatePoint);
						Vector3d startTangent = vectorFromCenterToMr;
						// Rotating by π about Z flips X and Y, and the minus sign flips all three.
						// For example (3,4,1) becomes (-3,-4,1) and then (3,-4... no: (3,4,-1), so
						// the end tangent keeps the start tangent's plan direction and has Z
						// negated.
						Vector3d endTangent = -startTangent.RotateBy(Math.PI, new Vector3d(0, 0, 1));

						Vector3d xAxis = new Vector3d(1, 0, 0); // X-axis direction

						double angle1 = vectorFromCenterToMr.GetAngleTo(xAxis);
						double angle2 = endTangent.GetAngleTo(xAxis);

						// Apply random rotation to each vector
						Random random = new Random();

						// Generate random angles between -0.9 and 0.9 radians
						double randomAngle1 = random.NextDouble();
						// Maps NextDouble's range [0,1) onto [-0.9,0.9): 0.25 becomes 0.25*1.8-0.9
						// = -0.45 radians.
						randomAngle1 = randomAngle1 * (0.9 - (-0.9)) + (-0.9);

						double randomAngle2 = random.NextDouble();
						randomAngle2 = randomAngle2 * (0.9 - (-0.9)) + (-0.9);

						// Rotate vectors by random angles
						vectorFromCenterToMr = vectorFromCenterToMr.RotateBy(randomAngle1, new Vector3d(0, 0, 1));
						// Both tangents are turned about Z by their own random angle, so repeated
						// runs between the same blocks give different curve shapes.
						endTangent = endTangent.RotateBy(randomAngle2, new Vector3d(0, 0, 1));

						// Create the Spline
						Spline spline = new Spline(
							controlPoints,
							vectorFromCenterToMr,
							endTangent,
							2,
							2.0
						);

						List<ObjectId> damageMarkerObjectIds = new List<ObjectId>();

						if (ProjectHelper.LocalProjectFilePath != null)
						{
							// The layer comes from the project settings and is applied only when a
							// project is open; the colour index is the drawing's current colour.
							acTrans.AssignLayerAndColorToEntity(ref acCurDb, ref spline, SettingsHelper.CurrentProjectSettings.PlineComponentLayer, acCurDb.Cecolor.ColorIndex);
						}

						long currentDamagetmemorymarkerBlockReference1Ticks = 0;
						long currentDamagetmemorymarkerBlockReference2Ticks = 0;
						long currentModificationTicks = 0;

						Stopwatch timerCreation = Stopwatch.StartNew();
						// The base-block marker is requested before the meeting-room marker, so if
						// each call returns one id, index 0 belongs to the start and index 1 to
						// the end. The spline is passed by ref and is not yet in the database.
						damageMarkerObjectIds.AddRange(acTrans.CreateDamageMarker(currentBaseBlockId, ref spline));
						damageMarkerObjectIds.AddRange(acTrans.CreateDamageMarker(currentMeetingRoomBlock.ObjectId, ref spline));
						// The elapsed tick counts are converted with StopwatchTicksToMs only for
						// the log line after commit.
						currentDamagetmemorymarkerBlockReference1Ticks = timerCreation.ElapsedTicks;

						if (damageMarkerObjectIds.Any())
						{
							splines.AddRange(damageMarkerObjectIds);
						}
						Stopwatch timerAddNewLy = Stopwatch.StartNew();
						btr.AppendEntity(spline);
						acTrans.AddNewlyCreatedDBObject(spline, true);
						CircuitLayout.AddStyleSetting(spline, acTrans);

						// The type is set after the spline has been appended to model space.
						spline.Type = SplineType.ControlPoints;
						// With fewer than two marker ids the spline is still saved, but it gets no
						// segment record.
						if (damageMarkerObjectIds.Count >= 2)
						{
							var setting = new XRecordSegmentInfo();
							setting.EntityHandle1 = damageMarkerObjectIds[0].Handle.ToString();
							setting.EntityHandle2 = damageMarkerObjectIds[1].Handle.ToString();
							setting.OriginalHandle = spline.Handle.ToString();
							setting.OriginalDrawingId = LayoutCache.CurrentId;

							// Stores the segment record on the spline under the spline
							// segment-info key. It is passed to LayoutBuilder.SaveDrawnSegment
							// only when a project is open.
							XRecordHelper.AddXRecordSetting<XRecordSegmentInfo>(spline, acCurDb, acTrans, setting, Constants.CanERISCustom.Constants.SplineConstants.ESplineSegmentInfo);
							if (ProjectHelper.LocalProjectFilePath != null)
								LayoutBuilder.SaveDrawnSegment(spline, setting.EntityHandle1, setting.EntityHandle2);
						}

						splines.Add(spline.ObjectId);
						currentDamagetmemorymarkerBlockReference2Ticks = timerAddNewLy.ElapsedTicks;
						// Moving the chain forward happens only on a pass that reaches this point;
						// if the pass throws, the next spline starts again from the old base.
						currentBaseBlockId = currentMeetingRoomBlock.ObjectId;
						Stopwatch timerOther = Stopwatch.StartNew();
						acTrans.Commit();
						currentModificationTicks = timerOther.ElapsedTicks;
						Log.Information("currentDamagetmemorymarkerBlockReference1Ticks: {0}, currentDamagetmemorymarkerBlockReference2Ticks: {1}, currentModificationTicks: {2}", StopwatchTicksToMs(currentDamagetmemorymarkerBlockReference1Ticks), StopwatchTicksToMs(currentDamagetmemorymarkerBlockReference2Ticks), StopwatchTicksToMs(currentModificationTicks));

					}
					catch (System.Exception ex)
					{
						ErrorLogger.LogException(ex);
						// Aborting throws away this pass's spline and markers, but their ids may
						// already be in splines from AddRange above.
						acTrans.Abort();
					}
					finally
					{
						acTrans.Dispose();
					}
				}
			}

			// Runs after the document lock is released. The progress dialog wraps the call but is
			// never shown here.
			if (ProjectHelper.LocalProjectFilePath != null)
			{
				Stopwatch timerSplineStyling = Stopwatch.StartNew();
				using (var progressDialog = new JalnenexProgressDialog())
				{
					LayoutCache.ManageObjectIds(splines);
				}
				Log.Information("ManageObjectIds: {0}, Count: {1}", timerSplineStyling.ElapsedMilliseconds, splines.Count);
			}
		}

		[Autodesk.AutoCAD.Runtime.CommandMethod("atspline")]
		[LogCommand]
		public void atspline()
		{
			if (!EnsureLicensed())
			{
				return;
			}

			List<ObjectId> splines = new List<ObjectId>();

			Document acDoc = Application.DocumentManager.MdiActiveDocument;
			if (acDoc == null)
				return;
			using (acDoc.LockDocument())
			{
				_ = LayoutCache.CurrentId;
				Matrix3d acWcsToUserCoordMat = acDoc.Editor.CurrentUserCoordinateSystem;

				// AllowNone lets the user press Enter, which returns a status other than OK and
				// ends the loop.
				PromptPointOptions ptOpts = new PromptPointOptions(
												StringNamesHelper.SelectPoint)
				{
					AllowNone = true,
					UseBasePoint = false
				};

				PromptPointResult prPointResult = null;
				do
				{
					// Each accepted point starts a new spline; the first non-OK result exits
					// before a transaction is opened.
					prPointResult = acDoc.Editor.GetPoint(ptOpts);
					if (prPointResult.Status != PromptStatus.OK)
					{
						break;
					}
					// GetPoint returns coordinates in the current UCS; transforming by
					// CurrentUserCoordinateSystem turns them into world coordinates before the jig
					// uses them.
					var jalnenexSplineHelper = new PointSequenceJig(prPointResult.Value.TransformBy(acWcsToUserCoordMat));
					jalnenexSplineHelper.AddInitialPoints();
					// Built before the transaction starts, using chord knot parameterisation,
					// degree 3 and zero fit tolerance, so the curve passes through every jig
					// point.
					Spline spline = new Spline(jalnenexSplineHelper.GetAllSplinePoints(), KnotParameterizationEnum.Chord, 3, 0.0);

					Database acCurDb = acDoc.Database;
					Transaction acTrans = acCurDb.TransactionManager.StartTransaction();
					try
					{
						BlockTable acBlkTbl;
						acBlkTbl = acTrans.GetObject(acCurDb.BlockTableId,
													 OpenMode.ForRead, false) as BlockTable;

						BlockTableRecord acBlkTblRec;
						acBlkTblRec = acTrans.GetObject(acBlkTbl[BlockTableRecord.ModelSpace],
													  OpenMode.ForWrite, false, true) as BlockTableRecord;

						if (ProjectHelper.LocalProjectFilePath != null)
						{
							acTrans.AssignLayerAndColorToEntity(ref acCurDb, ref spline, SettingsHelper.CurrentProjectSettings.PlineComponentLayer, acCurDb.Cecolor.ColorIndex);
						}

						List<ObjectId> damageMarkerObjectIds = new List<ObjectId>();
						int errorCount = 0;
						System.Exception innerException = null;
						string recentHandleId = null;
						// Tries every model-space entity as a marker target. Scanning stops early
						// once CanCreateDamageMarker rejects the spline, which CreateDamageMarker
						// receives by ref and may replace.
						foreach (ObjectId newKey in acBlkTblRec)
						{
							if (!GeometryHelpers2.CanCreateDamageMarker(spline))
							{
								break;
							}
							try
							{
								damageMarkerObjectIds.AddRange(acTrans.CreateDamageMarker(newKey, ref spline));
							}
							catch (System.Exception exception)
							{
								// A failure on one entity does not stop the scan. Every failure is
								// counted, but only the first exception and its entity handle are
								// kept for the single log entry below.
								if (errorCount++ == 0)
								{
									innerException = exception;
									recentHandleId = newKey.Handle.ToString();
								}
							}
						}
						if (errorCount > 0)
						{
							Log.Error(innerException, "{0} exceptions found. Most recent != Null: {1}", errorCount, recentHandleId);
						}

						if (damageMarkerObjectIds.Any())
						{
							splines.AddRange(damageMarkerObjectIds);
						}

						//Add the new object to the block table record and the transaction
						acBlkTblRec.AppendEntity(spline);
						acTrans.AddNewlyCreatedDBObject(spline, true);
						CircuitLayout.AddStyleSetting(spline, acTrans);

						spline.Type = SplineType.ControlPoints;
						// Same rule as the quick command: the first two marker ids become the
						// segment's two end handles.
						if (damageMarkerObjectIds.Count >= 2)
						{
							var setting = new XRecordSegmentInfo();
							setting.EntityHandle1 = damageMarkerObjectIds[0].Handle.ToString();
							setting.EntityHandle2 = damageMarkerObjectIds[1].Handle.ToString();
							setting.OriginalHandle = spline.Handle.ToString();
							setting.OriginalDrawingId = LayoutCache.CurrentId;

							XRecordHelper.AddXRecordSetting<XRecordSegmentInfo>(spline, acCurDb, acTrans, setting, Constants.CanERISCustom.Constants.SplineConstants.ESplineSegmentInfo);
							if (ProjectHelper.LocalProjectFilePath != null)
								LayoutBuilder.SaveDrawnSegment(spline, setting.EntityHandle1, setting.EntityHandle2);
						}

						splines.Add(spline.ObjectId);
						acTrans.Commit();
					}
					catch (System.Exception ex)
					{
						ErrorLogger.LogException(ex);
						// Only this spline is rolled back; the loop still asks for the next start
						// point.
						acTrans.Abort();
					}
					finally
					{
						acTrans.Dispose();
					}
				} while (prPointResult != null && prPointResult.Status == PromptStatus.OK);
			}

			// Runs once for all splines drawn in this command, after the lock is released.
			if (ProjectHelper.LocalProjectFilePath != null)
			{
				using (var progressDialog = new JalnenexProgressDialog())
				{
					LayoutCache.ManageObjectIds(splines);
				}
			}
		}
		#region auxilliaries
		[Autodesk.AutoCAD.Runtime.CommandMethod("atview_entity_properties", CommandFlags.UsePickSet | CommandFlags.Redraw)]
		[LogCommand]
		public void atview_entity_properties()
		{
			// No licence check or selection handling happens here; everything depends on
			// atset_entity_properties.
			atset_entity_properties();
		}

		[Autodesk.AutoCAD.Runtime.CommandMethod("atatt_visibility")]
		[LogCommand]
		public void atatt_visibility()
		{
			if (!EnsureLicensed())
			{
				return;
			}

			// With no project file path set, the command does nothing.
			if (ProjectHelper.LocalProjectFilePath != null)
			{
				var attributeVisibilityEditor = new AttributeVisibilityEditor();
				// ShowDialog returns a nullable bool; closing the dialog or cancelling gives false
				// or null, and nothing is updated.
				if (attributeVisibilityEditor.ShowDialog().GetValueOrDefault())
				{
					using (var progressDialog = new JalnenexProgressDialog())
					{
						progressDialog.Show();
						// A single-step progress bar: the maximum is 1 and the value moves up
						// once, after the update finishes.
						progressDialog.Maximum = 1;
						progressDialog.Line1 = StringNamesHelper.UPDATING_ATTRIBUTES_INFO;
						LayoutCache.UpdateExistingBestFitBlockReferences(false, progressDialog, false, false);
						progressDialog.Value += 1;
					}
				}
			}
		}

		[Autodesk.AutoCAD.Runtime.CommandMethod("atclear_entity_properties", CommandFlags.UsePickSet | CommandFlags.Redraw)]
		[LogCommand]
		public void atclear_entity_properties()
		{
			if (!EnsureLicensed())
			{
				return;
			}

			// Style information is cleared only when a project is open; otherwise the command ends
			// silently.
			if (ProjectHelper.LocalProjectFilePath != null)
			{
				DeviceDataService.ClearStyleInformation();
			}
		}
		#endregion
	}
}
