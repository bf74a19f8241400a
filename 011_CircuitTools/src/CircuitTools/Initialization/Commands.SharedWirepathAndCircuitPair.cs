/*
 * Two AutoCAD commands that act on the active drawing of an open project. The first repeats a
 * keyword prompt so the user can edit three edge-layout settings. On Run it first erases the
 * drawing's existing virtual segments under circuit locks. It then runs a two-step cleanup behind
 * a progress dialog, builds a layout graph from locally loaded connections and runs edge layout to
 * produce shared path points, which can then be assigned to connections. The second links the
 * drawing's existing segments to the current circuit as virtual previous-segment rows in the
 * working database, redraws virtual cables from the saved rows, and selects those segments.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Exception = System.Exception;
using SytaRa.Logging;
using CircuitTools.Data;
using jalnenex.Dialogs;
using CircuitTools.Graphing;
using CircuitTools.Logging;
using jalnenex.projectdb;
using jalnenex.workingdb;
using zalrora.Helpers;
using zalrora.Helpers.CircuitLines;
using zalrora.Runtime;
using zalrora.Settings;
using AlriMex.Infrastructure.Database;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using zaldaNia.Layout.Graph;
using jalnenex.Data;

namespace CircuitTools.Initialization;

public partial class Commands
{
	/// <summary>
	/// The Session flag runs the command in application context, which is why the Run branch locks
	/// the document itself before changing entities.
	/// </summary>
	[CommandMethod("atauto_draw_shared_wirepath", CommandFlags.Session | CommandFlags.UsePickSet)]
	[LogCommand]
	public void atauto_draw_shared_wirepath()
	{
		try
		{
			if (EnsureLicensed())
			{
				if (Project.ProjectHelper.LocalProjectFilePath == null)
				{
					Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowAlertDialog("Please open a project first.");
				}
				else
				{
					var acDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
					if (acDoc != null)
					{
						var db = acDoc.Database;
						var ed = acDoc.Editor;
						// The current drawing id is captured once here and used later both for
						// acquiring circuit locks and for loading segments.
						var p_circuitDbId = LayoutCache.CurrentId;
						// This stays null unless the Run branch acquires locks, and it is passed
						// as null to the connection check on every other path.
						HashSet<Guid> lockedCircuitIds = null;
						PromptResult pKeyRes;

						// Only MaxDur, REroute and SPline loop back to the prompt. Run, Settings,
						// Default and Exit break out, and a cancelled or failed prompt ends the
						// command.
						while (true)
						{
							var pKeyOpts = new PromptKeywordOptions("\nEnter an option")
							{
								AppendKeywordsToMessage = true,
							};

							pKeyOpts.Keywords.Add("Run");
							pKeyOpts.Keywords.Add("MaxDur");
							pKeyOpts.Keywords.Add("REroute");
							pKeyOpts.Keywords.Add("SPline");
							pKeyOpts.Keywords.Add("Settings");
							pKeyOpts.Keywords.Add("Default");
							pKeyOpts.Keywords.Add("Exit");

							pKeyRes = ed.GetKeywords(pKeyOpts);

							if (pKeyRes.Status != PromptStatus.OK)
							{
								return;
							}

							if (string.Equals(pKeyRes.StringResult, "maxdur", StringComparison.OrdinalIgnoreCase))
							{
								// The value must be between 0 and 1800. Only an OK result
								// overwrites the project setting, so any other status leaves the
								// old value in place.
								var opt = new PromptIntegerOptions("Wirepath job Max Duration")
								{
									AppendKeywordsToMessage = true,
									AllowArbitraryInput = false,
									AllowNegative = false,
									AllowNone = true,
									AllowZero = true,
									DefaultValue = SettingsHelper.CurrentProjectSettings.EdgeLayoutMaximumDuration,
									UseDefaultValue = true,
									LowerLimit = 0,
									UpperLimit = 1800,
								};

								var res = ed.GetInteger(opt);

								if (res.Status == PromptStatus.OK)
								{
									SettingsHelper.CurrentProjectSettings.EdgeLayoutMaximumDuration = res.Value;
								}
							}
							else if (string.Equals(pKeyRes.StringResult, "reroute", StringComparison.OrdinalIgnoreCase))
							{
								// Limits of 0 and 1 restrict this setting, like the spline one
								// below, to an on/off integer.
								var opt = new PromptIntegerOptions("Wirepath job Reroute paths")
								{
									AppendKeywordsToMessage = true,
									AllowArbitraryInput = false,
									AllowNegative = false,
									AllowNone = true,
									AllowZero = true,
									DefaultValue = SettingsHelper.CurrentProjectSettings.EdgeLayoutReroutePaths,
									UseDefaultValue = true,
									LowerLimit = 0,
									UpperLimit = 1,
								};

								var res = ed.GetInteger(opt);

								if (res.Status == PromptStatus.OK)
								{
									SettingsHelper.CurrentProjectSettings.EdgeLayoutReroutePaths = res.Value;
								}
							}
							else if (string.Equals(pKeyRes.StringResult, "spline", StringComparison.OrdinalIgnoreCase))
							{
								var opt = new PromptIntegerOptions("Wirepath job Spline wire path")
								{
									AppendKeywordsToMessage = true,
									AllowArbitraryInput = false,
									AllowNegative = false,
									AllowNone = true,
									AllowZero = true,
									DefaultValue = SettingsHelper.CurrentProjectSettings.EdgeLayoutSpline,
									UseDefaultValue = true,
									LowerLimit = 0,
									UpperLimit = 1,
								};

								var res = ed.GetInteger(opt);

								if (res.Status == PromptStatus.OK)
								{
									SettingsHelper.CurrentProjectSettings.EdgeLayoutSpline = res.Value;
								}
							}
							else
							{
								break;
							}
						}

						// Exit leaves the command before any cleanup or generation happens.
						if (string.Equals(pKeyRes.StringResult, "Exit", StringComparison.OrdinalIgnoreCase))
						{
							return;
						}

						// Existing virtual routes are removed only for Run. Other keywords except
						// Exit go straight on to generation without this step.
						if (string.Equals(pKeyRes.StringResult, "Run", StringComparison.OrdinalIgnoreCase))
						{
							using (var wdb = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName)))
							{
								wdb.SetContextTimeout(TimeoutType.Long);

								// If the current drawing is not among the known drawing ids, the
								// command ends silently with no alert.
								if (!LayoutCache.GetDrawingIds().Any(x => x == LayoutCache.CurrentId))
								{
									return;
								}

								// A null result means the locks could not be taken, and the
								// command stops before any entity is erased.
								var circuitIds = EntityIndex.TryAcquireCircuitLocks(p_circuitDbId);

								if (circuitIds == null)
								{
									return;
								}

								lockedCircuitIds = circuitIds;

								using (var dl = acDoc.LockDocument())
								{
									// The first tuple item maps segments to drawing ObjectIds for
									// erasing, and the second is passed on to clear the same
									// segments in the working database.
									var (existingVirtDbIds, localVirtualSegments, _) = SelectionHelpers.LoadExistingVirtualSegments(p_circuitDbId, circuitIds);

									using (var tr = db.TransactionManager.StartTransaction())
									{
										try
										{
											foreach (var dbId in existingVirtDbIds.Values)
											{
												try
												{
													// Opening with erased and locked-layer objects
													// allowed lets the erase reach every id. Each
													// failure is logged on its own, so one bad object
													// does not stop the rest from being erased.
													var dbObj = tr.GetObject(dbId, OpenMode.ForWrite, true, true);

													if (!dbObj.IsErased)
													{
														dbObj.Erase(true);
													}
												}
												catch (Exception ex)
												{
													ErrorLogger.LogException(ex, string.Empty, "Multilegs");
												}
											}

											// Finally commit the transaction to save the changes
											tr.Commit();

											// clear virtual paths in work db to mark as deleted.
											wdb.ClearVirtualSegments(p_circuitDbId, localVirtualSegments);
										}
										catch (Exception ex)
										{
											// The working-database clear comes after Commit, so it
											// runs only once the drawing erasures are saved; any
											// exception in this block is logged and then Abort is
											// called.
											ErrorLogger.LogException(ex, string.Empty, "Multilegs");

											// On exception of rollback, undo all of the changes within this transaction
											tr.Abort();
										}
									}
								}
							}
						}

						using (var pd = new JalnenexProgressDialog())
						{
							pd.Show();

							// The maximum of 2 matches the two increments below: loading
							// validation tables, then the shared-path cleanup.
							pd.Maximum = 2;

							string cancelledLabel;

							pd.Line1 = cancelledLabel = global::CircuitTools.Initialization.ForceStaticConstructorsInvocation.Construct_aUnCdsdgwcs();

							var connsTblRecords = LayoutCache.GetEntityValidationTables(pd);

							pd.Value++;

							pd.Line1 = cancelledLabel = global::CircuitTools.Initialization.ForceStaticConstructorsInvocation.Construct_aUf48b0mvbPjv();

							connsTblRecords.GenerateSharedWirePathsCleanUp(pd, false);

							pd.Value++;
						}

						// collect all DbIds of locally loaded connections.
						var localConnections = ProjectScopes.LoadConnections(default, false);

						// A null or empty connection list shows an alert and ends the command
						// before any graph is built.
						if ((localConnections == null) || (localConnections.Count == 0))
						{
							Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowAlertDialog("No connection is found in this document. Generation failed.");
							return;
						}

						var layoutGraph = new LayoutGraph();
						// The graph and its data provider are passed by ref to the helpers below,
						// which fill them with nodes and edges.
						var layoutDataProvider = new GraphDataProviderHelper(ref layoutGraph);

						// create all nodes.
						ProjectCacheLookups.CreateLayoutGraph(localConnections, out var nodesMap, out var edgesMap, ref layoutGraph, ref layoutDataProvider, true, true);

						// Without nodes there is nothing to lay out, so the command stops with an
						// alert.
						if ((nodesMap == null) || (nodesMap.Count == 0))
						{
							Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowAlertDialog("Failed to create layout group.");
							return;
						}

						// create all edges and initialize edge and node type values.

						// load all distinct segment nodes which has connection to the local connections
						HashSet<Leg> connectedExistingSegments;

						using (var wdb = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName)))
						{
							wdb.SetContextTimeout(TimeoutType.Long);

							// Connected segments are read in a short-lived context that is
							// disposed before the graph work starts.
							connectedExistingSegments = SelectionHelpers.LoadConnectedExistingSegments(wdb, p_circuitDbId, SelectionHelpers.LoadCircuitSegmentIds(wdb, null));
						}

						ProjectCacheLookups.CreateEdgesAndInitNodeEdgeTypes(nodesMap, edgesMap, ref layoutGraph, true, true, ref layoutDataProvider, default, connectedExistingSegments);

						// validate all connection nodes if they are linked.
						if (layoutGraph.IsConnectionCircuitDrawn(layoutDataProvider, nodesMap, edgesMap, lockedCircuitIds))
						{
							// Edge layout runs only if the connection check passes, and path
							// points are retrieved only if the layout reports success.
							if (GraphLayoutHelper.RunEdgeLayout(ref layoutGraph, ref layoutDataProvider, nodesMap, default, null, edgesMap))
							{
								// generate edges through yFile library
								layoutGraph.RetrieveSharedPathPoints(nodesMap, edgesMap, false, false, false, true);

								// Answering Yes hands off to atupdate_all_circuit_paths, while No
								// keeps the generated shared path without assigning it.
								var messageBoxResult = WindowHelper.ShowMessageBox("The shared path for this drawing has been generated.\n" + "\n" + "Do you want to assign path to local connections?", "Assign Wirepath", MessageBoxButton.YesNo, MessageBoxImage.Information);

								if (messageBoxResult == MessageBoxResult.Yes)
								{
									atupdate_all_circuit_paths();
								}
							}
						}
					}
				}
			}
		}
		catch (Exception ex)
		{
			// Any exception escaping the command is logged under "Wirepath" and shown to the user
			// with its message.
			ErrorLogger.LogException(ex, string.Empty, "Wirepath");

			Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowAlertDialog("Failed to correct the error." + ex.Message);
		}
	}

	[CommandMethod("atadd_circuit_pair", CommandFlags.Session | CommandFlags.UsePickSet | CommandFlags.Redraw)]
	[LogCommand]
	public void atadd_circuit_pair()
	{
		// The start message is written before the license and project checks, so it appears even
		// when the command then returns silently.
		Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(System.Environment.NewLine + "Initiating command `atadd_circuit_pair`." + System.Environment.NewLine);
		if (EnsureLicensed())
		{

			if (Project.ProjectHelper.LocalProjectFilePath == null)
			{
				return;
			}

			// With no current circuit the command returns silently, and it does the same below
			// when that circuit has no row in the working database.
			if (StaticRuntimeVars.CurrentCircuitId == Guid.Empty)
			{
				return;
			}

			using (var wdb = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName)))
			{
				wdb.SetContextTimeout(TimeoutType.Long);

				if (!wdb.Circuits.Any(x => x.CircuitId == StaticRuntimeVars.CurrentCircuitId))
				{
					return;
				}
			}

			// Keys of matchingDbIds are drawing handles matched against DwgHandle below, and its
			// values are the ObjectIds that are selected at the end.
			ProjectScopes.GetLocalCableDbIdsFromWorkSpace(false, out var matchingDbIds, null, true, false, false);

			if (matchingDbIds.Any() == false)
			{
				WindowHelper.ShowMessageBox("No existing segment found in this drawing.", "FireCAD", MessageBoxButton.OK, MessageBoxImage.Warning);
				return;
			}

			using (var wdb = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName)))
			{
				wdb.SetContextTimeout(TimeoutType.Long);

				// Loading the drawing's segment rows once lets each lookup below search the
				// in-memory Local set instead of querying per handle.
				wdb.SegmentTables.Where(x => x.DrawingId == LayoutCache.CurrentId).Load();

				var newCircuitSegments = new List<PreviousSegmentsTable>();

				foreach (var segment in matchingDbIds.Keys)
				{
					// Handles with no segment row in this drawing are skipped and add no row.
					var instance = wdb.SegmentTables.Local.FirstOrDefault(x => x.DwgHandle == segment);

					if (instance != null)
					{
						// Each new row gets a fresh Id, a default device id and IsVirtual set,
						// tying the segment to the current circuit.
						newCircuitSegments.Add(new PreviousSegmentsTable
						{
							CircuitDeviceId = default,
							CircuitId = StaticRuntimeVars.CurrentCircuitId,
							SegmentId = instance.SegmentId,
							IsVirtual = true,
							Id = Guid.NewGuid()
						});
					}
				}

				wdb.PreviousSegmentsTables.AddRange(newCircuitSegments);

				// When no handle matched, nothing is saved and no virtual cables are redrawn.
				if (wdb.ChangeTracker.HasChanges())
				{
					wdb.SaveChanges();

					using (var progress = new JalnenexProgressDialog())
					{
						progress.Show();

						progress.Maximum = 1;

						// Drawing is skipped if the user has already cancelled the dialog.
						if (!progress.HasUserCancelled)
						{
							string cancelledLabel;

							progress.Line1 = cancelledLabel = global::CircuitTools.Initialization.ForceStaticConstructorsInvocation.Construct_aUCdecdebmc();

							LayoutCache.DrawVirtualCablesFromLastSavedPreviousSegments(false, null, false, progress, null);
							progress.Value++;
						}
					}
				}

				if (matchingDbIds.Any())
				{
					// The matched segments are left selected, whether or not any rows were saved.
					Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager?.MdiActiveDocument?.Editor?.SetImpliedSelection(matchingDbIds.Values.ToArray());
				}
			}
		}
	}
}
