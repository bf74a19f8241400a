/*
 * Draws polylines in model space and links each one to the block references it crosses. One
 * command builds a polyline point by point with a jig. The other chains segments from the centre
 * of one picked block to the centre of the next, and each new segment starts at the previous
 * target. In both commands every finished polyline gets its layer prepared, is tested for
 * intersections, and is appended inside its own transaction; when at least two blocks are hit, it
 * is tagged with a segment record naming the first two. The ids of all polylines and hit blocks
 * accumulate across the command and go to ProcessObjectIds once, after the document lock is
 * released, and only when a local project file is set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Media;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using jalnenex.Dialogs;
using CircuitTools.Project;
using zalrora.Settings;
using zalrora;
using SytaRa.Logging;
using BelveTix;
using CircuitTools.Logging;
using amtsdata;
using PolyJig = FilletPathJig;

namespace CircuitTools.Initialization
{
    public partial class Commands
    {
        /// <summary>
        /// Puts blockReference on the device's default layer, creating that layer if it is absent.
        /// It falls back to the database's current layer when the normalized name is empty or the
        /// layer table could not be read. It must run inside an open transaction, because the layer
        /// table and the new record are opened through it.
        /// </summary>
        private static void EnsureDeviceLayer(Autodesk.AutoCAD.DatabaseServices.Database db, Transaction transaction, jalnenex.workingdb.DeviceTable deviceTableEntry, Autodesk.AutoCAD.DatabaseServices.BlockReference blockReference)
        {
            Autodesk.AutoCAD.DatabaseServices.LayerTable layerTable =
                transaction.GetObject(db.LayerTableId, OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.LayerTable;
            Autodesk.AutoCAD.DatabaseServices.LayerTableRecord layerTableRecord;
            Autodesk.AutoCAD.DatabaseServices.ObjectId objectId = Autodesk.AutoCAD.DatabaseServices.ObjectId.Null;
            //Layer zuweisen
            if (!string.IsNullOrEmpty(NormalizeSymbolName(deviceTableEntry.DefaultLayer)) &&
                layerTable != null)
            {
                // Only a missing layer is created and coloured; an existing layer keeps its own
                // colour and is only looked up further down.
                if (!layerTable.Has(NormalizeSymbolName(deviceTableEntry.DefaultLayer)))
                {
                    layerTableRecord = new Autodesk.AutoCAD.DatabaseServices.LayerTableRecord
                    {
                        Name = NormalizeSymbolName(deviceTableEntry.DefaultLayer)
                    };
                    //db.Layertableid darf nicht gesetzt sein daher Upgrade
                    if (!layerTable.IsWriteEnabled)
                    {
                        // The table arrives open ForRead, and Add needs write access, so it is
                        // upgraded here and downgraded again right after the record is registered.
                        layerTable.UpgradeOpen();
                    }

                    layerTable.Add(layerTableRecord);
                    // Registering the record with the transaction makes it commit or roll back
                    // with everything else; the record itself stays open for write, which is why
                    // its colour can still be set below.
                    transaction.AddNewlyCreatedDBObject(layerTableRecord, true);
                    if (layerTable.IsWriteEnabled)
                    {
                        layerTable.DowngradeOpen();
                    }
                    if (deviceTableEntry.DefaultColor.HasValue)
                    {
                        // DefaultColor holds the RGB value as a number (0xRRGGBB); its red, green
                        // and blue bytes are taken from it directly.
                        long rgbValue = deviceTableEntry.DefaultColor.Value;
                        // Casting to byte keeps only the lowest eight bits of each shift, e.g.
                        // 0x12AB34 gives 0x12, then 0x12AB cut to 0xAB, then 0x34.
                        System.Windows.Media.Color? mediaColor = System.Windows.Media.Color.FromRgb((byte)(rgbValue >> 16),
                            (byte)(rgbValue >> 8), (byte)rgbValue);
                        // The project setting chooses between an indexed colour matched to the RGB
                        // value and a true colour that keeps the RGB value exactly.
                        if (!SettingsHelper.CurrentProjectSettings.UseTrueColorForDeviceLayers)
                        {
                                // ColorIndex of an RGB colour yields the ACI index AutoCAD matches
                                // to it; the layer then stores only that index, with
                                // ColorMethod.ByAci.
                                short aciColor = Autodesk.AutoCAD.Colors.Color.FromRgb(mediaColor.GetValueOrDefault().R, mediaColor.GetValueOrDefault().G,
                                    mediaColor.GetValueOrDefault().B).ColorIndex;
                                layerTableRecord.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(ColorMethod.ByAci, aciColor);
                        }
                        else
                        {
                            layerTableRecord.Color = Autodesk.AutoCAD.Colors.Color.FromColor(mediaColor.GetValueOrDefault());
                        }
                    }
                    //Es kann niemalsder DowngradeOpen erfolgen, wenn bereits ein folgender UpgradeOpen gestartet ist
                    if (layerTableRecord.IsWriteEnabled)
                    {
                        // The record is downgraded only after its colour is written, since
                        // assigning Color needs write access.
                        layerTableRecord.DowngradeOpen();
                    }
                }

                // The lookup by name runs for new and existing layers alike, so objectId ends up
                // as the id of the layer just created or found.
                objectId = layerTable[NormalizeSymbolName(deviceTableEntry.DefaultLayer)];
            }
            else
            {
                // With no usable layer name, the block simply lands on whatever layer is current
                // in the drawing.
                objectId = db.Clayer;
            }
            blockReference.SetLayerId(objectId, true);
        }

        /// <summary>
        /// The outer loop asks for start points until the user presses Enter or cancels; each
        /// accepted start point begins a new polyline that is finished with the jig and written in
        /// its own transaction.
        /// </summary>
        [CommandMethod("atpoly")]
        [CircuitTools.Logging.LogCommand]
        public void atpoly()
        {
            if(!EnsureLicensed()){ return;}
            List<ObjectId> newEntityLists = new List<ObjectId>();
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                return;
            }

            using (doc.LockDocument())
            {
                Autodesk.AutoCAD.EditorInput.Editor ed = doc.Editor;
                _ = LayoutCache.CurrentId;
                // The UCS matrix is read once. GetPoint returns UCS coordinates, so the start
                // point is transformed to world coordinates before the jig receives it.
                Matrix3d ucs = ed.CurrentUserCoordinateSystem;
                Autodesk.AutoCAD.DatabaseServices.Database db;
                Transaction trans;
                // AllowNone lets Enter end the outer loop with PromptStatus.None instead of
                // insisting on a point.
                PromptPointOptions ppo = new PromptPointOptions(GlobalConstants.StrPressUntilDone)
                {
                    AllowNone = true,
                    UseBasePoint = false
                };
                
                PromptPointResult ppr = null;
                do
                {
                    ppr = ed.GetPoint(ppo);
                    if (ppr.Status == PromptStatus.OK)
                    {
                        PolyJig myPolyJig = new PolyJig(ucs, ppr.Value.TransformBy(ucs));
                        bool bWiederholen = false;
                        bool bAusWiederholen = false;
                        bool bAbbruch = false;
                        do
                        {
                            // The drag result steers the inner loop. OK adds the dragged point,
                            // Keyword converts the current point when AktuellerWert() returns
                            // true, and None (Enter) finishes the polyline. Cancel or any other
                            // status leaves the loop without bAbbruch, so the polyline is dropped
                            // and the outer loop asks for a new start point.
                            var resultDrag = ed.Drag(myPolyJig);
                            bWiederholen = resultDrag.Status == PromptStatus.OK;
                            if (bWiederholen)
                            {
                                myPolyJig.AddOfAktuellesPunkt();

                            }

                            bAusWiederholen = resultDrag.Status == PromptStatus.Keyword;
                            if (bAusWiederholen && myPolyJig.AktuellerWert())
                            {
                                myPolyJig.PunktKonvertieren();
                            }

                            bAbbruch = resultDrag.Status == PromptStatus.None;
                        } while ((bWiederholen || bAusWiederholen) && !bAbbruch);
                        if (bAbbruch)
                        {
                            Polyline polytrail = myPolyJig.Polytrail;
                            // A trail with fewer than two vertices is not a line, so nothing is
                            // written for it.
                            if (polytrail != null && polytrail.NumberOfVertices > 1)
                            {
                                db = doc.Database;
                                using (trans = db.TransactionManager.StartTransaction())
                                {
                                    try
                                    {
                                        BlockTable bt =
                                            trans.GetObject(db.BlockTableId, OpenMode.ForRead, false) as BlockTable;
                                        // Model space is opened for write even on a locked layer
                                        // (fourth argument), because the polyline is appended to
                                        // it below.
                                        BlockTableRecord btr = trans.GetObject(bt[BlockTableRecord.ModelSpace],
                                            OpenMode.ForWrite, false, true) as BlockTableRecord;
                                        var detectedEnts = new List<ObjectId>();
                                        //10.4 die Layer müssen vorbereitet werden:
                                        if (ProjectHelper.LocalProjectFilePath != null)
                                        {
                                            // The polyline is passed by ref here and to
                                            // PolyIntersectBrowser, so later steps use whatever
                                            // instance those calls leave in polytrail. Layer
                                            // preparation runs only with a local project file,
                                            // using the project's layer setting and the current
                                            // colour index.
                                            WirePathLayers.PruefePlineLayer(trans, ref db, ref polytrail,
                                                SettingsHelper.CurrentProjectSettings
                                                    .PlineComponentLayer, db.Cecolor.ColorIndex);
                                        }
                                        int anzahlEintraege = 0;
                                        // The vertex count is checked again because the call above
                                        // may have replaced polytrail.
                                        if (polytrail.NumberOfVertices > 1)
                                        {
                                            Stopwatch stopWatch7 = Stopwatch.StartNew();
                                            // Every block id in this dictionary is tested against
                                            // the polyline, and hits accumulate in detectedEnts in
                                            // dictionary order; the first two hits therefore come
                                            // from whichever blocks appear first there.
                                            Dictionary<string, ObjectId> elementsDictionary =
                                                ProjectScopes.CreateDeviceslock();
                                            long stopNow7 = stopWatch7.ElapsedTicks;
                                            Stopwatch stopWatch = Stopwatch.StartNew();
                                            foreach (ObjectId objectId in elementsDictionary.Values)
                                            {
                                                anzahlEintraege++;
                                                try
                                                {
                                                    detectedEnts.AddRange(GeometryHelpers2
                                                        .PolyIntersectBrowser(trans, objectId, ref polytrail, false));
                                                }
                                                catch (System.Exception e)
                                                {
                                                    // A failure on one block is logged and skipped, so
                                                    // the remaining blocks are still tested.
                                                    ErrorLogger.LogException(e, string.Empty,
                                                        GlobalConstants.LogModuleProject,
                                                        GlobalConstants.LogCategoryCommands, 10089);
                                                }
                                            }

                                            long stopNow = stopWatch.ElapsedTicks;
                                        }

                                        if (detectedEnts.Any())
                                        {
                                            newEntityLists.AddRange(detectedEnts);
                                        }

                                        Stopwatch stopWatch2 = Stopwatch.StartNew();
                                        // The polyline becomes a database object only here; its
                                        // handle, read below, requires it to be appended first.
                                        btr.AppendEntity(polytrail);
                                        trans.AddNewlyCreatedDBObject(polytrail, true);
                                        // This is called after appending, so it receives a
                                        // polyline that is already in the database and the
                                        // transaction.
                                        CircuitLayout.POLYWRITEOVERRIDE(polytrail, trans);
                                        // A segment record needs two ends. With three or more hits
                                        // only the first two are stored; with fewer, no record is
                                        // written.
                                        if (detectedEnts.Count >= 2)
                                        {
                                            BelveTix.AutocadDrawing.Models.XRecordSegmentInfo infos =
                                                new BelveTix.AutocadDrawing.Models.XRecordSegmentInfo();
                                            infos.EntityHandle1 = detectedEnts[0].Handle.ToString();
                                            infos.EntityHandle2 = detectedEnts[1].Handle.ToString();
                                            infos.OriginalHandle = polytrail.Handle.ToString();
                                            infos.OriginalDrawingId = LayoutCache.CurrentId;
                                            BelveTix.AutocadDrawing.Helpers.XRecordHelper
                                                .AddXRecordSetting(polytrail, db, trans, infos,
                                                    amtsdata.GlobalConstants.XREC_SEGMENTS);
                                            if (ProjectHelper.LocalProjectFilePath != null)
                                                LayoutBuilder.SaveDrawnSegment(polytrail, infos.EntityHandle1, infos.EntityHandle2);
                                        }
                                        newEntityLists.Add(polytrail.ObjectId);
                                        long stopNow2 = stopWatch2.ElapsedTicks;

                                        Stopwatch stopWatch3 = Stopwatch.StartNew();
                                        // The commit ends one polyline. The next outer pass opens
                                        // a fresh transaction, so an exception only loses the
                                        // polyline currently being written.
                                        trans.Commit();
                                        long stopNow3 = stopWatch3.ElapsedTicks;
                                    }
                                    catch (System.Exception e)
                                    {
                                        // On an exception the transaction is aborted, which
                                        // discards the polyline and its record; the outer loop
                                        // then continues with the next start point.
                                        ErrorLogger.LogException(e, string.Empty, GlobalConstants.LogModuleProject,
                                            GlobalConstants.LogCategoryCommands, 10137);
                                        trans.Abort();
                                    }
                                }
                            }
                        }
                    }
                } while (ppr != null && ppr.Status == PromptStatus.OK);
            }

            // This runs after the document lock is released and hands every collected id to
            // ProcessObjectIds in one batch, while a progress dialog exists around the call.
            if (ProjectHelper.LocalProjectFilePath != null)
            {
                using (var dlg = new JalnenexProgressDialog())
                {
                    ProcessObjectIds(newEntityLists, GlobalConstants.PlineComponentSource);
                }
            }
        }

        /// <summary>
        /// Chains block-to-block segments. The user picks a source and then a target, a polyline is
        /// drawn between their centres through FilletPathJig.JigLines, and the target becomes the
        /// next source. This repeats until a pick is cancelled or selects nothing.
        /// </summary>
        [CommandMethod("atquick_poly")]
        [LogCommand]
        public void atquick_poly()
        {
            if(!EnsureLicensed()){ return;}
            List<ObjectId> newEntityLists = new List<ObjectId>();
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                return;
            }

            using (doc.LockDocument())
            {
                Editor ed = doc.Editor;

                _ = ed.CurrentUserCoordinateSystem;

                // Holds the current source block across passes; Null means a source still has to
                // be picked.
                ObjectId BlockobjectId = ObjectId.Null;
                Autodesk.AutoCAD.DatabaseServices.Database db;
                Transaction trans;
                PromptSelectionResult prResult = null;

                // prResult is null only on the first pass. After that it holds the latest pick
                // result, so an OK pick keeps the chain going.
                while (prResult == null || prResult.Status == PromptStatus.OK)
                {
                    db = doc.Database;
                    using (trans = db.TransactionManager.StartTransaction())
                    {
                        try
                        {
                            Autodesk.AutoCAD.Geometry.Point3d p1;
                            if (BlockobjectId == ObjectId.Null)
                            {
                                Dictionary<string, ObjectId> elementsDictionary = new Dictionary<string, ObjectId>();
                                prResult = ProjectScopes.SelectSingleBlockreferenceLazyInteractive(true,
                                    out elementsDictionary, GlobalConstants.StrAbfragenTextPosition, true, true, true);
                                if (prResult.Status != PromptStatus.OK ||
                                    !elementsDictionary.Any())
                                {
                                    // Nothing has been written in this pass yet; the transaction
                                    // is closed by committing before the loop is left.
                                    trans.Commit();
                                    break;
                                }

                                Autodesk.AutoCAD.DatabaseServices.BlockReference blockReference =
                                    trans.GetObject(elementsDictionary.Values.First(), OpenMode.ForRead, true, true) as
                                        Autodesk.AutoCAD.DatabaseServices.BlockReference;
                                BlockobjectId = blockReference.ObjectId;
                                Autodesk.AutoCAD.DatabaseServices.Extents3d ext =
                                    new Autodesk.AutoCAD.DatabaseServices.Extents3d();
                                try
                                {
                                    // Bounds supplies a first value and GeometryExtentsBestFit
                                    // then replaces it; if the best fit throws, ext keeps the
                                    // Bounds value and the error is logged.
                                    ext = blockReference.Bounds.GetValueOrDefault();
                                    ext = blockReference.GeometryExtentsBestFit();
                                }
                                catch (System.Exception exception)
                                {
                                    ErrorLogger.LogException(exception, string.Empty, GlobalConstants.LogModule,
                                        GlobalConstants.LogCategoryCommands, 10238);
                                }

                                // The centre of the extents, with z forced to 0: MinPoint (10,20)
                                // and MaxPoint (30,60) give x = 10 + 20/2 = 20 and y = 20 + 40/2 =
                                // 40, so p1 = (20,40,0).
                                double y = ext.MinPoint.Y + (ext.MaxPoint.Y - ext.MinPoint.Y) / 2;
                                double x = ext.MinPoint.X + (ext.MaxPoint.X - ext.MinPoint.X) / 2;
                                p1 = new Autodesk.AutoCAD.Geometry.Point3d(x, y, 0);
                            }
                            else
                            {
                                // Later passes reopen the stored source block and recompute its
                                // centre each time, so p1 follows the block's current geometry.
                                Autodesk.AutoCAD.DatabaseServices.BlockReference blockReference =
                                    trans.GetObject(BlockobjectId, OpenMode.ForRead, true, true) as
                                        Autodesk.AutoCAD.DatabaseServices.BlockReference;
                                Autodesk.AutoCAD.DatabaseServices.Extents3d ext =
                                    new Autodesk.AutoCAD.DatabaseServices.Extents3d();
                                try
                                {
                                    ext = blockReference.Bounds.GetValueOrDefault();
                                    ext = blockReference.GeometryExtentsBestFit();
                                }
                                catch (System.Exception exception)
                                {
                                    ErrorLogger.LogException(exception, string.Empty, GlobalConstants.LogModule,
                                        GlobalConstants.LogCategoryCommands, 10264);
                                }

                                double y = ext.MinPoint.Y + (ext.MaxPoint.Y - ext.MinPoint.Y) / 2;
                                double x = ext.MinPoint.X + (ext.MaxPoint.X - ext.MinPoint.X) / 2;
                                p1 = new Autodesk.AutoCAD.Geometry.Point3d(x, y, 0);
                            }

                            Dictionary<string, ObjectId> elementsDictionary2 = new Dictionary<string, ObjectId>();
                            // The target pick. Cancelling it or selecting nothing ends the command
                            // after committing the empty pass.
                            prResult = ProjectScopes.SelectSingleBlockreferenceLazyInteractive(true,
                                out elementsDictionary2, "Ziel auswählen", true, true, true);
                            if (prResult.Status != PromptStatus.OK ||
                                !elementsDictionary2.Any())
                            {
                                trans.Commit();
                                break;
                            }

                            Autodesk.AutoCAD.DatabaseServices.BlockReference blockReference2 =
                                trans.GetObject(elementsDictionary2.Values.First(), OpenMode.ForRead, true, true)
                                    as Autodesk.AutoCAD.DatabaseServices.BlockReference;

                            Autodesk.AutoCAD.DatabaseServices.Extents3d ext2 =
                                new Autodesk.AutoCAD.DatabaseServices.Extents3d();
                            try
                            {
                                ext2 = blockReference2.Bounds.GetValueOrDefault();
                                ext2 = blockReference2.GeometryExtentsBestFit();
                            }
                            catch (System.Exception exception)
                            {
                                ErrorLogger.LogException(exception, string.Empty, GlobalConstants.LogModule,
                                    GlobalConstants.LogCategoryCommands, 10300);
                            }

                            double y2 = ext2.MinPoint.Y + (ext2.MaxPoint.Y - ext2.MinPoint.Y) / 2;
                            double x2 = ext2.MinPoint.X + (ext2.MaxPoint.X - ext2.MinPoint.X) / 2;
                            Point3d p2 = new Point3d(x2, y2, 0);

                            // The inner JigLines(ed) runs first, and its result is passed with the
                            // two centres to the outer overload that builds the polyline.
                            Polyline polytrail = FilletPathJig.JigLines(p1, p2, FilletPathJig.JigLines(ed));
                            // When no polyline of two or more vertices comes back, nothing is
                            // appended, but the target still becomes the next source below.
                            if (polytrail.NumberOfVertices > 1)
                            {
                                Autodesk.AutoCAD.DatabaseServices.BlockTable bt =
                                    trans.GetObject(db.BlockTableId, OpenMode.ForRead, false) as
                                        Autodesk.AutoCAD.DatabaseServices.BlockTable;
                                Autodesk.AutoCAD.DatabaseServices.BlockTableRecord btr =
                                    trans.GetObject(bt[Autodesk.AutoCAD.DatabaseServices.BlockTableRecord.ModelSpace],
                                        OpenMode.ForWrite, false, true)
                                        as Autodesk.AutoCAD.DatabaseServices.BlockTableRecord;
                                var detectedEnts = new List<ObjectId>();
                                //10.4 die Layer müssen vorbereitet werden:
                                if (ProjectHelper.LocalProjectFilePath != null)
                                {
                                    WirePathLayers.PruefePlineLayer(trans, ref db, ref polytrail,
                                        SettingsHelper.CurrentProjectSettings
                                            .PlineComponentLayer, db.Cecolor.ColorIndex);
                                }


                                if (polytrail.NumberOfVertices > 1)
                                {
                                    Stopwatch stopWatch7 = Stopwatch.StartNew();
                                    // Only the source and target blocks are tested, instead of a
                                    // whole dictionary. The source's hits enter detectedEnts
                                    // first, followed by the target's.
                                    detectedEnts.AddRange(GeometryHelpers2.PolyIntersectBrowser(trans,
                                        BlockobjectId,
                                        ref polytrail, false));
                                    detectedEnts.AddRange(GeometryHelpers2.PolyIntersectBrowser(trans,
                                        blockReference2.ObjectId,
                                        ref polytrail, false));
                                    long stopNow7 = stopWatch7.ElapsedTicks;
                                }

                                if (detectedEnts.Any())
                                {
                                    newEntityLists.AddRange(detectedEnts);
                                }

                                Stopwatch stopWatch = Stopwatch.StartNew();
                                btr.AppendEntity(polytrail);
                                trans.AddNewlyCreatedDBObject(polytrail, true);
                                CircuitLayout.POLYWRITEOVERRIDE(polytrail, trans);
                                // As in atpoly, only the first two hits are written into the
                                // segment record, and only when there are at least two.
                                if (detectedEnts.Count >= 2)
                                {
                                    BelveTix.AutocadDrawing.Models.XRecordSegmentInfo infos =
                                        new BelveTix.AutocadDrawing.Models.XRecordSegmentInfo();
                                    infos.EntityHandle1 = detectedEnts[0].Handle.ToString();
                                    infos.EntityHandle2 = detectedEnts[1].Handle.ToString();
                                    infos.OriginalHandle = polytrail.Handle.ToString();
                                    infos.OriginalDrawingId = LayoutCache.CurrentId;
                                    BelveTix.AutocadDrawing.Helpers.XRecordHelper.AddXRecordSetting(polytrail,
                                        db, trans, infos,
                                        amtsdata.GlobalConstants.XREC_SEGMENTS);
                                    if (ProjectHelper.LocalProjectFilePath != null)
                                        LayoutBuilder.SaveDrawnSegment(polytrail, infos.EntityHandle1, infos.EntityHandle2);
                                }

                                newEntityLists.Add(polytrail.ObjectId);
                                long stopNow = stopWatch.ElapsedTicks;
                            }

                            //p1 wird zu p2
                            BlockobjectId = blockReference2.ObjectId;
                            Stopwatch stopWatch3 = Stopwatch.StartNew();
                            // BlockobjectId was set to the target just before this commit. An
                            // exception earlier in the pass skips that assignment, so the next
                            // pass starts again from the same source.
                            trans.Commit();
                            long stopNow3 = stopWatch3.ElapsedTicks;
                        }
                        catch (System.Exception e)
                        {
                            // After an abort, the loop runs again whenever the last pick result
                            // was OK; any polyline from this pass is discarded with the
                            // transaction.
                            ErrorLogger.LogException(e, string.Empty, GlobalConstants.LogModule,
                                GlobalConstants.LogCategoryCommands, 10389);
                            trans.Abort();
                        }
                    }
                }
            }

            if (ProjectHelper.LocalProjectFilePath != null)
            {
                using (var dlg = new JalnenexProgressDialog())
                {
                    // This is the same batch processing as in atpoly, but with PlineComponentInfo
                    // as the source argument.
                    ProcessObjectIds(newEntityLists, GlobalConstants.PlineComponentInfo);
                }
            }
        }
    }
}
