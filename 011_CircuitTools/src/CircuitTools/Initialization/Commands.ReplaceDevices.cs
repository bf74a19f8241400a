/*
 * Replaces selected drawing objects with block references of a device picked in a dialog, then
 * moves the old objects' stored data onto the new ones. Objects come from the pick-first set or a
 * selection prompt, and only those on unlocked layers are kept. Inside one transaction, each
 * object gets a new block at its location. For block references, properties and four tagged
 * attribute positions are also carried over, and then each original is erased. After that
 * transaction commits, device types are refreshed, and a second, fresh working-database context
 * copies entity property rows and moves circuit device records from each old handle to its new
 * handle. The handle lists and new object ids gathered in the drawing pass feed the database pass,
 * the final cleanup, the reselection and the control-update event.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using CircuitTools.Data;
using jalnenex.Dialogs;
using CircuitTools.Logging;
using CircuitTools.Project;
using jalnenex.projectdb;
using jalnenex.workingdb;
using zalrora.Enums;
using zalrora.Helpers;
using zalrora.Settings;
using zalrora.UI;
using AlriMex.Infrastructure.Database;
using SytaRa.Logging;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using jalnenex.Data;

namespace CircuitTools.Initialization
{
    public partial class Commands
    {
        #region Replace Device

        /// <summary>
        /// Runs as the atreplace_devices command; the UsePickSet flag lets objects selected before
        /// the command reach SelectImplied below. After the licence and project checks, any
        /// exception in the main body is written to the command line and the cleanup, reselection
        /// and update steps at the end still run.
        /// </summary>
        [CommandMethod("atreplace_devices", CommandFlags.UsePickSet | CommandFlags.Redraw)]
        [LogCommand]
        public void atreplace_devices()
        {

            // Check licensing first
            if (EnsureLicensed() == false)
            {
                // Returning here skips all of the work below, including the cleanup and
                // control-update event at the end of the method.
                return;
            }

            // Check is there a project file loaded
            if (ProjectHelper.LocalProjectFilePath == null)
            {
                return;
            }
            // Id of the current layout's drawing; it scopes every EntitiesTables,
            // EntityPropertiesTables and CircuitDevices lookup and is written onto copied rows and
            // moved records.
            var drawingId = LayoutCache.CurrentId;
            // Ids of selected entities that passed the unlocked-layer check; the replacement loop
            // walks only these, so an empty list skips the whole replace step.
            var topLevelObjects = new List<ObjectId>();
            var doc = Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;
            var db = doc.Database;
            // Handles of every newly created block, filled in both the block reference and the
            // other-entity branch, and handed to RemoveQty0Devices at the end.
            var devicesToReplaceHandles = new List<string>();
            // Object ids of the new blocks, used for UpdateDeviceTypes after the commit and to
            // reselect the new blocks at the end.
            var newDevices = new List<ObjectId>();
            // Maps each replaced block reference's old handle to its new handle; only the block
            // reference branch fills it, so replaced text and other entities get no database
            // records moved.
            var deviceHandle = new Dictionary<string, string>();
            try
            {
                // Get devices

                var selResult = ed.SelectImplied();
                // SelectImplied reports Error when nothing was selected beforehand, so the user is
                // prompted only in that case; an existing pick-first set skips the prompt.
                if (selResult.Status == PromptStatus.Error)
                {
                    // The prompt text and three keywords come from StringLookup;
                    // GetDisplayString(true) appends the keyword list to the message so the user
                    // sees the options.
                    PromptSelectionOptions pso = new PromptSelectionOptions()
                    {
                        MessageForAdding = StringLookup.LookupString(735363826)
                    };
                    pso.Keywords.Add(StringLookup.LookupString(735514314));
                    pso.Keywords.Add(StringLookup.LookupString(735514113));
                    pso.Keywords.Add(StringLookup.LookupString(735514182));
                    pso.MessageForAdding += pso.Keywords.GetDisplayString(true);
                    // Typed keywords are not selection results; they are routed to
                    // SetFilterFromPrompt while GetSelection keeps waiting for objects.
                    pso.KeywordInput += new SelectionTextInputEventHandler(this.SetFilterFromPrompt);
                    selResult = ed.GetSelection(pso);
                }

                // Any status other than OK, such as a cancel, leaves topLevelObjects empty, so the
                // command falls straight through to the cleanup at the end.
                if (selResult.Status == PromptStatus.OK)
                {
                    var targetedObjects = selResult.Value.GetObjectIds();
                    var tr1 = doc.TransactionManager.StartTransaction();
                    try
                    {
                        foreach (var entId in targetedObjects)
                        {
                            // Objects are opened with openErased and forceOpenOnLockedLayer set so
                            // each one can be read. The checks then drop anything that is not an
                            // Entity, has a null layer id, or sits on a locked layer, so only
                            // objects on unlocked layers are replaced.
                            if (tr1.GetObject(entId, OpenMode.ForRead, true, true) is Entity ent
                                && ent.LayerId != ObjectId.Null
                                && tr1.GetObject(ent.LayerId, OpenMode.ForRead) is LayerTableRecord layer
                                && !layer.IsLocked)
                            {
                                topLevelObjects.Add(entId);
                            }
                        }
                        // This transaction only reads, so committing it simply closes the objects
                        // it opened.
                        tr1.Commit();
                    }
                    catch (System.Exception ex)
                    {
                        ErrorLogger.LogException(ex);
                        // If reading fails part-way through, ids gathered before the failure stay
                        // in topLevelObjects and are still replaced below.
                        tr1.Abort();
                    }
                }

                if (topLevelObjects.Count > 0)
                {
                    // A message is written, then the device picker is shown modally; replacement
                    // runs only when the user confirms with a true DialogResult.
                    ed.WriteMessage(StringLookup.LookupString(735363655));
                    var deviceSelectWindow = RadWindowHelper.CreateDeviceSelectionWindow();
                    deviceSelectWindow.ShowDialog();

                    // Check for new device type

                    if (deviceSelectWindow.DialogResult == true)
                    {
                        // The dialog content holds the chosen device; its SelectedDeviceGuid
                        // selects the device row here and the template matches in the later
                        // database pass.
                        var ds = deviceSelectWindow.Content as DeviceSelection;

                        // Get a transaction
                        var tr2 = doc.TransactionManager.StartTransaction();
                        try
                        {
                            // A context on the default working database, disposed when this try
                            // block ends; the DDL timeout is set before the bulk loads below.
                            using var dbContext = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName));
                            dbContext.SetContextTimeout(TimeoutType.DDL);
                            // Loading each set fills its Local cache, so the later queries on
                            // .Local run in memory against these snapshots.
                            dbContext.DeviceTables.Load();
                            dbContext.CircuitDevices.Load();
                            dbContext.DeviceTypes.Load();
                            dbContext.DeviceTypeTemplateDevices.Load();
                            dbContext.DeviceTypeTemplateGroups.Load();
                            dbContext.DeviceTypeTemplates.Load();
                            dbContext.LimitTypes.Load();
                            dbContext.EntitiesTables.Load();
                            dbContext.DefaultBlockDefinitions.Load();
                            dbContext.Options.Load();
                            // The device row for the chosen guid; it supplies the block definition
                            // and the device layer for every replacement in this run.
                            var deviceTable = dbContext.DeviceTables
                                .FirstOrDefault(n => n.DeviceId == ds.SelectedDeviceGuid);

                            // Null check
                            if (deviceTable == null)
                            {
                                // With no row for the chosen guid, the transaction is abandoned
                                // and the method returns, skipping the cleanup, reselection and
                                // update event at the end.
                                tr2.Abort();
                                return;
                            }

                            var blockTable = (Autodesk.AutoCAD.DatabaseServices.BlockTable)tr2.GetObject(
                                db.BlockTableId,
                                OpenMode.ForRead);

                            // New blocks always go into model space, which is opened for write
                            // here whatever space the original objects were in.
                            var changeSpace =
                                tr2.GetObject(
                                    blockTable[Autodesk.AutoCAD.DatabaseServices.BlockTableRecord.ModelSpace],
                                    OpenMode.ForWrite,
                                    true,
                                    true) as Autodesk.AutoCAD.DatabaseServices.BlockTableRecord;
                            // Init message control
                            var hasWarned = false;
                            // hasWarned limits the association warning to one per run; cancelled
                            // blocks the commit and the follow-up steps when the user backs out.
                            var cancelled = false;
                            foreach (var objId in topLevelObjects)
                            {
                                // Each selected object is opened for write because it is erased at
                                // the end of its branch.
                                var tl = tr2.GetObject(objId, OpenMode.ForWrite, true, true) as Entity;
                                // Block references are swapped keeping insertion point, properties
                                // and tagged attribute placement; every other entity type goes to
                                // the else branch, which centres a new block on the original's
                                // extents.
                                if (tl is BlockReference br)
                                {
                                    // Reopening the same id in this transaction returns the object
                                    // already opened above; blockRef is passed by ref to the
                                    // helpers below.
                                    var blockRef = tr2.GetObject(objId, OpenMode.ForWrite, true, true) as BlockReference;
                                    // Looks for an EntitiesTables row with this block's handle in
                                    // this drawing and a non-empty DeviceId, meaning the block
                                    // already carries device data that the later database pass
                                    // changes.
                                    if (dbContext.EntitiesTables.Local.Where(n =>
                                        n.EntityHandle == blockRef.Handle.ToString()
                                            && n.DrawingId == drawingId)
                                    .Any(n => n.DeviceId != Guid.Empty) && !hasWarned)
                                    {
                                        var result =
                                            WindowHelper.ShowMessageBox(
                                                "One or more devices selected is currently associated with a device. Performing this operation will modify any device effected by this change.",
                                                "Device Association", MessageBoxButton.OKCancel,
                                                MessageBoxImage.Warning);
                                        // Cancel aborts the whole transaction, so blocks already
                                        // replaced in earlier iterations are rolled back too, and
                                        // nothing is committed.
                                        if (result == MessageBoxResult.Cancel)
                                        {
                                            tr2.Abort();
                                            cancelled = true;
                                            break;
                                        }

                                        // After OK the loop continues, and no further warning is
                                        // shown for the rest of the selection.
                                        hasWarned = true;
                                    }

                                    // Resolves the block definition id for the chosen device; the
                                    // extents out value is not read in this branch.
                                    var blockDef = PatternCache.GetBlockIdForDevice(
                                        ref db,
                                        tr2,
                                        ref deviceTable,
                                        out var blockExtents,
                                        false,
                                        null,
                                        false,
                                        true,
                                        db,
                                        null);

                                    var blockTableRecord =
                                        (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)tr2.GetObject(
                                            blockDef,
                                            OpenMode.ForRead);

                                    // Create block reference
                                    var newBlockRef = new BlockReference(blockRef.Position, blockDef);
                                    // Takes the database defaults, such as layer and colour,
                                    // before CopyBlockProperties copies settings from the old
                                    // block.
                                    newBlockRef.SetDatabaseDefaults(db);
                                    // In Current alignment mode, the new block is moved so the
                                    // centre of its extents matches the old block's centre. In
                                    // other modes it keeps the old insertion point, which can
                                    // place it differently when the two definitions have different
                                    // base points.
                                    if (SettingsHelper.CurrentProjectSettings.Alignment
                                    == AlignmentMode.Current)
                                    {
                                        var extents = new Extents3d();
                                        try
                                        {
                                            // Bounds is read first as a fallback: if
                                            // GeometryExtentsBestFit throws, the logged exception
                                            // leaves the Bounds value, or empty extents, in place.
                                            extents = blockRef.Bounds.GetValueOrDefault();
                                            extents = blockRef.GeometryExtentsBestFit();
                                        }
                                        catch (System.Exception ex)
                                        {
                                            ErrorLogger.LogException(ex);
                                        }
                                        // AlignToPlanarEntity receives the extents by ref and may
                                        // adjust them before the centre is computed from them.
                                        GeometryHelpers2.AlignToPlanarEntity(ref blockRef, tr2, ref extents, false, false, false);
                                        var worldMax = extents.MaxPoint;
                                        var worldMin = extents.MinPoint;
                                        // Centre of the old extents, found as the minimum plus
                                        // half the width and height. For example, min (10,20) and
                                        // max (14,28) give (12,24); Z is set to 0.
                                        var wcsOrignFromMaxPoint =
                                            worldMin.X + (Math.Abs(worldMax.X - worldMin.X) / 2);
                                        var wcsDirFromMaxPoint =
                                            worldMin.Y + (Math.Abs(worldMax.Y - worldMin.Y) / 2);
                                        var bottomLeft = new Point3d(wcsOrignFromMaxPoint, wcsDirFromMaxPoint, 0);
                                        var nbrExtents = new Extents3d();
                                        try
                                        {
                                            nbrExtents = newBlockRef.Bounds.GetValueOrDefault();
                                            nbrExtents = newBlockRef.GeometryExtentsBestFit();
                                        }
                                        catch (System.Exception ex)
                                        {
                                            ErrorLogger.LogException(ex);
                                        }
                                        // The same measuring and alignment is applied to the new
                                        // reference, which still sits at the old insertion point
                                        // at this moment.
                                        GeometryHelpers2.AlignToPlanarEntity(ref newBlockRef, tr2, ref nbrExtents, false, false, false);

                                        var newWorldMax = nbrExtents.MaxPoint;
                                        var newWorldMin = nbrExtents.MinPoint;
                                        var newWcsOrignFromMaxPoint =
                                            newWorldMin.X + (Math.Abs(newWorldMax.X - newWorldMin.X) / 2);
                                        var newWcsDirFromMaxPoint =
                                            newWorldMin.Y + (Math.Abs(newWorldMax.Y - newWorldMin.Y) / 2);
                                        var newBottomLeft =
                                            new Point3d(newWcsOrignFromMaxPoint, newWcsDirFromMaxPoint, 0);
                                        // Vector from the new centre to the old one. With an old
                                        // centre of (12,24) and a new centre of (1,1) it is
                                        // (11,23), and adding it to Position lands the new block's
                                        // centre on the old one.
                                        var transVector = newBottomLeft.GetVectorTo(bottomLeft);
                                        newBlockRef.Position = newBlockRef.Position.Add(transVector);
                                    }
                                    // Update block reference
                                    changeSpace.AppendEntity(newBlockRef);
                                    // The new reference is appended and registered before its
                                    // handle is read and attributes are applied, because an object
                                    // gets its handle only once it belongs to a database.
                                    tr2.AddNewlyCreatedDBObject(newBlockRef, true);

                                    // Copy properties
                                    CopyBlockProperties(ref blockRef, ref newBlockRef);

                                    // Creates the attribute references of the new block from its
                                    // definition; they must exist before the loop below can
                                    // reposition them.
                                    BlockReferenceSetup.ApplyBlockAttributes(ref blockTableRecord, tr2, ref newBlockRef);

                                    // Move Attributes
                                    var tlAttributeCollection = br.AttributeCollection;
                                    var newBlockRefAttributeCollection = newBlockRef.AttributeCollection;
                                    // Only attributes whose tag matches one of four looked-up
                                    // tags, compared after ToLower, are moved; every other
                                    // attribute keeps the placement that ApplyBlockAttributes gave
                                    // it.
                                    foreach (ObjectId id in tlAttributeCollection)
                                    {
                                        if (tr2.GetObject(id, OpenMode.ForRead, true, true) is AttributeReference ar)
                                        {
                                            if (ar.Tag.ToLower() == StringLookup.LookupString(735474071).ToLower())
                                            {
                                                foreach (ObjectId id2 in newBlockRefAttributeCollection)
                                                {
                                                    if (tr2.GetObject(id2, OpenMode.ForWrite, true, true) is AttributeReference ar2)
                                                    {
                                                        if (ar2.Tag.ToLower() == StringLookup.LookupString(735474071).ToLower())
                                                        {
                                                            // The alignment point is copied, then the new
                                                            // attribute is displaced by the vector from its
                                                            // position to the old one. For example, old at (5,3)
                                                            // and new at (2,1) give (3,2), which moves it to
                                                            // (5,3).
                                                            ar2.AlignmentPoint = ar.AlignmentPoint;
                                                            var vector = Matrix3d.Displacement(ar2.Position.GetVectorTo(ar.Position));
                                                            ar2.TransformBy(vector);
                                                        }
                                                    }
                                                }
                                            }

                                            // Same positioning step for the second looked-up tag;
                                            // every attribute on the new block carrying that tag
                                            // is moved, not just the first.
                                            if (ar.Tag.ToLower() == StringLookup.LookupString(735474063).ToLower())
                                            {
                                                foreach (ObjectId id2 in newBlockRefAttributeCollection)
                                                {
                                                    if (tr2.GetObject(id2, OpenMode.ForWrite, true, true) is AttributeReference ar2)
                                                    {
                                                        if (ar2.Tag.ToLower() == StringLookup.LookupString(735474063).ToLower())
                                                        {
                                                            ar2.AlignmentPoint = ar.AlignmentPoint;
                                                            var vector = Matrix3d.Displacement(ar2.Position.GetVectorTo(ar.Position));
                                                            ar2.TransformBy(vector);
                                                        }
                                                    }
                                                }
                                            }

                                            // Same positioning step for the third looked-up tag.
                                            if (ar.Tag.ToLower() == StringLookup.LookupString(735474087).ToLower())
                                            {
                                                foreach (ObjectId id2 in newBlockRefAttributeCollection)
                                                {
                                                    if (tr2.GetObject(id2, OpenMode.ForWrite, true, true) is AttributeReference ar2)
                                                    {
                                                        if (ar2.Tag.ToLower() == StringLookup.LookupString(735474087).ToLower())
                                                        {
                                                            ar2.AlignmentPoint = ar.AlignmentPoint;
                                                            var vector = Matrix3d.Displacement(ar2.Position.GetVectorTo(ar.Position));
                                                            ar2.TransformBy(vector);
                                                        }
                                                    }
                                                }
                                            }

                                            // Same positioning step for the fourth looked-up tag.
                                            if (ar.Tag.ToLower() == StringLookup.LookupString(735473247).ToLower())
                                            {
                                                foreach (ObjectId id2 in newBlockRefAttributeCollection)
                                                {
                                                    if (tr2.GetObject(id2, OpenMode.ForWrite, true, true) is AttributeReference ar2)
                                                    {
                                                        if (ar2.Tag.ToLower() == StringLookup.LookupString(735473247).ToLower())
                                                        {
                                                            ar2.AlignmentPoint = ar.AlignmentPoint;
                                                            var vector = Matrix3d.Displacement(ar2.Position.GetVectorTo(ar.Position));
                                                            ar2.TransformBy(vector);
                                                        }
                                                    }
                                                }
                                            }

                                        }
                                    }

                                    // Ensure the device layer
                                    EnsureDeviceLayer(db, tr2, deviceTable, newBlockRef);
                                    // Recorded for UpdateDeviceTypes after the commit and for the
                                    // reselection at the end.
                                    newDevices.Add(newBlockRef.ObjectId);

                                    // The new handle is also kept for RemoveQty0Devices.
                                    devicesToReplaceHandles.Add(newBlockRef.Handle.ToString());
                                    // Stores the old-to-new handle pair that the database pass
                                    // uses after the commit to copy property rows and move circuit
                                    // device records.
                                    deviceHandle.Add(br.Handle.ToString(), newBlockRef.Handle.ToString());

                                    // Erase original
                                    br.Erase();
                                }
                                else
                                {
                                    // Non-block entities get a rotation taken from DBText or MText
                                    // only when the project Rotation setting is not Current; in
                                    // every other case the rotation stays 0.
                                    var rotation = 0.0;

                                    if (SettingsHelper.CurrentProjectSettings.Rotation != RotationMode.Current)
                                    {
                                        if (tl is DBText tx)
                                        {
                                            rotation = tx.Rotation;
                                        }

                                        if (tl is MText mt)
                                        {
                                            rotation = mt.Rotation;
                                        }
                                    }

                                    // The same block definition lookup as in the block reference
                                    // branch.
                                    var blockId = PatternCache.GetBlockIdForDevice(
                                        ref db,
                                        tr2,
                                        ref deviceTable,
                                        out var blockExtents,
                                        false,
                                        null,
                                        false,
                                        true,
                                        db,
                                        null);

                                    var blockTable2 =
                                        (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)tr2.GetObject(
                                            blockId,
                                            OpenMode.ForRead);

                                    // Create block reference
                                    var origin = new Point3d();
                                    // The new block is inserted at the origin first; its final
                                    // position comes from matching extents centres below.
                                    var blockRefx = new BlockReference(origin, blockId);
                                    blockRefx.SetDatabaseDefaults(db);
                                    blockRefx.Rotation = rotation;
                                    // GeometricExtents of the original is read outside any try, so
                                    // an entity without extents throws to the catch that aborts
                                    // the whole transaction.
                                    var extents = tl.GeometricExtents;
                                    var worldMax = extents.MaxPoint;
                                    var worldMin = extents.MinPoint;
                                    // Centre of the original's extents; for example, extents (0,0)
                                    // to (6,2) give (3,1).
                                    var wcsOrignFromMaxPoint =
                                        worldMin.X + (Math.Abs(worldMax.X - worldMin.X) / 2);
                                    var wcsDirFromMaxPoint =
                                        worldMin.Y + (Math.Abs(worldMax.Y - worldMin.Y) / 2);
                                    var bottomLeft = new Point3d(wcsOrignFromMaxPoint, wcsDirFromMaxPoint, 0);
                                    var nbrExtents = new Extents3d();
                                    try
                                    {
                                        // As in the other branch, Bounds is the fallback if
                                        // GeometryExtentsBestFit fails; no alignment call is made
                                        // here.
                                        nbrExtents = blockRefx.Bounds.GetValueOrDefault();
                                        nbrExtents = blockRefx.GeometryExtentsBestFit();
                                    }
                                    catch (System.Exception ex)
                                    {
                                        ErrorLogger.LogException(ex);
                                    }

                                    var newWorldMax = nbrExtents.MaxPoint;
                                    var newWorldMin = nbrExtents.MinPoint;
                                    var newWcsOrignFromMaxPoint =
                                        newWorldMin.X + (Math.Abs(newWorldMax.X - newWorldMin.X) / 2);
                                    var newWcsDirFromMaxPoint =
                                        newWorldMin.Y + (Math.Abs(newWorldMax.Y - newWorldMin.Y) / 2);
                                    var newBottomLeft =
                                        new Point3d(newWcsOrignFromMaxPoint, newWcsDirFromMaxPoint, 0);
                                    // Moves the block from the origin so its centre sits on the
                                    // original's centre. For example, a new centre of (1,1) and an
                                    // original centre of (3,1) give a vector of (2,0).
                                    var transVector = newBottomLeft.GetVectorTo(bottomLeft);
                                    blockRefx.Position = blockRefx.Position.Add(transVector);

                                    // Update block reference
                                    changeSpace.AppendEntity(blockRefx);
                                    // Registered before ApplyBlockAttributes runs and before its
                                    // handle is read below.
                                    tr2.AddNewlyCreatedDBObject(blockRefx, true);

                                    // Builds the new block's attributes from its definition; there
                                    // are no old attributes to reposition in this branch.
                                    BlockReferenceSetup.ApplyBlockAttributes(ref blockTable2, tr2, ref blockRefx);

                                    // Ensure the device layer
                                    EnsureDeviceLayer(db, tr2, deviceTable, blockRefx);

                                    newDevices.Add(blockRefx.ObjectId);

                                    // The handle is kept for RemoveQty0Devices, but no pair goes
                                    // into deviceHandle, so the database pass does nothing for
                                    // this replacement.
                                    devicesToReplaceHandles.Add(blockRefx.Handle.ToString());

                                    // Erase original
                                    tl.Erase();
                                }
                            }

                            // After a cancel the transaction has already been aborted, so neither
                            // the commit nor the device type update runs.
                            if (!cancelled)
                            {
                                // The commit comes first, so the new blocks exist in the drawing
                                // before UpdateDeviceTypes receives their ids.
                                tr2.Commit();

                                using (var progressDialog = new JalnenexProgressDialog())
                                {
                                    progressDialog.Show();
                                    // A single-step progress dialog wraps the device type update
                                    // and is disposed right after it.
                                    progressDialog.Maximum = 1;
                                    progressDialog.Line1 = StringLookup.LookupString(735548580);
                                    LayoutCache.UpdateDeviceTypes(newDevices, false, false, null);
                                    progressDialog.Value = progressDialog.Value + 1;
                                }

                                // SaveChanges runs only when the tracker reports edits, so an
                                // unchanged context causes no database write.
                                if (dbContext.ChangeTracker.HasChanges())
                                {
                                    dbContext.SaveChanges();
                                }
                            }
                        }
                        catch (System.Exception ex)
                        {
                            // Errors from the drawing pass or the first database save are written
                            // to the command line; the database pass below still runs afterwards.
                            ed.WriteMessage(ex.Message);
                            tr2.Abort();
                        }
                        // The second pass uses a fresh context, so it reads rows as saved by the
                        // first one, and it also loads EntityPropertiesTables; any exception here
                        // is swallowed so the steps at the end still run.
                        try
                        {
                            using var dbContext = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName));
                            dbContext.SetContextTimeout(TimeoutType.DDL);
                            dbContext.DeviceTables.Load();
                            dbContext.CircuitDevices.Load();
                            dbContext.DeviceTypes.Load();
                            dbContext.DeviceTypeTemplateDevices.Load();
                            dbContext.DeviceTypeTemplateGroups.Load();
                            dbContext.DeviceTypeTemplates.Load();
                            dbContext.LimitTypes.Load();
                            dbContext.EntitiesTables.Load();
                            dbContext.DefaultBlockDefinitions.Load();
                            dbContext.Options.Load();
                            dbContext.EntityPropertiesTables.Load();
                            // Each entry is an old handle mapped to a new handle; a failure on one
                            // entry is caught, and the loop moves on to the next.
                            foreach (var entry in deviceHandle)
                            {
                                try
                                {
                                    // Non-attribute property rows of the old block in this
                                    // drawing; ToList fixes the set before copies are added to the
                                    // same DbSet.
                                    var eth = dbContext.EntityPropertiesTables.Local.Where(n =>
                                        !n.IsAttribute &&
                                        n.DrawingId == drawingId &&
                                        n.EntityHandle == entry.Key).ToList();
                                    foreach (var prop in eth)
                                    {
                                        // Each row is duplicated onto the new handle with a fresh
                                        // EntityPropertyId; the old rows are left unchanged.
                                        var entityProperties = new EntityPropertiesTable();
                                        entityProperties.IsAttribute = prop.IsAttribute;
                                        entityProperties.DrawingId = drawingId;
                                        entityProperties.EntityHandle = entry.Value;
                                        entityProperties.EntityPropertyValue = prop.EntityPropertyValue;
                                        entityProperties.EntityPropertyName = prop.EntityPropertyName;
                                        entityProperties.LabelOrder = prop.LabelOrder;
                                        entityProperties.EntityPropertyId = Guid.NewGuid();
                                        dbContext.EntityPropertiesTables.Add(entityProperties);
                                    }
                                    // Device id from the old handle's EntitiesTables row. If no
                                    // row matches, reading DeviceId throws and the catch skips the
                                    // rest of this entry, while the property copies added above
                                    // stay tracked.
                                    var deviceId = dbContext.EntitiesTables.Local.FirstOrDefault(n =>
                                        n.EntityHandle == entry.Key
                                        && n.DrawingId == drawingId).DeviceId;

                                    // Only entries with circuit device records on the old handle
                                    // need their device type re-matched against the new device.
                                    if (dbContext.CircuitDevices.Local.Where(n => 
                                    n.EntityHandle == entry.Key 
                                    && n.DrawingId == drawingId).Any())
                                    {
                                        // ToList fixes the set of records before cd.EntityHandle
                                        // is rewritten inside the loop.
                                        foreach (var cd in dbContext.CircuitDevices.Local.Where(n =>
                                        n.EntityHandle == entry.Key
                                        && n.DrawingId == drawingId).ToList())
                                        {
                                            // The current device type's candela and watt values,
                                            // with 0 when null, are the keys for finding a
                                            // matching template on the chosen device.
                                            var neoCandela = cd.DeviceType.Candelas.GetValueOrDefault();
                                            var neoWatts = cd.DeviceType.ReqWatts.GetValueOrDefault();
                                            var sourceType = cd.DeviceType.TypeId;
                                            // Templates linked to the chosen device that match the
                                            // record's type id, candela and watts exactly.
                                            var targetDeviceTypeTemplate = dbContext.DeviceTypeTemplateDevices.Local
                                                .Where(n => n.DeviceId == ds.SelectedDeviceGuid)
                                                .SelectMany(n => n.DeviceTypeTemplate)
                                                .Where(n =>
                                                    n.TypeId == sourceType
                                                    && n.Candelas == neoCandela && n.ReqWatts == neoWatts).ToList();

                                            // The fallback drops the type match and keeps candela
                                            // and watts, so a template of a different type can be
                                            // chosen.
                                            if (!targetDeviceTypeTemplate.Any())
                                            {
                                                targetDeviceTypeTemplate = dbContext.DeviceTypeTemplateDevices.Local
                                                    .Where(n => n.DeviceId == ds.SelectedDeviceGuid)
                                                    .SelectMany(n => n.DeviceTypeTemplate)
                                                    .Where(n =>
                                                        n.Candelas == neoCandela && n.ReqWatts == neoWatts).ToList();
                                            }

                                            // With no template match at all, the record keeps its
                                            // old handle and device type.
                                            if (targetDeviceTypeTemplate.Any())
                                            {
                                                // Two successive orderby clauses make SelectionGroup
                                                // the primary key, and because LINQ to Objects
                                                // sorting is stable, ties keep the Candelas order.
                                                // For example, group 2 with 15 cd and group 1 with
                                                // 75 cd gives the group 1 template first.
                                                var templateToApply = (from q in targetDeviceTypeTemplate
                                                                       let templateGroup = q.DeviceTypeTemplateGroup
                                                                       orderby q.Candelas ascending
                                                                       orderby templateGroup.SelectionGroup ascending
                                                                       select q).First();

                                                // Device type rows already built from this template
                                                // for the old handle and drawing. The sort's primary
                                                // key is DeviceTypeId, then Created, then the
                                                // template id, so FirstOrDefault picks the lowest
                                                // DeviceTypeId.
                                                var matches =
                                                    (from q in dbContext.DeviceTypes.Local
                                                     where q.DeviceTypeTemplateId == templateToApply.DeviceTypeTemplateId
                                                        && q.EntityHandle == cd.EntityHandle
                                                        && q.DrawingId == cd.DrawingId
                                                     orderby q.DeviceTypeTemplateId ascending
                                                     orderby q.Created ascending
                                                     orderby q.DeviceTypeId ascending
                                                     select q).ToList();

                                                // More than one match is only logged, with the
                                                // count, selection group and new handle, and the
                                                // first match is still used.
                                                if (matches.Count > 1)
                                                {
                                                    Serilog.Log.Information(StringLookup.LookupString(735364321), matches.Count,
                                                        templateToApply.DeviceTypeTemplateGroup.SelectionGroup, entry.Value);
                                                }

                                                // When no device type row exists for this template,
                                                // nothing is created and the record stays on its old
                                                // handle.
                                                var existingDeviceType = matches.FirstOrDefault();

                                                // Update existing device type and don't create new one
                                                if (existingDeviceType != null)
                                                {
                                                    // Every listed field of the existing row is
                                                    // overwritten with the template's values, including
                                                    // the template id, so the row now describes the
                                                    // chosen device's template.
                                                    existingDeviceType.Name = templateToApply.Name;
                                                    existingDeviceType.Description = templateToApply.Description;
                                                    existingDeviceType.TypeId = templateToApply.TypeId;
                                                    existingDeviceType.ReqdQuantity =
                                                        templateToApply.ReqdQuantity;
                                                    existingDeviceType.ReqdStandbyCurrent =
                                                        templateToApply.ReqdStandbyCurrent;
                                                    existingDeviceType.ReqdAlarmCurrent =
                                                        templateToApply.ReqdAlarmCurrent;
                                                    existingDeviceType.ShowLabel = templateToApply.ShowLabel;
                                                    existingDeviceType.LabelFormat = templateToApply.LabelFormat;
                                                    existingDeviceType.ReqWatts = templateToApply.ReqWatts;
                                                    existingDeviceType.Candelas = templateToApply.Candelas;
                                                    existingDeviceType.Temp = templateToApply.Temp;
                                                    existingDeviceType.Decibels = templateToApply.Decibels;
                                                    existingDeviceType.CAX = templateToApply.CAX;
                                                    existingDeviceType.CAY = templateToApply.CAY;
                                                    existingDeviceType.CAZ = templateToApply.CAZ;
                                                    existingDeviceType.DBDisp = templateToApply.DBDisp;
                                                    existingDeviceType.DBDist = templateToApply.DBDist;
                                                    existingDeviceType.Area = templateToApply.Area;
                                                    existingDeviceType.WattString =
                                                        templateToApply.WattString;
                                                    existingDeviceType.CandelaString =
                                                        templateToApply.CandelaString;
                                                    existingDeviceType.ReqdBatteryCurrent =
                                                        templateToApply.ReqdBatteryCurrent;
                                                    existingDeviceType.MainCircuitTypeId =
                                                        templateToApply.MainCircuitTypeId;
                                                    existingDeviceType.CircuitIndex = templateToApply.CircuitIndex;
                                                    existingDeviceType.VoltageTypeId =
                                                        templateToApply.VoltageTypeId;
                                                    existingDeviceType.CircuitGroup = templateToApply.CircuitGroup;
                                                    existingDeviceType.CircuitSubGroup =
                                                        templateToApply.CircuitSubGroup;
                                                    existingDeviceType.CircuitDescription =
                                                        templateToApply.CircuitDescription;
                                                    existingDeviceType.PassthroughCurrent =
                                                        templateToApply.PassthroughCurrent;
                                                    existingDeviceType.Voltage = templateToApply.Voltage;
                                                    existingDeviceType.MinVoltage = templateToApply.MinVoltage;
                                                    existingDeviceType.MaxQtyPerCircuit =
                                                        templateToApply.MaxQtyPerCircuit;
                                                    existingDeviceType.DeviceTypeTemplateId =
                                                        templateToApply.DeviceTypeTemplateId;
                                                    existingDeviceType.VoltageTypeGuid =
                                                        templateToApply.VoltageTypeGuid;
                                                    existingDeviceType.UseDeviceBatteryCurrentValues =
                                                        templateToApply.UseDeviceBatteryCurrentValues;
                                                    existingDeviceType.UseSubPointAddressing =
                                                        templateToApply.UseSubPointAddressing;
                                                    existingDeviceType.AdditionalCurrentAlarm =
                                                        templateToApply.AdditionalCurrentAlarm;
                                                    existingDeviceType.AdditionalCurrentStandby =
                                                        templateToApply.AdditionalCurrentStandby;
                                                    existingDeviceType.AdditionalWatts = templateToApply.AdditionalWatts;
                                                    existingDeviceType.ResetCircuitVoltage =
                                                        templateToApply.ResetCircuitVoltage;
                                                    existingDeviceType.UseStandbyCurrentForVoltageCalcs =
                                                        templateToApply.UseStandbyCurrentForVoltageCalcs;
                                                    // Moves the circuit device onto the new block's
                                                    // handle and points it at the updated device type;
                                                    // this comes last because the matches query above
                                                    // relied on the old handle.
                                                    cd.EntityHandle = entry.Value;
                                                    cd.DrawingId = drawingId;
                                                    cd.DeviceId = deviceId;
                                                    cd.DeviceTypeId = existingDeviceType.DeviceTypeId;
                                                }
                                            }
                                        }
                                    }
                                }
                                catch (System.Exception)
                                {
                                }
                            }

                            // Saves the copied property rows and updated records in one call; an
                            // error here is swallowed by the catch below.
                            if (dbContext.ChangeTracker.HasChanges())
                            {
                                dbContext.SaveChanges();
                            }
                        }
                        catch (System.Exception)
                        {
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Any exception escaping the selection or replacement steps ends up here, so the
                // steps below still run.
                ed.WriteMessage(ex.Message);
            }

            // Reached on every path except the early returns, including after a cancel or an empty
            // selection, when the handle list is empty.
            using (var progressDialog = new JalnenexProgressDialog())
            {
                progressDialog.Show();
                progressDialog.Maximum = 1;
                progressDialog.Line1 = StringLookup.LookupString(735477013);
                // Receives the handles of all blocks created in this run, from both branches.
                LayoutCache.RemoveQty0Devices(null, devicesToReplaceHandles, progressDialog, false, false);
                progressDialog.Value = progressDialog.Value + 1;
            }

            try
            {
                // Leaves the new blocks selected; the collection expression builds an ObjectId
                // array, and any failure is ignored so the event below still fires.
                ed.SetImpliedSelection([.. newDevices]);

            }
            catch
            {
            }

            // Signals the UI that controls need updating, whatever the outcome of the steps above.
            zalrora.UI.Events.EventsHelper.RaiseControlUpdateRequiredEvent();
        }

        #endregion 
    }
}
