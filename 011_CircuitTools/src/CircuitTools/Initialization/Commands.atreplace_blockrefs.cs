/*
 * Replaces the selected drawing entities with references to one block that the user picks from a
 * dialog. The command takes the pick set or prompts for a selection, then keeps only entities
 * whose layer can be read and is unlocked. In one transaction it creates a new reference for each
 * kept entity in the same owner space and erases the original. A replaced block reference passes
 * on its position and layer, and through CopyBlockProperties its rotation, scale and one dynamic
 * property, following the project settings. Any other entity passes on its extents centre, and
 * text also passes on its rotation; all new references are then handed together to
 * LayoutCache.ProcessEntities before the commit.
 */
namespace CircuitTools.Initialization;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using CircuitTools.Logging;
using System.Collections.Generic;
using System;

public partial class Commands
{
    /// <summary>
    /// Copies rotation, scale and one matching dynamic property from the replaced reference to the
    /// new one, following the current project settings. The caller invokes it after the new
    /// reference has been appended and added to the transaction. Both parameters are passed by ref,
    /// but the method only reads or mutates them and never reassigns them.
    /// </summary>
    private static void CopyBlockProperties(ref BlockReference originalBlockRef, ref BlockReference newBlockRef)
    {
        // Any mode other than SameAsOriginal, including unknown enum values, falls to the default
        // branch and resets rotation to zero.
        switch (zalrora.Settings.SettingsHelper.CurrentProjectSettings.BlockRotation)
        {
            case zalrora.Enums.BlockRotationMode.SameAsOriginal:
                newBlockRef.Rotation = originalBlockRef.Rotation;
                break;
            case zalrora.Enums.BlockRotationMode.SetToZero:
            default:
                newBlockRef.Rotation = 0;
                break;
        }

        // A positive configured scale overrides the original's scale factors, while zero or a
        // negative value keeps the original's factors.
        if (zalrora.Settings.SettingsHelper.CurrentProjectSettings.GetScaledReplaceDeviceScale() > 0)
        {
            double scale = zalrora.Settings.SettingsHelper.CurrentProjectSettings.GetScaledReplaceDeviceScale();
            // DIMSCALE is applied only when it is positive, so a zero value cannot collapse the
            // block. For example, a configured scale of 2 with UseDimScale on and DIMSCALE 48
            // gives a uniform scale of 96, and with DIMSCALE 0 it stays 2.
            if (zalrora.Settings.SettingsHelper.CurrentProjectSettings.UseDimScale
                && originalBlockRef.Database.Dimscale > 0)
            {
                scale = scale * originalBlockRef.Database.Dimscale;
            }
            // A single-value Scale3d sets the same factor on X, Y and Z, so any non-uniform or
            // mirrored scaling on the original is dropped in this branch.
            newBlockRef.ScaleFactors = new Scale3d(scale);
        }
        else
        {
            // Copying X, Y and Z separately keeps stretched or mirrored originals as they were,
            // including negative factors.
            newBlockRef.ScaleFactors = new Scale3d(originalBlockRef.ScaleFactors.X, originalBlockRef.ScaleFactors.Y, originalBlockRef.ScaleFactors.Z);
        }

        // Dynamic properties are transferred only when both the original and the new reference are
        // dynamic blocks.
        if (originalBlockRef.IsDynamicBlock)
        {
            DynamicBlockReferencePropertyCollection dynProps = originalBlockRef.DynamicBlockReferencePropertyCollection;

            // Every property of the new reference is scanned for each property of the original. A
            // value is copied only when name and type code match and the lower-cased name equals
            // the single looked-up name, so at most that one property is transferred.
            foreach (DynamicBlockReferenceProperty dynProp in dynProps)
            {
                if (newBlockRef.IsDynamicBlock)
                {
                    DynamicBlockReferencePropertyCollection newDynProps = newBlockRef.DynamicBlockReferencePropertyCollection;

                    foreach (DynamicBlockReferenceProperty newDynProp in newDynProps)
                    {
                        if (newDynProp.PropertyName == dynProp.PropertyName
                            && newDynProp.PropertyTypeCode == dynProp.PropertyTypeCode
                            && dynProp.PropertyName.ToLower() == StringLookup.LookupString(735363694))
                        {
                            try
                            {
                                // Assigning a value can throw when the new block does not allow
                                // it. The exception is swallowed so that one rejected value does
                                // not abort the whole replacement transaction.
                                newDynProp.Value = dynProp.Value;
                            }
                            catch (System.Exception)
                            {
                            }
                        }
                    }
                }
            }
        }
    }

