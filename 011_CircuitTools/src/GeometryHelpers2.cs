using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

internal sealed class GeometryHelpers2
{
    /// <summary>
    /// Unit direction between two points; stays zero when the points coincide.
    /// </summary>
    public sealed class Direction
    {
        public double DirectionX;
        public double DirectionY;
        public double DirectionZ;

        public Direction()
        {
            DirectionX = DirectionY = DirectionZ = 0d;
        }

        public Direction(Point2d from, Point2d to)
        {
            double dx = to.X - from.X;
            double dy = to.Y - from.Y;
            double length = Math.Sqrt(dx * dx + dy * dy);
            // Segments of 0.001 or shorter leave the direction at zero instead of dividing by a
            // tiny length; from (0,0) to (3,4) gives (0.6, 0.8).
            if (length > 0.001)
            {
                DirectionX = dx / length;
                DirectionY = dy / length;
            }
        }

        public Direction(Point3d from, Point3d to)
        {
            double dx = to.X - from.X;
            double dy = to.Y - from.Y;
            double dz = to.Z - from.Z;
            // Same as the 2D case, but Z also counts toward the length, so (0,0,0) to (0,0,2)
            // gives (0, 0, 1).
            double length = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            if (length > 0.001)
            {
                DirectionX = dx / length;
                DirectionY = dy / length;
                DirectionZ = dz / length;
            }
        }
    }

    public sealed class BoundsData
    {
        public double Size;
        public Point3d Min;
        public Point3d Max;
        public Point3d Anchor;
        public Point3d Corner;
        public double Extent;

        public BoundsData()
        {
            Min = Max = Anchor = Corner = Point3d.Origin;
            Size = Extent = 0d;
        }

        /// <summary>
        /// A single point gives zero-size bounds, with every corner at that point.
        /// </summary>
        public BoundsData(Point3d point)
        {
            Min = Max = Anchor = Corner = point;
            Size = Extent = 0d;
        }
    }

