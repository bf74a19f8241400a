/*
 * Converts curves in every layout of the active drawing. Lines2Splines replaces each polyline with
 * a spline fitted through its vertices. Splines2Lines replaces each spline with a polyline through
 * its fit points or, when it has none, its control points. ReplaceCurves does the shared work in
 * one locked transaction, erasing each old curve after appending its replacement.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using CoreApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

/// <summary>
/// The lines-and-splines conversion commands: each polyline of the active drawing's layouts is
/// replaced by a spline through its vertices, or each spline by a polyline through its points.
/// </summary>
internal sealed partial class DeviceDataService
{
    internal static void Lines2Splines(bool regenerate) => ReplaceCurves<Polyline>(regenerate, polyline =>
    {
        var points = new Point3dCollection();
        for (int i = 0; i < polyline.NumberOfVertices; i++)
            points.Add(polyline.GetPoint3dAt(i));
        // Arc bulges and widths are not carried over; the spline passes through the vertex points
        // with order 4 and zero fit tolerance.
        return new Spline(points, 4, 0d);
    });

    internal static void Splines2Lines(bool regenerate) => ReplaceCurves<Spline>(regenerate, spline =>
    {
        bool fit = spline.NumFitPoints > 0;
        int count = fit ? spline.NumFitPoints : spline.NumControlPoints;
        var polyline = new Polyline();
        for (int i = 0; i < count; i++)
        {
            Point3d point = fit ? spline.GetFitPointAt(i) : spline.GetControlPointAt(i);
            // Z is dropped, and each vertex gets zero bulge and width, so every segment is
            // straight.
            polyline.AddVertexAt(i, new Point2d(point.X, point.Y), 0d, 0d, 0d);
        }
        return polyline;
    });

    /// <summary>Swaps every curve of type T in the layouts for its conversion, which keeps its layer, colour and linetype.</summary>
    private static void ReplaceCurves<T>(bool regenerate, Func<T, Curve> convert) where T : Curve
    {
        Document document = CoreApplication.DocumentManager.MdiActiveDocument;
        if (document == null)
            return;
        using (document.LockDocument())
        using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
        {
            var table = (BlockTable)transaction.GetObject(document.Database.BlockTableId, OpenMode.ForRead);
            foreach (ObjectId spaceId in table)
            {
                var space = (BlockTableRecord)transaction.GetObject(spaceId, OpenMode.ForRead);
                // Only model and paper space records are visited, so curves inside block
                // definitions stay as they are.
                if (!space.IsLayout)
                    continue;
                // The ids are copied first because the loop appends entities to the same record it
                // walks.
                foreach (ObjectId id in space.Cast<ObjectId>().ToList())
                {
                    if (transaction.GetObject(id, OpenMode.ForRead) is not T curve || curve.IsErased)
                        continue;
                    Curve replacement = convert(curve);
                    replacement.SetPropertiesFrom(curve);
                    space.UpgradeOpen();
                    space.AppendEntity(replacement);
                    transaction.AddNewlyCreatedDBObject(replacement, true);
                    // The old curve is erased only after its replacement is in the transaction,
                    // and nothing is kept unless Commit is reached.
                    curve.UpgradeOpen();
                    curve.Erase();
                }
            }
            transaction.Commit();
        }
        if (regenerate)
            document.Editor.Regen();
    }
}