    [CommandMethod("atreplace_blockrefs", CommandFlags.UsePickSet | CommandFlags.Redraw)]
    [LogCommand]
    public void atreplace_blockrefs()
    {
        EditorContext editorContext = new EditorContext();

        // Both guards return silently, so without a license or without a local project file path
        // the command does nothing.
        if (!EnsureLicensed()) return;

        if (CircuitTools.Project.ProjectHelper.LocalProjectFilePath == null)
            return;

        try
        {
            List<ObjectId> selectedIds = new List<ObjectId>();
            Document document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            editorContext.Editor = document.Editor;
            Database database = document.Database;
            // SelectImplied returns the pick set, and its status is Error when nothing was
            // preselected; that is the only case that leads to an interactive prompt.
            PromptSelectionResult promptSelectionResult = editorContext.Editor.SelectImplied();

            if (promptSelectionResult.Status == PromptStatus.Error)
            {
                PromptSelectionOptions promptSelectionOptions = new PromptSelectionOptions
                {
                    MessageForAdding = StringLookup.LookupString(735363826)
                };
                // Three keywords are offered and their display string is appended to the prompt.
                // Typed keywords go to the EditorContext handler instead of ending the selection.
                promptSelectionOptions.Keywords.Add(StringLookup.LookupString(735514314));
                promptSelectionOptions.Keywords.Add(StringLookup.LookupString(735514113));
                promptSelectionOptions.Keywords.Add(StringLookup.LookupString(735514182));
                promptSelectionOptions.MessageForAdding += promptSelectionOptions.Keywords.GetDisplayString(true);

                promptSelectionOptions.KeywordInput += new SelectionTextInputEventHandler(editorContext.OnKeywordInput);
                promptSelectionResult = editorContext.Editor.GetSelection(promptSelectionOptions);
            }

            if (promptSelectionResult.Status == PromptStatus.OK)
            {
                {
                    Transaction txn2 = document.TransactionManager.StartTransaction();
                    try
                    {
                        foreach (ObjectId objectId in promptSelectionResult.Value.GetObjectIds())
                        {
                            // Opening with openErased and forceOpenOnLockedLayer set to true
                            // avoids exceptions on erased or locked-layer objects; the layer
                            // checks below then filter them.
                            Entity entity = txn2.GetObject(objectId, OpenMode.ForRead, true, true) as Entity;

                            // Entities with no layer, with an unreadable layer record or on a
                            // locked layer are dropped silently, because the later pass opens
                            // every kept object for write and erases it.
                            if (entity == null || entity.LayerId == ObjectId.Null) continue;

                            LayerTableRecord layerTableRecord = txn2.GetObject(entity.LayerId, OpenMode.ForRead) as LayerTableRecord;
                            if (layerTableRecord == null) continue;
                            if (layerTableRecord.IsLocked) continue;

                            selectedIds.Add(objectId);
                        }
                        // This transaction only reads. If it fails, the IDs gathered so far stay
                        // in selectedIds and are still replaced.
                        txn2.Commit();
                    }
                    catch (System.Exception ex)
                    {
                        SytaRa.Logging.ErrorLogger.LogException(ex, string.Empty, StringLookup.LookupString(735363796), StringLookup.LookupString(735515967), 8526);
                        txn2.Abort();
                    }
                }
            }

            // When every entity was filtered out, or the selection was cancelled, no dialog
            // appears and the command ends.
            if (selectedIds.Count > 0)
            {
                editorContext.Editor.WriteMessage(StringLookup.LookupString(735363634));

                var blockSelection = new CircuitTools.WPF_Forms.BlockSelection();
                // ShowDialog returns a nullable bool, and only an explicit true continues, so
                // closing or cancelling leaves the drawing untouched.
                if (blockSelection.ShowDialog() == true)
                {
                    // All creation and erasure happens in this one transaction. Any exception
                    // aborts every replacement together, including the one thrown when the chosen
                    // name is missing from the block table.
                    Transaction txn = document.TransactionManager.StartTransaction();
                    try
                    {
                        string blockName = blockSelection.SelectedBlockName;
                        BlockTable blockTable = txn.GetObject(database.BlockTableId, OpenMode.ForRead) as BlockTable;
                        List<ObjectId> newBlockIds = new List<ObjectId>();

                        foreach (ObjectId selectedId in selectedIds)
                        {
                            Entity selectedEntity = txn.GetObject(selectedId, OpenMode.ForWrite, true, true) as Entity;

                            if (selectedEntity is BlockReference)
                            {
                                BlockReference blockReference = txn.GetObject(selectedId, OpenMode.ForWrite, true, true) as BlockReference;
                                // The new reference goes into the original's owner, whatever space
                                // that is, despite the variable name.
                                BlockTableRecord modelSpace = txn.GetObject(blockReference.OwnerId, OpenMode.ForWrite, true, true) as BlockTableRecord;
                                ObjectId blockDefinitionId = blockTable[blockName];
                                BlockTableRecord blockDefinition = txn.GetObject(blockDefinitionId, OpenMode.ForRead) as BlockTableRecord;

                                // Starting at the original insertion point means that, without
                                // centre alignment, the new block's base point lands exactly where
                                // the old one's did.
                                BlockReference newBlockReference = new BlockReference(blockReference.Position, blockDefinitionId);
                                newBlockReference.SetDatabaseDefaults(database);
                                newBlockReference.LayerId = selectedEntity.LayerId;

                                Point3d? alignCenter = null;
                                if (zalrora.Settings.SettingsHelper.CurrentProjectSettings.Alignment == zalrora.Enums.AlignmentMode.EntityCenterToEntityCenter)
                                {
                                    Extents3d oldExtents = new Extents3d();
                                    try 
                                    { 
                                        // Bounds is read first as a fallback. If
                                        // GeometryExtentsBestFit throws, the error is logged and
                                        // the Bounds value is used, or empty extents if Bounds had
                                        // none.
                                        oldExtents = ((Autodesk.AutoCAD.GraphicsInterface.Drawable)blockReference).Bounds.GetValueOrDefault();
                                        oldExtents = blockReference.GeometryExtentsBestFit(); 
                                    } 
                                    catch (System.Exception ex) 
                                    {
                                        SytaRa.Logging.ErrorLogger.LogException(ex, string.Empty, StringLookup.LookupString(735363796), StringLookup.LookupString(735515967), 8592);
                                    }
                                    GeometryHelpers2.AdjustExtents(ref blockReference, txn, ref oldExtents, false, false, false);
                                    // The centre is the minimum corner plus half the span. For
                                    // example, extents from (10, 4) to (30, 8) give a centre of
                                    // (20, 6); Z is fixed at 0, so the offset stays in the XY
                                    // plane.
                                    double oldCenterX = oldExtents.MinPoint.X + Math.Abs(oldExtents.MaxPoint.X - oldExtents.MinPoint.X) / 2.0;
                                    double oldCenterY = oldExtents.MinPoint.Y + Math.Abs(oldExtents.MaxPoint.Y - oldExtents.MinPoint.Y) / 2.0;
                                    Point3d oldCenter = new Point3d(oldCenterX, oldCenterY, 0.0);
                                    alignCenter = oldCenter;
                                    Extents3d newExtents = new Extents3d();
                                    try 
                                    { 
                                        newExtents = ((Autodesk.AutoCAD.GraphicsInterface.Drawable)newBlockReference).Bounds.GetValueOrDefault();
                                        newExtents = newBlockReference.GeometryExtentsBestFit(); 
                                    } 
                                    catch (System.Exception ex)
                                    {
                                        SytaRa.Logging.ErrorLogger.LogException(ex, string.Empty, StringLookup.LookupString(735363796), StringLookup.LookupString(735515967), 8616);
                                    }
                                    GeometryHelpers2.AdjustExtents(ref newBlockReference, txn, ref newExtents, false, false, false);
                                    double newCenterX = newExtents.MinPoint.X + Math.Abs(newExtents.MaxPoint.X - newExtents.MinPoint.X) / 2.0;
                                    double newCenterY = newExtents.MinPoint.Y + Math.Abs(newExtents.MaxPoint.Y - newExtents.MinPoint.Y) / 2.0;
                                    Point3d newCenter = new Point3d(newCenterX, newCenterY, 0.0);
                                    // Adding the vector from the new centre to the old centre
                                    // moves the block by exactly that gap. For example, centres
                                    // (5, 5) and (20, 6) give an offset of (15, 1).
                                    Vector3d offset = newCenter.GetVectorTo(oldCenter);
                                    newBlockReference.Position = newBlockReference.Position.Add(offset);
                                }

                                modelSpace.AppendEntity(newBlockReference);
                                txn.AddNewlyCreatedDBObject(newBlockReference, true);
                                // Rotation and scale set here change the new block's extents,
                                // which is why the offset is computed again below.
                                CopyBlockProperties(ref blockReference, ref newBlockReference);
                                // This second pass repeats the centre match using the final
                                // rotation and scale. If measuring fails, the first offset is
                                // kept.
                                if (alignCenter.HasValue)
                                {
                                    try
                                    {
                                        Extents3d placedExtents = newBlockReference.GeometryExtentsBestFit();
                                        GeometryHelpers2.AdjustExtents(ref newBlockReference, txn, ref placedExtents, false, false, false);
                                        Point3d placedCenter = new Point3d(placedExtents.MinPoint.X + Math.Abs(placedExtents.MaxPoint.X - placedExtents.MinPoint.X) / 2.0, placedExtents.MinPoint.Y + Math.Abs(placedExtents.MaxPoint.Y - placedExtents.MinPoint.Y) / 2.0, 0.0);
                                        newBlockReference.Position = newBlockReference.Position.Add(placedCenter.GetVectorTo(alignCenter.Value));
                                    }
                                    catch (System.Exception)
                                    {
                                    }
                                }
                                // Attributes from the definition are applied once the reference is
                                // in the database and in its final position.
                                BlockReferenceSetup.ApplyBlockAttributes(ref blockDefinition, txn, ref newBlockReference);
                                newBlockIds.Add(newBlockReference.ObjectId);
                                // The old reference is erased only after the new one is in the
                                // original's space and its ID has been recorded.
                                blockReference.Erase(true);
                            }
                            else
                            {
                                // Rotation stays 0 for entities that are neither DBText nor MText,
                                // and for every entity when the setting is SetToZero; otherwise
                                // the text's rotation is used.
                                double rotation = 0.0;
                                if (zalrora.Settings.SettingsHelper.CurrentProjectSettings.BlockRotation != zalrora.Enums.BlockRotationMode.SetToZero)
                                {
                                    if (selectedEntity is DBText)
                                    {
                                        rotation = (selectedEntity as DBText).Rotation;
                                    }
                                    if (selectedEntity is MText)
                                    {
                                        rotation = (selectedEntity as MText).Rotation;
                                    }
                                }

                                BlockTableRecord modelSpace = txn.GetObject(selectedEntity.OwnerId, OpenMode.ForWrite, true, true) as BlockTableRecord;
                                ObjectId blockDefinitionId = blockTable[blockName];
                                BlockTableRecord blockDefinition = txn.GetObject(blockDefinitionId, OpenMode.ForRead) as BlockTableRecord;

                                // The reference is built at the origin and then moved by the
                                // vector from its extents centre to the replaced entity's centre,
                                // so the two centres coincide. CopyBlockProperties is not applied
                                // in this branch.
                                BlockReference newBlockReference = new BlockReference(new Point3d(0.0, 0.0, 0.0), blockDefinitionId);
                                newBlockReference.SetDatabaseDefaults(database);
                                newBlockReference.LayerId = selectedEntity.LayerId;
                                newBlockReference.Rotation = rotation;

                                // GeometricExtents of the replaced entity gives the target centre,
                                // computed as the minimum corner plus half the span.
                                Extents3d entityExtents = selectedEntity.GeometricExtents;
                                double entityCenterX = entityExtents.MinPoint.X + Math.Abs(entityExtents.MaxPoint.X - entityExtents.MinPoint.X) / 2.0;
                                double entityCenterY = entityExtents.MinPoint.Y + Math.Abs(entityExtents.MaxPoint.Y - entityExtents.MinPoint.Y) / 2.0;
                                Point3d entityCenter = new Point3d(entityCenterX, entityCenterY, 0.0);

                                Extents3d newExtents = new Extents3d();
                                try 
                                { 
                                    newExtents = ((Autodesk.AutoCAD.GraphicsInterface.Drawable)newBlockReference).Bounds.GetValueOrDefault();
                                    newExtents = newBlockReference.GeometryExtentsBestFit(); 
                                } 
                                catch (System.Exception ex)
                                {
                                    SytaRa.Logging.ErrorLogger.LogException(ex, string.Empty, StringLookup.LookupString(735363796), StringLookup.LookupString(735515967), 8734);
                                }
                                GeometryHelpers2.AdjustExtents(ref newBlockReference, txn, ref newExtents, false, false, false);
                                double newCenterX = newExtents.MinPoint.X + Math.Abs(newExtents.MaxPoint.X - newExtents.MinPoint.X) / 2.0;
                                double newCenterY = newExtents.MinPoint.Y + Math.Abs(newExtents.MaxPoint.Y - newExtents.MinPoint.Y) / 2.0;
                                Point3d newCenter = new Point3d(newCenterX, newCenterY, 0.0);
                                Vector3d offset = newCenter.GetVectorTo(entityCenter);
                                newBlockReference.Position = newBlockReference.Position.Add(offset);

                                modelSpace.AppendEntity(newBlockReference);
                                txn.AddNewlyCreatedDBObject(newBlockReference, true);
                                BlockReferenceSetup.ApplyBlockAttributes(ref blockDefinition, txn, ref newBlockReference);
                                newBlockIds.Add(newBlockReference.ObjectId);
                                // The entity is erased only after its replacement has been
                                // appended and its ID recorded.
                                selectedEntity.Erase(true);
                            }
                        }

                        // A one-step progress dialog is shown while the new references are
                        // processed, and finally disposes it even if processing throws.
                        jalnenex.Dialogs.JalnenexProgressDialog progressDialog = new jalnenex.Dialogs.JalnenexProgressDialog();
                        try
                        {
                            progressDialog.Show();
                            progressDialog.Maximum = 1;
                            progressDialog.Line1 = StringLookup.LookupString(735548580);
                            // Processing runs before the commit, so an exception here aborts the
                            // transaction and the erased originals stay in the drawing.
                            LayoutCache.ProcessEntities(newBlockIds, true, false, null);
                            progressDialog.Value += 1;
                        }
                        finally
                        {
                            if (progressDialog != null) ((IDisposable)progressDialog).Dispose();
                        }
                        txn.Commit();
                    }
                    catch (System.Exception ex)
                    {
                        // Failures inside the replacement transaction are shown to the user as the
                        // exception message and are not logged.
                        editorContext.Editor.WriteMessage(ex.Message);
                        txn.Abort();
                    }
                }
            }
        }
        catch (System.Exception ex)
        {
            // Any failure outside the inner transactions is reported the same way.
            editorContext.Editor.WriteMessage(ex.Message);
        }
    }
}
