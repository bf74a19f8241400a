/*
 * Adds connection-status badges on top of the normal display of block references. WorldDraw first
 * draws the entity as usual through the base overrule. Then, outside plotting, and only when a
 * project file exists, the setting is on and model space is current, it reads the entity-info
 * record stored on the block reference. Depending on that record's flags, and on whether its
 * drawing id and handle match the current drawing and this reference, it draws scaled clones of up
 * to three icon blocks from ProjectDocumentHandler at the top-left corner of the reference's
 * extents. Each database read runs in its own open-close transaction, and errors raised while
 * building badges are logged while the base result is still returned.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using BelveTix.AutocadDrawing.Helpers;
using BelveTix.AutocadDrawing.Models;
using CircuitTools.Project;
using zalrora.Settings;
using SytaRa.Logging;

/// <summary>
/// A drawable overrule that only adds geometry to what the base draw produces; the value it returns
/// is always the base draw's result.
/// </summary>
internal sealed class ConnectionStatusOverrule : DrawableOverrule
{
    private static ConnectionStatusOverrule instance;

    public override bool IsApplicable(RXObject overruledSubject)
    {
        // EntityVisibilityCache.tem alone decides which objects get this overrule; WorldDraw still
        // checks for a block reference itself before drawing anything.
        return EntityVisibilityCache.tem(overruledSubject);
    }

    public override bool WorldDraw(Drawable drawable, WorldDraw draw)
    {
        // The base drawing runs first so the entity itself always appears, and every exit below
        // returns this same result.
        bool result = base.WorldDraw(drawable, draw);
        // Badges are for the screen only, so plot generation gets the plain entity.
        if (draw.Context != null && draw.Context.IsPlotGeneration)
        {
            return result;
        }

        // Returns when there is no local project file or when every Guid from LayoutCache.GetDrawingIds is
        // non-empty. An empty sequence also returns here, because All is true for no elements.
        if (ProjectHelper.LocalProjectFilePath == null || LayoutCache.GetDrawingIds().All(id => id != Guid.Empty))
        {
            return result;
        }

        // The project setting is read on every draw, so turning it off hides the badges the next
        // time the entity is drawn.
        if (!SettingsHelper.CurrentProjectSettings.ShowConnectedStatusIcons)
        {
            return result;
        }

        DBObject dbObject = drawable as DBObject;
        // Anything other than a block reference skips the badges; blockReference is the same
        // object, kept for Bounds and GeometryExtentsBestFit.
        if (dbObject is BlockReference)
        {
            BlockReference blockReference = drawable as BlockReference;
            try
            {
                Database database = dbObject.Database;
                // An entity with no database or an invalid id cannot be opened through a
                // transaction, so it is drawn plain.
                if (database == null || !dbObject.ObjectId.IsValid)
                {
                    return result;
                }

                // Badges are drawn only while model space is the current space; in any other space
                // this read-only transaction is committed and the method returns.
                using (OpenCloseTransaction spaceTransaction = database.TransactionManager.StartOpenCloseTransaction())
                {
                    ObjectId modelSpaceId = (spaceTransaction.GetObject(database.BlockTableId, OpenMode.ForRead) as BlockTable)[BlockTableRecord.ModelSpace];
                    if (database.CurrentSpaceId != modelSpaceId)
                    {
                        spaceTransaction.Commit();
                        return result;
                    }

                    spaceTransaction.Commit();
                }

                // Stays null when the helper returns null or reading throws (the catch aborts the
                // transaction); then none of the three badges below is drawn.
                XRecordEntityInfo xRecordEntityInfo = null;
                using (OpenCloseTransaction infoTransaction = database.TransactionManager.StartOpenCloseTransaction())
                {
                    try
                    {
                        xRecordEntityInfo = XRecordHelper.GetXRecordSetting<XRecordEntityInfo>(dbObject, database, infoTransaction, StringLookup.LookupString(735524873));
                        infoTransaction.Commit();
                    }
                    catch
                    {
                        infoTransaction.Abort();
                    }
                }

                // First badge: the record has no assigned device types, the icon block id is set,
                // and the record's original drawing id and handle match the current drawing and
                // this reference's handle.
                if (xRecordEntityInfo != null && xRecordEntityInfo.HasNoAssignedDeviceTypes && ProjectDocumentHandler.ConnectedBlockId() != ObjectId.Null && xRecordEntityInfo.OriginalDrawingId == LayoutCache.CurrentId && xRecordEntityInfo.OriginalHandle == dbObject.Handle.ToString())
                {
                    using (OpenCloseTransaction missingTransaction = database.TransactionManager.StartOpenCloseTransaction())
                    {
                        try
                        {
                            // Starts as a default Extents3d and is replaced only when Bounds has a
                            // value; if GeometryExtentsBestFit throws, the extents from Bounds set
                            // just before are kept and the error is logged without stopping the
                            // badge.
                            Extents3d missingDeviceTypeExtents = new Extents3d();
                            Extents3d? bounds = blockReference.Bounds;
                            if (bounds.HasValue)
                            {
                                try
                                {
                                    bounds = blockReference.Bounds;
                                    missingDeviceTypeExtents = bounds.GetValueOrDefault();
                                    missingDeviceTypeExtents = blockReference.GeometryExtentsBestFit();
                                }
                                catch (System.Exception ex)
                                {
                                    ErrorLogger.LogException(ex, string.Empty);
                                }
                            }

                            missingDeviceTypeExtents.ExpandBy(new Vector3d(SettingsHelper.CurrentProjectSettings.GetScaledDeviceHighlightPadding(), SettingsHelper.CurrentProjectSettings.GetScaledDeviceHighlightPadding(), 0.0));
                            missingDeviceTypeExtents.ExpandBy(new Vector3d(-SettingsHelper.CurrentProjectSettings.GetScaledDeviceHighlightPadding(), -SettingsHelper.CurrentProjectSettings.GetScaledDeviceHighlightPadding(), 0.0));
                            double scaledConnectionStatusIconSize = SettingsHelper.CurrentProjectSettings.GetScaledConnectionStatusIconSize();
                            // The open-erased and force-open-on-locked-layer flags are set so the
                            // icon block can still be read; if the result is not a
                            // BlockTableRecord, no badge is drawn.
                            BlockTableRecord iconBlock = missingTransaction.GetObject(ProjectDocumentHandler.ConnectedBlockId(), OpenMode.ForRead, true, true) as BlockTableRecord;
                            if (iconBlock != null)
                            {
                                foreach (ObjectId item in iconBlock)
                                {
                                    Entity iconEntity = missingTransaction.GetObject(item, OpenMode.ForRead, true, true) as Entity;
                                    if (iconEntity != null)
                                    {
                                        // Each icon entity is cloned, so the scaling and the move
                                        // act on a copy outside the database and the icon block's
                                        // own entities are left unchanged; the copy is disposed
                                        // once drawn.
                                        Entity iconCopy = iconEntity.Clone() as Entity;
                                        if (iconCopy != null)
                                        {
                                            // The copy is scaled by the icon size s about the icon
                                            // block's origin, then moved by the vector from (s/2,
                                            // -s/2) to the extents' top-left corner, so the copy's
                                            // point (s/2, -s/2) lands on that corner. With s = 2
                                            // and extents from (10, 0) to (20, 5), topLeft is (10,
                                            // 5) and the offset is (9, 6), so (1, -1) moves to
                                            // (10, 5).
                                            iconCopy.TransformBy(Matrix3d.Scaling(scaledConnectionStatusIconSize, iconBlock.Origin));
                                            Point3d topLeft = new Point3d(missingDeviceTypeExtents.MinPoint.X, missingDeviceTypeExtents.MaxPoint.Y, 0.0);
                                            Vector3d offset = new Point3d(scaledConnectionStatusIconSize / 2.0, -scaledConnectionStatusIconSize / 2.0, 0.0).GetVectorTo(topLeft);
                                            iconCopy.TransformBy(Matrix3d.Displacement(offset));
                                            draw.Geometry.Draw(iconCopy);
                                            iconCopy.Dispose();
                                        }
                                    }
                                }
                            }

                            missingTransaction.Commit();
                        }
                        catch
                        {
                            // A failure while drawing this badge aborts only its own transaction;
                            // the later badges are still tried.
                            missingTransaction.Abort();
                        }
                    }
                }

                // Second badge: the same identity test as the first, but for unconnected device
                // types and with its own icon block. When both flags are set, both icons are drawn
                // at the same corner and the same size.
                if (xRecordEntityInfo != null && xRecordEntityInfo.HasUnconnectedDeviceTypes && ProjectDocumentHandler.UnconnectedBlockId() != ObjectId.Null && xRecordEntityInfo.OriginalDrawingId == LayoutCache.CurrentId && xRecordEntityInfo.OriginalHandle == dbObject.Handle.ToString())
                {
                    using (OpenCloseTransaction unconnectedTransaction = database.TransactionManager.StartOpenCloseTransaction())
                    {
                        try
                        {
                            Extents3d unconnectedDeviceTypesExtents = new Extents3d();
                            Extents3d? bounds = blockReference.Bounds;
                            if (bounds.HasValue)
                            {
                                try
                                {
                                    bounds = blockReference.Bounds;
                                    unconnectedDeviceTypesExtents = bounds.GetValueOrDefault();
                                    unconnectedDeviceTypesExtents = blockReference.GeometryExtentsBestFit();
                                }
                                catch (System.Exception ex2)
                                {
                                    ErrorLogger.LogException(ex2, string.Empty);
                                }
                            }

                            unconnectedDeviceTypesExtents.ExpandBy(new Vector3d(SettingsHelper.CurrentProjectSettings.GetScaledDeviceHighlightPadding(), SettingsHelper.CurrentProjectSettings.GetScaledDeviceHighlightPadding(), 0.0));
                            unconnectedDeviceTypesExtents.ExpandBy(new Vector3d(-SettingsHelper.CurrentProjectSettings.GetScaledDeviceHighlightPadding(), -SettingsHelper.CurrentProjectSettings.GetScaledDeviceHighlightPadding(), 0.0));
                            double scaledConnectionStatusIconSize2 = SettingsHelper.CurrentProjectSettings.GetScaledConnectionStatusIconSize();
                            BlockTableRecord iconBlock2 = unconnectedTransaction.GetObject(ProjectDocumentHandler.UnconnectedBlockId(), OpenMode.ForRead, true, true) as BlockTableRecord;
                            if (iconBlock2 != null)
                            {
                                foreach (ObjectId item2 in iconBlock2)
                                {
                                    Entity iconEntity2 = unconnectedTransaction.GetObject(item2, OpenMode.ForRead, true, true) as Entity;
                                    if (iconEntity2 != null)
                                    {
                                        Entity iconCopy2 = iconEntity2.Clone() as Entity;
                                        if (iconCopy2 != null)
                                        {
                                            iconCopy2.TransformBy(Matrix3d.Scaling(scaledConnectionStatusIconSize2, iconBlock2.Origin));
                                            Point3d topLeft2 = new Point3d(unconnectedDeviceTypesExtents.MinPoint.X, unconnectedDeviceTypesExtents.MaxPoint.Y, 0.0);
                                            Vector3d offset2 = new Point3d(scaledConnectionStatusIconSize2 / 2.0, -scaledConnectionStatusIconSize2 / 2.0, 0.0).GetVectorTo(topLeft2);
                                            iconCopy2.TransformBy(Matrix3d.Displacement(offset2));
                                            draw.Geometry.Draw(iconCopy2);
                                            iconCopy2.Dispose();
                                        }
                                    }
                                }
                            }

                            unconnectedTransaction.Commit();
                        }
                        catch
                        {
                            unconnectedTransaction.Abort();
                        }
                    }
                }

                // Third badge is the opposite identity case, where the record names another
                // drawing or another handle. It ignores the device-type flags and can never be
                // drawn together with the first two.
                if (xRecordEntityInfo != null && ProjectDocumentHandler.OtherBlockId() != ObjectId.Null && (xRecordEntityInfo.OriginalDrawingId != LayoutCache.CurrentId || xRecordEntityInfo.OriginalHandle != dbObject.Handle.ToString()))
                {
                    using (OpenCloseTransaction otherTransaction = database.TransactionManager.StartOpenCloseTransaction())
                    {
                        try
                        {
                            Extents3d expandAllExtents = new Extents3d();
                            Extents3d? bounds = blockReference.Bounds;
                            if (bounds.HasValue)
                            {
                                try
                                {
                                    bounds = blockReference.Bounds;
                                    expandAllExtents = bounds.GetValueOrDefault();
                                    expandAllExtents = blockReference.GeometryExtentsBestFit();
                                }
                                catch (System.Exception ex3)
                                {
                                    ErrorLogger.LogException(ex3, string.Empty);
                                }
                            }

                            expandAllExtents.ExpandBy(new Vector3d(SettingsHelper.CurrentProjectSettings.GetScaledDeviceHighlightPadding(), SettingsHelper.CurrentProjectSettings.GetScaledDeviceHighlightPadding(), 0.0));
                            expandAllExtents.ExpandBy(new Vector3d(-SettingsHelper.CurrentProjectSettings.GetScaledDeviceHighlightPadding(), -SettingsHelper.CurrentProjectSettings.GetScaledDeviceHighlightPadding(), 0.0));
                            double scaledConnectionStatusIconSize3 = SettingsHelper.CurrentProjectSettings.GetScaledConnectionStatusIconSize();
                            BlockTableRecord iconBlock3 = otherTransaction.GetObject(ProjectDocumentHandler.OtherBlockId(), OpenMode.ForRead, true, true) as BlockTableRecord;
                            if (iconBlock3 != null)
                            {
                                foreach (ObjectId item3 in iconBlock3)
                                {
                                    Entity iconEntity3 = otherTransaction.GetObject(item3, OpenMode.ForRead, true, true) as Entity;
                                    if (iconEntity3 != null)
                                    {
                                        Entity iconCopy3 = iconEntity3.Clone() as Entity;
                                        if (iconCopy3 != null)
                                        {
                                            // The placement is the same as for the first badge;
                                            // only the icon block differs.
                                            iconCopy3.TransformBy(Matrix3d.Scaling(scaledConnectionStatusIconSize3, iconBlock3.Origin));
                                            Point3d topLeft3 = new Point3d(expandAllExtents.MinPoint.X, expandAllExtents.MaxPoint.Y, 0.0);
                                            Vector3d offset3 = new Point3d(scaledConnectionStatusIconSize3 / 2.0, -scaledConnectionStatusIconSize3 / 2.0, 0.0).GetVectorTo(topLeft3);
                                            iconCopy3.TransformBy(Matrix3d.Displacement(offset3));
                                            draw.Geometry.Draw(iconCopy3);
                                            iconCopy3.Dispose();
                                        }
                                    }
                                }
                            }

                            otherTransaction.Commit();
                        }
                        catch
                        {
                            otherTransaction.Abort();
                        }
                    }
                }
            }
            catch (System.Exception ex4)
            {
                // Errors from any step after the block-reference test are logged with an empty
                // message, and drawing falls through to return the base result.
                ErrorLogger.LogException(ex4, string.Empty);
            }
        }

        return result;
    }
}
