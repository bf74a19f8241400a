/*
 * Zooms the active AutoCAD editor view onto entities, including entities nested inside block
 * definitions, and can select or highlight them. Because a nested entity's extents are in its
 * block definition's coordinates, ApplyOwnerTransform climbs from the owning definition through
 * the first live reference to it, applying each reference's BlockTransform until it reaches a
 * model or paper space record. GetBlockNamePath and GetBlockPath follow the same
 * first-live-reference chain to build a FullSubentityPath for highlighting.
 * ZoomToObjectIdCollection joins the lifted extents in display coordinates and fits the current
 * view to them. Each public zoom opens its own transaction on the active document.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using SytaRa.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using HC = BelveTix.AutocadDrawing.Helpers.HiddenCore;

namespace BelveTix.AutocadDrawing.Helpers
{
    public class ZoomHelper
    {
        public ZoomHelper() { }

        /// <summary>
        /// Recursive: after lifting the extents by one reference's BlockTransform, it repeats from
        /// that reference's own owner, so the transforms are applied innermost first. Any exception
        /// stops the climb and leaves the extents as lifted so far. The prefix test on lowercased
        /// names also stops at layout records whose names only begin with the paper space name,
        /// such as numbered paper space records.
        /// </summary>
        internal static void ApplyOwnerTransform(Transaction tr, ref Entity ent, ref Extents3d transformedExtents)
        {
            try
            {
                if (ent.OwnerId == ObjectId.Null)
                    return;

                BlockTableRecord blockTableRecord = tr.GetObject(ent.OwnerId, OpenMode.ForRead) as BlockTableRecord;
                if (blockTableRecord == null) return;

                string blkName = blockTableRecord.Name;
                if (blkName.ToLower().StartsWith(BlockTableRecord.ModelSpace.ToLower()) ||
                    blkName.ToLower().StartsWith(BlockTableRecord.PaperSpace.ToLower()))
                    return;

                // Only direct references are requested, and the first one that still opens as a
                // live entity is the one used, so a definition inserted several times is always
                // lifted through that single reference.
                ObjectIdCollection oIds = blockTableRecord.GetBlockReferenceIds(true, false);
                ObjectId oId = GetFirstValidObjectId(oIds, tr);
                if (oIds.Count == 0 || oId == ObjectId.Null)
                    return;

                BlockReference blockRef = tr.GetObject(oId, OpenMode.ForRead, true, true) as BlockReference;
                Entity blockRefEntity = blockRef;
                transformedExtents.TransformBy(blockRef.BlockTransform);
                ApplyOwnerTransform(tr, ref blockRefEntity, ref transformedExtents);
            }
            catch
            { }
        }
        /// <summary>
        /// Unlike the recursive overload, the chain is given by the caller: each BlockReference in
        /// containers applies its BlockTransform in array order, ids that are not block references
        /// are ignored, and a null array leaves the extents unchanged.
        /// </summary>
        internal static void ApplyOwnerTransform(Transaction tr, Entity ent, ref Extents3d transformedExtents, ObjectId[] containers)
        {
            try
            {
                if (containers == null) return;

                foreach (ObjectId item in containers)
                {
                    DBObject dbObject = tr.GetObject(item, OpenMode.ForRead);

                    if (dbObject is BlockReference)
                    {
                        BlockReference blockRef = dbObject as BlockReference;

                        BlockTableRecord blockTableRecord = tr.GetObject(blockRef.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                        if (!blockTableRecord.Name.ToLower().StartsWith(BlockTableRecord.ModelSpace.ToLower())
                            && !blockTableRecord.Name.ToLower().StartsWith(BlockTableRecord.PaperSpace.ToLower()))
                        {
                            transformedExtents.TransformBy(blockRef.BlockTransform);
                        }
                    }
                }
            }
            catch
            { }
        }
        /// <summary>
        /// Finds the first entity in oIds whose lifted extents, projected to XY, fully contain the
        /// target extents, or ObjectId.Null when none do. Coordinates are narrowed to float and Z
        /// is dropped, so only the plan rectangle is compared.
        /// </summary>
        internal static ObjectId GetIntersectingObjectId(Extents3d transformedEntityExtents, ObjectIdCollection oIds, Transaction tr)
        {
            try
            {
                var cmBounds = RectangleF.FromLTRB((float)transformedEntityExtents.MinPoint.X,
                (float)transformedEntityExtents.MinPoint.Y, (float)transformedEntityExtents.MaxPoint.X,
                (float)transformedEntityExtents.MaxPoint.Y);

                foreach (ObjectId oId in oIds)
                {
                    bool hasBeenJustErased = false;
                    Entity ent = null;
                    try
                    {
                        DBObject dbObject = tr.GetObject(oId, OpenMode.ForRead, true);
                        ent = dbObject as Entity;
                        // Reading a property probes the opened object; if that throws, or if the
                        // object is not an Entity so that ent is null, the id is treated as erased
                        // and skipped.
                        _ = ent.BlockName;
                    }
                    catch (Exception)
                    { //. Entity Deleted.
                        hasBeenJustErased = true;
                    }

                    if (ent != null && !hasBeenJustErased && !ent.IsErased && !oId.IsEffectivelyErased)
                    {
                        // This read sits outside the inner try, so an entity without computable
                        // extents reaches the outer catch and ends the whole search with
                        // ObjectId.Null.
                        Extents3d xExtents = ent.GeometricExtents;
                        ApplyOwnerTransform(tr, ref ent, ref xExtents);
                        var xBounds = RectangleF.FromLTRB((float)xExtents.MinPoint.X,
                     (float)xExtents.MinPoint.Y, (float)xExtents.MaxPoint.X,
                    (float)xExtents.MaxPoint.Y);

                        //. If the Entity being Iterated contains the CommandMessage Entity.
                        if (xBounds.Contains(cmBounds))
                        {
                            return oId;
                        }
                    }
                }
            }
            catch { }
            return ObjectId.Null;
        }
        /// <summary>
        /// Returns the first id that opens, even when erased, as an Entity whose property probe
        /// does not throw, and that is neither erased nor effectively erased; otherwise
        /// ObjectId.Null, also for an empty collection.
        /// </summary>
        internal static ObjectId GetFirstValidObjectId(ObjectIdCollection oIds, Transaction tr)
        {
            try
            {
                foreach (ObjectId oId in oIds)
                {
                    bool hasBeenJustErased = false;
                    Entity ent = null;
                    try
                    {
                        DBObject dbObject = tr.GetObject(oId, OpenMode.ForRead, true);
                        ent = dbObject as Entity;
                        _ = ent.BlockName;
                    }
                    catch (Exception)
                    { //. Entity Deleted.
                        hasBeenJustErased = true;
                    }

                    if (ent != null && !hasBeenJustErased && !ent.IsErased && !oId.IsEffectivelyErased)
                        return oId;
                }
            }
            catch { }
            return ObjectId.Null;
        }
        /// <summary>
        /// Turns a name chain from GetBlockNamePath, outermost first, into a FullSubentityPath.
        /// Model and paper space names are skipped; each other name contributes the first live
        /// reference to that block, and the entity's own id is appended last. For ["*Model_Space",
        /// "A", "B"] the path is [first reference of A, first reference of B, entity]. A name
        /// missing from the block table makes the indexer throw, and that exception is not caught
        /// here.
        /// </summary>
        internal static FullSubentityPath GetBlockPath(Transaction tr, Database db, List<string> blockNamePath, Entity ent)
        {
            ArrayList fullpath = new ArrayList();
            DBObject dbObject = tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            BlockTable blockTable = dbObject as BlockTable;

            for (int i = 0; i < blockNamePath.Count; i++)
            {
                if (!blockNamePath[i].ToLower().StartsWith(BlockTableRecord.ModelSpace.ToLower()) &&
                    !blockNamePath[i].ToLower().StartsWith(BlockTableRecord.PaperSpace.ToLower()))
                {
                    BlockTableRecord bltr = tr.GetObject(blockTable[blockNamePath[i]], OpenMode.ForRead) as BlockTableRecord;

                    ObjectIdCollection oIds = bltr.GetBlockReferenceIds(true, false);
                    ObjectId oId = GetFirstValidObjectId(oIds, tr);

                    // A block with no live reference adds nothing, so the path becomes shorter
                    // instead of holding a null id.
                    if (oIds.Count > 0 && oId != ObjectId.Null)
                    {
                        fullpath.Add(oId);
                    }
                }
            }

            fullpath.Add(ent.ObjectId);

            FullSubentityPath fsPath = new FullSubentityPath((ObjectId[])fullpath.ToArray(typeof(ObjectId)), GetSubentityId());

            return fsPath;
        }
        /// <summary>
        /// Collects owner block names from innermost outward through the first live reference at
        /// each level, then reverses the list once the climb ends at a model or paper space record,
        /// or at a block with no live reference, so that the outermost owner comes first.
        /// </summary>
        internal static void GetBlockNamePath(Transaction tr, Entity ent, ref List<string> ownerBlockNamePath)
        {
            try
            {
                if (ent.OwnerId == ObjectId.Null)
                    return;

                BlockTableRecord blockTableRecord = tr.GetObject(ent.OwnerId, OpenMode.ForRead) as BlockTableRecord;
                if (blockTableRecord == null) return;

                string blkName = blockTableRecord.Name;
                if (blkName.ToLower().StartsWith(BlockTableRecord.ModelSpace.ToLower()) ||
                    blkName.ToLower().StartsWith(BlockTableRecord.PaperSpace.ToLower()))
                {
                    ownerBlockNamePath.Add(blkName);
                    ownerBlockNamePath.Reverse();
                    return;
                }

                ObjectIdCollection oIds = blockTableRecord.GetBlockReferenceIds(true, false);
                ObjectId oId = GetFirstValidObjectId(oIds, tr);
                if (oIds.Count == 0 || oId == ObjectId.Null)
                {
                    ownerBlockNamePath.Add(blkName);
                    ownerBlockNamePath.Reverse();
                    return;
                }

                ownerBlockNamePath.Add(blkName);
                BlockReference blockRef = tr.GetObject(oId, OpenMode.ForRead, true, true) as BlockReference;
                GetBlockNamePath(tr, blockRef, ref ownerBlockNamePath);
            }
            catch
            { }
        }

        /// <summary>
        /// Shortcut that zooms to one entity and selects it.
        /// </summary>
        public static void ZoomToObjectId(ObjectId oId)
        {
            ZoomToObjectIdCollection(new ObjectIdCollection(new[] { oId }), true);
        }
        /// <summary>
        /// Switches to the model layout and fits the view around the database extents with a 20
        /// percent margin; an empty model space leaves the view unchanged.
        /// </summary>
        public static void ZoomExtents()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            Autodesk.AutoCAD.EditorInput.Editor ed = doc.Editor;

            if (LayoutManager.Current.CurrentLayout != HC.ModelTab)
            {
                LayoutManager.Current.CurrentLayout = HC.ModelTab;
            }

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                using (ViewTableRecord view = ed.GetCurrentView())
                {
                    try
                    {
                        // The view extents calculated here would be in DCS
                        // So they must be transformed to WCS
                        Matrix3d viewAxis = Matrix3d.PlaneToWorld(view.ViewDirection);
                        viewAxis = Matrix3d.Displacement(view.Target - Point3d.Origin) * viewAxis;
                        viewAxis = Matrix3d.Rotation(-view.ViewTwist, view.ViewDirection, view.Target) * viewAxis;
                        viewAxis = viewAxis.Inverse();

                        BlockTable bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                        BlockTableRecord btr = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;

                        // if model space is not empty
                        int entCounter = 0;
                        // Only whether model space has at least one entry matters, so enumeration
                        // stops at the first id.
                        foreach (ObjectId id in btr)
                        {
                            entCounter++;
                            break;
                        }

                        if (entCounter > 0)
                        {
                            Extents3d extents = new Extents3d(db.Extmin, db.Extmax);
                            extents.TransformBy(viewAxis);

                            double viewRatio = view.Width / view.Height;

                            double width = (extents.MaxPoint.X - extents.MinPoint.X);
                            double height = (extents.MaxPoint.Y - extents.MinPoint.Y);

                            // Example: a 16 by 9 view gives a ratio of about 1.78; extents 100
                            // wide and 20 high satisfy 100 > 35.6, so height becomes 56.25 and the
                            // view is set to 120 by 67.5, keeping the view's proportions. Taller
                            // extents keep their own width.
                            if (width > height * viewRatio) height = width / viewRatio;

                            Point2d center =
                                new Point2d(
                                    (extents.MaxPoint.X + extents.MinPoint.X) / 2.0,
                                    (extents.MaxPoint.Y + extents.MinPoint.Y) / 2.0);

                            view.Height = height * 1.2;
                            view.Width = width * 1.2;
                            view.CenterPoint = center;
                            ed.SetCurrentView(view);
                        }

                        tr.Commit();
                    }
                    catch
                    {
                        // Any failure abandons the transaction, leaving the view as it was.
                        tr.Abort();
                    }
                }
            }
        }
        /// <summary>
        /// Switches to the model layout and reapplies the current view made one drawing unit
        /// narrower and shorter, a very slight zoom in about the same center.
        /// </summary>
        internal static void ZoomCurrent()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            Autodesk.AutoCAD.EditorInput.Editor ed = doc.Editor;
            if (LayoutManager.Current.CurrentLayout != HC.ModelTab)
            {
                LayoutManager.Current.CurrentLayout = HC.ModelTab;
            }

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                using (ViewTableRecord view = ed.GetCurrentView())
                {
                    try
                    {
                        view.Width = view.Width - 1;
                        view.Height = view.Height - 1;

                        ed.SetCurrentView(view);
                        tr.Commit();
                    }
                    catch
                    {
                        tr.Abort();
                    }
                }
            }
        }

        /// <summary>
        /// Builds the highlight path for a possibly nested entity by chaining GetBlockNamePath and
        /// GetBlockPath.
        /// </summary>
        internal static FullSubentityPath CreateBlockNamePath(Transaction tr, Entity ent)
        {
            List<string> blkLst = new List<string>();
            GetBlockNamePath(tr, ent, ref blkLst);
            FullSubentityPath fp = GetBlockPath(tr, ent.Database, blkLst, ent);
            return fp;
        }
        /// <summary>
        /// The default SubentityId refers to no subentity, so paths built with it address whole
        /// entities.
        /// </summary>
        internal static SubentityId GetSubentityId()
        {
            SubentityId null_id = new SubentityId();
            SubentityId subent_id = null_id;
            return subent_id;
        }
        /// <summary>
        /// Highlights or unhighlights ent through the given container chain, outermost first. The
        /// call goes to the first path element, the outermost container, or ent itself when
        /// containers is empty. A null containers array makes the ArrayList constructor throw,
        /// which is swallowed so nothing happens.
        /// </summary>
        internal static void HighlightNestedEntity(Transaction tr, Entity ent, Database db, ObjectId[] containers, bool unhighlight)
        {
            try
            {
                ArrayList fullpath = new ArrayList(containers);
                fullpath.Add(ent.ObjectId);

                FullSubentityPath fullentPath = new FullSubentityPath((ObjectId[])fullpath.ToArray(typeof(ObjectId)), GetSubentityId());

                DBObject dbObject = tr.GetObject((ObjectId)fullpath[0], OpenMode.ForRead, true, true);

                Entity e = dbObject as Entity;

                if (unhighlight)
                {
                    e.Unhighlight(fullentPath, false);
                }
                else
                {
                    e.Highlight(fullentPath, false);
                }
            }
            catch { }
        }

        /// <summary>
        /// Signature matches ZoomToObjectIdCollection, so that method can be passed where this
        /// delegate is expected.
        /// </summary>
        public delegate void ZoomToObjectIdCollectionDelegate(ObjectIdCollection idCol, bool highlight);

        /// <summary>
        /// Fits the view around all live entities in idCol with a 50 percent margin and, when
        /// highlight is set, makes them the implied selection. The caller's collection is changed:
        /// erased ids are removed from it. Errors, including an id that is not an entity or a
        /// collection left empty, are logged and leave the view unchanged.
        /// </summary>
        public static void ZoomToObjectIdCollection(ObjectIdCollection idCol, bool highlight)
        {
            try
            {
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                Database db = doc.Database;
                Autodesk.AutoCAD.EditorInput.Editor ed = doc.Editor;

                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    using (ViewTableRecord view = ed.GetCurrentView())
                    {
                        // The ids are copied first because removing from idCol while enumerating
                        // it would break the enumeration.
                        List<ObjectId> toRemove = new();
                        foreach (ObjectId item in idCol)
                        {
                            toRemove.Add(item);
                        }
                        foreach (var item in toRemove)
                        {
                            Entity xEnt = (Entity)tr.GetObject(item, OpenMode.ForRead, true, true);
                            if (xEnt.IsErased)
                                idCol.Remove(item);
                        }

                        {
                            // The view extents calculated here would be in DCS
                            // So they must be transformed to WCS
                            Matrix3d viewAxis = Matrix3d.PlaneToWorld(view.ViewDirection);
                            viewAxis = Matrix3d.Displacement(view.Target - Point3d.Origin) * viewAxis;
                            viewAxis = Matrix3d.Rotation(-view.ViewTwist, view.ViewDirection, view.Target) * viewAxis;
                            viewAxis = viewAxis.Inverse();
                            Extents3d xExtents = default, cmdExtents;
                            {
                                // The first entity seeds the running extents; each is measured in
                                // its own definition's coordinates, lifted to world through its
                                // owner references, and then mapped into display coordinates
                                // before being joined.
                                Entity ent = (Entity)tr.GetObject(idCol[0], OpenMode.ForRead, true, true);
                                AddEntityExtents(ref xExtents, ref ent);
                                ApplyOwnerTransform(tr, ref ent, ref xExtents);
                                xExtents.TransformBy(viewAxis);
                            }

                            for (int i = 1; i < idCol.Count; i++)
                            {
                                // Unlike the first entity, the rest are opened without forcing
                                // entities on locked layers.
                                Entity ent = (Entity)tr.GetObject(idCol[i], OpenMode.ForRead, true);
                                cmdExtents = new Extents3d();
                                AddEntityExtents(ref cmdExtents, ref ent);
                                ApplyOwnerTransform(tr, ref ent, ref cmdExtents);
                                cmdExtents.TransformBy(viewAxis);
                                xExtents.AddExtents(cmdExtents);
                            }

                            double viewRatio = view.Width / view.Height;

                            double width = (xExtents.MaxPoint.X - xExtents.MinPoint.X);
                            double height = (xExtents.MaxPoint.Y - xExtents.MinPoint.Y);

                            // Same aspect fit as ZoomExtents: 100 by 20 extents in a 16 by 9 view
                            // give a height of 56.25, then a 150 by 84.375 view.
                            if (width > height * viewRatio) height = width / viewRatio;

                            Point2d center =
                                new Point2d(
                                    (xExtents.MaxPoint.X + xExtents.MinPoint.X) / 2.0,
                                    (xExtents.MaxPoint.Y + xExtents.MinPoint.Y) / 2.0);

                            view.Height = height * 1.5;
                            view.Width = width * 1.5;
                            view.CenterPoint = center;
                            ed.SetCurrentView(view);

                            // Committed before selecting, so the view change is completed before
                            // the selection is set.
                            tr.Commit();

                            if (highlight && idCol.Count > 0)
                                ed.SetImpliedSelection(idCol.Cast<ObjectId>().ToArray());  //. Selection of Cmd Entity after ZoomTo.
                        }
                    }
                }
            }
            catch (Exception ex) { ErrorLogger.LogException(ex, string.Empty, "ZoomHelper", nameof(ZoomToObjectIdCollection)); }
        }
        /// <summary>
        /// Adds an entity's extents into the running extents. For a block reference both its Bounds
        /// and its best-fit geometry extents are joined; other entities contribute
        /// GeometricExtents, and a throw there adds nothing.
        /// </summary>
        private static void AddEntityExtents(ref Extents3d extents, ref Entity ent)
        {
            switch (ent)
            {
                case BlockReference:
                    BlockReference brfEnt = ent as BlockReference;
                    try
                    {
                        if (brfEnt.Bounds.HasValue)
                        {
                            extents.AddExtents(brfEnt.Bounds.GetValueOrDefault());
                            extents.AddExtents(brfEnt.GeometryExtentsBestFit());
                        }
                    }
                    catch { }
                    {
                        // If nothing was added, the insertion point is used, so a reference
                        // without measurable geometry still gives a position to zoom on.
                        if (extents == default)
                            extents.AddPoint(brfEnt.Position);
                    }
                    break;
                default:
                    try
                    {
                        extents.AddExtents(ent.GeometricExtents);
                    }
                    catch { }
                    break;
            }
        }

        /// <summary>
        /// Zooms to the first reference of the named block that is reached from model space. A
        /// missing name makes the block table lookup throw, which is swallowed, so nothing happens.
        /// </summary>
        public static void ZoomToAnyBlockRef(string block, Document doc)
        {
            try
            {
                using (Transaction tr = doc.TransactionManager.StartTransaction())
                {
                    BlockTable bt = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
                    ObjectId btrId = bt[block];

                    var blkRef = (BlockTableRecord)tr.GetObject(btrId, OpenMode.ForRead);
                    ObjectIdCollection tobjectIdCollection = blkRef.GetBlockReferenceIds(true, true);

                    // References to a dynamic block also live under anonymous definitions, so
                    // their direct references are added to the candidate list.
                    if (blkRef.IsDynamicBlock)
                    {
                        ObjectIdCollection anonymousIdss = blkRef.GetAnonymousBlockIds();

                        foreach (ObjectId blockId in anonymousIdss)
                        {
                            BlockTableRecord anoymousBtr = tr.GetObject(blockId, OpenMode.ForRead) as BlockTableRecord;
                            ObjectIdCollection otherBlockIds = anoymousBtr.GetBlockReferenceIds(true, false);

                            foreach (ObjectId id in otherBlockIds)
                            {
                                tobjectIdCollection.Add(id);
                            }
                        }
                    }

                    foreach (ObjectId oId in tobjectIdCollection)
                    {
                        List<string> blkLst = new List<string>();
                        Entity ent = tr.GetObject(oId, OpenMode.ForRead, true, true) as Entity;
                        GetBlockNamePath(tr, ent, ref blkLst);
                        // Exact case-insensitive comparison on the outermost name: references
                        // found only through paper space or through unreferenced blocks are
                        // skipped. An empty name list throws here and ends the method through the
                        // outer catch.
                        if (blkLst[0].ToLower() == BlockTableRecord.ModelSpace.ToLower())
                        {
                            // The zoom opens a second transaction on the same database, nested
                            // inside this one.
                            ZoomToObjectIdCollection(new ObjectIdCollection(new[] { oId }), true);
                            break;
                        }
                    }

                    tr.Commit();

                }
            }
            catch { }
        }
    }
}