    /// <summary>
    /// Grows extents over every entity of a block definition that has extents; attribute
    /// definitions count only when includeAttributeDefinitions is set. The other two flags change
    /// nothing.
    /// </summary>
    internal static void GetBlockAllEntitiesExtents(Autodesk.AutoCAD.DatabaseServices.Transaction transaction, ref Autodesk.AutoCAD.DatabaseServices.BlockTableRecord block, ref Autodesk.AutoCAD.DatabaseServices.Extents3d extents, bool includeAttributeDefinitions, bool unusedFlag1, bool unusedFlag2)
    {
        foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId id in block)
        {
            if (transaction.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) is not Autodesk.AutoCAD.DatabaseServices.Entity entity)
                continue;
            if (!includeAttributeDefinitions && entity is Autodesk.AutoCAD.DatabaseServices.AttributeDefinition)
                continue;
            if (entity.Bounds is Autodesk.AutoCAD.DatabaseServices.Extents3d bounds)
            {
                extents.AddPoint(bounds.MinPoint);
                extents.AddPoint(bounds.MaxPoint);
            }
        }
    }

    /// <summary>
    /// Extents of a block reference from its definition's entities placed by the reference's
    /// transform (attribute definitions as in GetBlockAllEntitiesExtents), so a reference not yet
    /// in the drawing gets its extents too; a definition with no geometry leaves them as given.
    /// </summary>
    internal static void AdjustExtents(ref Autodesk.AutoCAD.DatabaseServices.BlockReference reference, Autodesk.AutoCAD.DatabaseServices.Transaction transaction, ref Autodesk.AutoCAD.DatabaseServices.Extents3d extents, bool includeAttributeDefinitions, bool unusedFlag1, bool unusedFlag2)
    {
        var block = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)transaction.GetObject(reference.BlockTableRecord, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
        var definitionExtents = new Autodesk.AutoCAD.DatabaseServices.Extents3d();
        GetBlockAllEntitiesExtents(transaction, ref block, ref definitionExtents, includeAttributeDefinitions, unusedFlag1, unusedFlag2);
        if (definitionExtents == new Autodesk.AutoCAD.DatabaseServices.Extents3d())
            return;
        definitionExtents.TransformBy(reference.BlockTransform);
        extents = definitionExtents;
    }

    /// <summary>Key of the record that leaves a wire path out of the 3D (elevation) length calculation.</summary>
    internal const string Exclude3DCalculationKey = "EXCLUDE_3D_CALCULATION";

    /// <summary>
    /// Marks the path as left out of the 3D length calculation when exclude is set or the entity
    /// given by sourceId (an end device) is left out; called once per end device.
    /// </summary>
    internal static void SetExclude3DCalculation(Autodesk.AutoCAD.DatabaseServices.Transaction transaction, Autodesk.AutoCAD.DatabaseServices.ObjectId sourceId, ref Autodesk.AutoCAD.DatabaseServices.Polyline path, bool exclude)
    {
        bool excluded = exclude || IsExcludedFrom3DCalculation(transaction, transaction.GetObject(sourceId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead, true, true))
            || IsExcludedFrom3DCalculation(transaction, path);
        path.CreateExtensionDictionary();
        var dictionary = (Autodesk.AutoCAD.DatabaseServices.DBDictionary)transaction.GetObject(path.ExtensionDictionary, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite);
        var record = new Autodesk.AutoCAD.DatabaseServices.Xrecord { Data = new Autodesk.AutoCAD.DatabaseServices.ResultBuffer(new Autodesk.AutoCAD.DatabaseServices.TypedValue((int)Autodesk.AutoCAD.DatabaseServices.DxfCode.Bool, excluded)) };
        dictionary.SetAt(Exclude3DCalculationKey, record);
        transaction.AddNewlyCreatedDBObject(record, true);
    }

    private static bool IsExcludedFrom3DCalculation(Autodesk.AutoCAD.DatabaseServices.Transaction transaction, Autodesk.AutoCAD.DatabaseServices.DBObject owner)
    {
        if (owner == null || owner.ExtensionDictionary.IsNull || owner.ExtensionDictionary.IsErased)
            return false;
        var dictionary = (Autodesk.AutoCAD.DatabaseServices.DBDictionary)transaction.GetObject(owner.ExtensionDictionary, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
        if (!dictionary.Contains(Exclude3DCalculationKey))
            return false;
        var record = (Autodesk.AutoCAD.DatabaseServices.Xrecord)transaction.GetObject(dictionary.GetAt(Exclude3DCalculationKey), Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
        return record.Data?.AsArray().FirstOrDefault().Value is true;
    }

    /// <summary>
    /// Cuts back the end of the path that lies inside the block reference's extents (from its
    /// definition, attribute definitions as in GetBlockAllEntitiesExtents) to where the path leaves
    /// them, so the path meets the block's outline instead of its centre; the start is tried
    /// first, then the end. The trimmed path is a new polyline with the same properties (its cut
    /// segment straight); a path with no end inside, or wholly inside, is left as it is.
    /// </summary>
    internal static void TrimAtBlock(Autodesk.AutoCAD.DatabaseServices.Transaction transaction, Autodesk.AutoCAD.DatabaseServices.ObjectId blockId, ref Autodesk.AutoCAD.DatabaseServices.Polyline path, bool includeAttributeDefinitions)
    {
        if (path == null || path.NumberOfVertices < 2
            || transaction.GetObject(blockId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead, true, true) is not Autodesk.AutoCAD.DatabaseServices.BlockReference reference)
            return;
        Autodesk.AutoCAD.DatabaseServices.Extents3d extents = reference.Bounds.GetValueOrDefault();
        AdjustExtents(ref reference, transaction, ref extents, includeAttributeDefinitions, false, false);
        bool Inside(Point2d p) => p.X >= extents.MinPoint.X && p.X <= extents.MaxPoint.X && p.Y >= extents.MinPoint.Y && p.Y <= extents.MaxPoint.Y;
        var points = Enumerable.Range(0, path.NumberOfVertices).Select(path.GetPoint2dAt).ToList();
        var bulges = Enumerable.Range(0, path.NumberOfVertices).Select(path.GetBulgeAt).ToList();
        bool atEnd = !Inside(points[0]);
        if (atEnd)
        {
            points.Reverse();
            bulges = bulges.Take(bulges.Count - 1).Reverse().Select(b => -b).Append(0d).ToList();
        }
        int outside = points.FindIndex(p => !Inside(p));
        if (!Inside(points[0]) || outside < 0)
            return;
        Point2d from = points[outside - 1], to = points[outside];
        double Reach(double start, double delta, double min, double max) =>
            delta > 0 ? (max - start) / delta : delta < 0 ? (min - start) / delta : double.MaxValue;
        double t = Math.Min(Reach(from.X, to.X - from.X, extents.MinPoint.X, extents.MaxPoint.X), Reach(from.Y, to.Y - from.Y, extents.MinPoint.Y, extents.MaxPoint.Y));
        var kept = new List<(Point2d Point, double Bulge)> { (new Point2d(from.X + t * (to.X - from.X), from.Y + t * (to.Y - from.Y)), 0d) };
        kept.AddRange(points.Skip(outside).Zip(bulges.Skip(outside)));
        if (atEnd)
        {
            var reversed = kept;
            kept = Enumerable.Range(0, reversed.Count)
                .Select(j => (reversed[reversed.Count - 1 - j].Point, j < reversed.Count - 1 ? -reversed[reversed.Count - 2 - j].Bulge : 0d)).ToList();
        }
        var trimmed = new Autodesk.AutoCAD.DatabaseServices.Polyline { Elevation = path.Elevation, Normal = path.Normal };
        trimmed.SetPropertiesFrom(path);
        for (int i = 0; i < kept.Count; i++)
            trimmed.AddVertexAt(i, kept[i].Point, kept[i].Bulge, 0, 0);
        path = trimmed;
    }

    /// <summary>The extents a replacement is centred by: <see cref="AdjustExtents"/>.</summary>
    internal static void AlignToPlanarEntity(ref Autodesk.AutoCAD.DatabaseServices.BlockReference reference, Autodesk.AutoCAD.DatabaseServices.Transaction transaction, ref Autodesk.AutoCAD.DatabaseServices.Extents3d extents, bool includeAttributeDefinitions, bool unusedFlag1, bool unusedFlag2)
        => AdjustExtents(ref reference, transaction, ref extents, includeAttributeDefinitions, unusedFlag1, unusedFlag2);

    /// <summary>
    /// The block reference given by id when one end of the path lies inside its extents (see
    /// AdjustExtents), so the path joins it; otherwise nothing. The path itself is left as it is.
    /// </summary>
    internal static List<Autodesk.AutoCAD.DatabaseServices.ObjectId> PolyIntersectBrowser(Autodesk.AutoCAD.DatabaseServices.Transaction transaction, Autodesk.AutoCAD.DatabaseServices.ObjectId blockId, ref Autodesk.AutoCAD.DatabaseServices.Polyline path, bool includeAttributeDefinitions)
        => path == null || path.NumberOfVertices < 2 ? new List<Autodesk.AutoCAD.DatabaseServices.ObjectId>()
            : EndsInBlock(transaction, blockId, path.StartPoint, path.EndPoint, includeAttributeDefinitions);

    /// <summary>A spline takes end markers while it is a curve: two or more fit or control points.</summary>
    internal static bool CanCreateDamageMarker(Autodesk.AutoCAD.DatabaseServices.Spline spline)
        => spline != null && spline.NumFitPoints + spline.NumControlPoints >= 2;

    /// <summary>The block reference given by id when start or end lies inside its extents; otherwise nothing.</summary>
    internal static List<Autodesk.AutoCAD.DatabaseServices.ObjectId> EndsInBlock(Autodesk.AutoCAD.DatabaseServices.Transaction transaction, Autodesk.AutoCAD.DatabaseServices.ObjectId blockId, Point3d start, Point3d end, bool includeAttributeDefinitions)
    {
        var found = new List<Autodesk.AutoCAD.DatabaseServices.ObjectId>();
        if (blockId.IsNull || blockId.IsErased
            || transaction.GetObject(blockId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead, true, true) is not Autodesk.AutoCAD.DatabaseServices.BlockReference reference)
            return found;
        Autodesk.AutoCAD.DatabaseServices.Extents3d extents = reference.Bounds.GetValueOrDefault();
        AdjustExtents(ref reference, transaction, ref extents, includeAttributeDefinitions, false, false);
        bool Inside(Point3d p) => p.X >= extents.MinPoint.X && p.X <= extents.MaxPoint.X && p.Y >= extents.MinPoint.Y && p.Y <= extents.MaxPoint.Y;
        if (Inside(start) || Inside(end))
            found.Add(blockId);
        return found;
    }
}
