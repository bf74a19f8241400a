/*
 * Draws translucent coverage shapes on top of device block references during world drawing.
 * WorldDraw lets the base drawing run first, then, when a local project with a real drawing id is
 * open, reads the block's entity info from its XRecord inside a short open-close transaction. If
 * that info turns coverage on, each positive area becomes a filled circle built from triangle
 * wedges and each positive width becomes a rectangle placed by mount type and orientation, sized
 * by the project unit setting and coloured like the block. Failures are logged per shape and per
 * block, and the base result is returned either way.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using zalrora.Enums;
using zalrora.Settings;
using CircuitTools.Project;
using SytaRa.Logging;
using BelveTix.AutocadDrawing.Helpers;
using BelveTix.AutocadDrawing.Models;
using Gi = Autodesk.AutoCAD.GraphicsInterface;

/// <summary>
/// Draws the coverage area of device blocks whose entity info asks for it.
/// </summary>
internal sealed class CoverageOverrule : Gi.DrawableOverrule
{
    public CoverageOverrule()
    {
    }

    /// <summary>
    /// Only subjects that EntityVisibilityCache reports as tracked receive this overrule's
    /// WorldDraw.
    /// </summary>
    public override bool IsApplicable(Autodesk.AutoCAD.Runtime.RXObject overruledSubject)
    {
        return EntityVisibilityCache.IsTracked(overruledSubject);
    }

    public override bool WorldDraw(Gi.Drawable drawable, Gi.WorldDraw worldDraw)
    {
        // The block's own graphics are drawn first, so coverage shapes are added on top of the
        // normal drawing.
        bool baseResult = base.WorldDraw(drawable, worldDraw);

        // All returns true on an empty list, so having no drawing ids at all skips coverage just
        // as all-empty ids do.
        if (ProjectHelper.LocalProjectFilePath == null ||
            LayoutCache.GetDrawingIds().All(id => id == Guid.Empty))
        {
            return baseResult;
        }

        // Factor that converts coverage sizes into drawing units
        double unitFactor = 0d;
        // The factors treat coverage sizes as feet: 12 for inch units, 304.8 for millimeters,
        // 1/5280 for miles. Any unit not listed leaves the factor at zero, which shrinks every
        // coverage shape to a point.
        switch (SettingsHelper.CurrentProjectSettings.UnitsValueEnum)
        {
            case UnitsValueEnum.Inches:
                unitFactor = 12d;
                break;
            case UnitsValueEnum.FeetAndInches:
                unitFactor = 12d;
                break;
            case UnitsValueEnum.Feet:
                unitFactor = 1d;
                break;
            case UnitsValueEnum.Miles:
                unitFactor = 0.0001893939393939394;
                break;
            case UnitsValueEnum.Millimeters:
                unitFactor = 304.8;
                break;
            case UnitsValueEnum.Centimeters:
                unitFactor = 30.48;
                break;
            case UnitsValueEnum.Meters:
                unitFactor = 0.30478512648582745;
                break;
        }

        DBObject dbObject = drawable as DBObject;
        // Only block references get coverage; the cast to BlockReference below relies on this type
        // test.
        if (dbObject is BlockReference)
        {
            Database database = dbObject.Database;
            try
            {
                BlockReference blockReference = drawable as BlockReference;
                // An object without a database or a valid id has no XRecord to read, so only the
                // base drawing is kept.
                if (database == null || !dbObject.ObjectId.IsValid)
                {
                    return baseResult;
                }

                XRecordEntityInfo entityInfo = null;
                // The open-close transaction is used only for this brief read; a failed read
                // aborts it and leaves entityInfo null, so the block gets no coverage.
                using (OpenCloseTransaction transaction = database.TransactionManager.StartOpenCloseTransaction())
                {
                    try
                    {
                        entityInfo = XRecordHelper.GetXRecordSetting<XRecordEntityInfo>(dbObject, database, transaction, StringLookup.LookupString(735524873));
                        transaction.Commit();
                    }
                    catch
                    {
                        transaction.Abort();
                    }
                }

                if (entityInfo != null && entityInfo.ShowCoverage)
                {
                    double dynamicRotation = 0d;
                    // Every dynamic property is checked; when more than one matches the looked-up
                    // name (compared in lower case) with a double value, the last one wins.
                    // Non-dynamic blocks keep a rotation of zero.
                    if (blockReference.IsDynamicBlock)
                    {
                        foreach (DynamicBlockReferenceProperty property in blockReference.DynamicBlockReferencePropertyCollection)
                        {
                            if (property.PropertyName.ToLower() == StringLookup.LookupString(735363694) && property.Value is double)
                            {
                                dynamicRotation = (double)property.Value;
                            }
                        }
                    }

                    // Circular coverage, drawn as a fan of triangles around the block position
                    for (int areaIndex = 0; areaIndex < entityInfo.AreaList.Count; areaIndex++)
                    {
                        // Areas of zero or less are skipped; each positive area is drawn as its
                        // own circle.
                        if (entityInfo.AreaList[areaIndex] > 0d)
                        {
                            try
                            {
                                Point3d center = new Point3d(blockReference.Position.X, blockReference.Position.Y, 0d);
                                // The radius comes from area = pi r squared: an area of 314.16
                                // gives a radius of 10, which becomes 120 for inch units.
                                double radius = Math.Sqrt(entityInfo.AreaList[areaIndex] / Math.PI) * unitFactor;
                                const int segmentCount = 48;
                                double fullTurn = 2d * Math.PI;
                                double previousX = center.X + radius * Math.Cos(0d);
                                double previousY = center.Y + radius * Math.Sin(0d);
                                // angle starts one step ahead of the previous point; after 48
                                // steps of 7.5 degrees the last wedge ends back at angle zero,
                                // closing the fan.
                                double angle = fullTurn / segmentCount;

                                for (int segment = 0; segment < segmentCount; segment++)
                                {
                                    double nextX = center.X + radius * Math.Cos(angle);
                                    double nextY = center.Y + radius * Math.Sin(angle);
                                    // A three-point Solid is a filled triangle from the center to
                                    // two neighbouring rim points.
                                    Solid wedge = new Solid(center, new Point3d(previousX, previousY, 0d), new Point3d(nextX, nextY, 0d));
                                    previousX = nextX;
                                    previousY = nextY;
                                    angle += fullTurn / segmentCount;

                                    wedge.Transparency = new Transparency(SettingsHelper.CurrentProjectSettings.Transparency);
                                    wedge.ColorIndex = blockReference.ColorIndex;
                                    worldDraw.Geometry.Draw(wedge);
                                    // Wedges are temporary and never added to the database, so
                                    // each is disposed as soon as it is drawn.
                                    wedge.Dispose();
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failing circle is logged and the loop moves on to the next
                                // area.
                                ErrorLogger.LogException(ex, string.Empty, StringLookup.LookupString(735332212), StringLookup.LookupString(735332164), 393);
                            }
                        }
                    }

                    // Rectangular coverage
                    for (int sizeIndex = 0; sizeIndex < entityInfo.CaxList.Count; sizeIndex++)
                    {
                        if (entityInfo.CaxList[sizeIndex] > 0d)
                        {
                            try
                            {
                                double width = entityInfo.CaxList[sizeIndex] * unitFactor;
                                // CayList is read at the same index as CaxList, so it must be at
                                // least as long; a shorter list throws, which is caught and logged
                                // below. Only the width is tested for being positive.
                                double height = entityInfo.CayList[sizeIndex] * unitFactor;

                                Point3d bottomLeft = new Point3d(0d, 0d, 0d);
                                Point3d topLeft = new Point3d(0d, height, 0d);
                                Point3d bottomRight = new Point3d(width, 0d, 0d);
                                // The corners are passed in Solid's vertex order, where the third
                                // and fourth points are swapped compared with walking round the
                                // edge, so the shape fills as a rectangle rather than a bow tie.
                                Point3d topRight = new Point3d(width, height, 0d);

                                Point3d rectangleCenter = new Point3d(width / 2d, height / 2d, 0d);
                                Point3d leftMiddle = new Point3d(0d, height / 2d, 0d);
                                Point3d rightMiddle = new Point3d(width, height / 2d, 0d);
                                Point3d topMiddle = new Point3d(width / 2d, height, 0d);
                                Point3d bottomMiddle = new Point3d(width / 2d, 0d, 0d);

                                if (entityInfo.IsCeilingMount)
                                {
                                    // Ceiling-mounted coverage is centred on the block position
                                    // and is never rotated.
                                    Vector3d offset = blockReference.Position - rectangleCenter;
                                    Solid area = new Solid(bottomLeft, topLeft, bottomRight, topRight);
                                    area.TransformBy(Matrix3d.Displacement(offset));
                                    area.Transparency = new Transparency(SettingsHelper.CurrentProjectSettings.Transparency);
                                    area.ColorIndex = blockReference.ColorIndex;
                                    worldDraw.Geometry.Draw(area);
                                    area.Dispose();
                                }
                                else
                                {
                                    // The block sits on the middle of the edge given by its orientation
                                    Vector3d offset = default(Vector3d);
                                    Point3d rotationBase = default(Point3d);
                                    // Orientation picks the edge middle that is moved onto the
                                    // block: 1 puts the block on the top edge so the area lies
                                    // below it, 0 on the bottom edge, 3 on the right and 2 on the
                                    // left. Any other value leaves a zero offset and the origin as
                                    // rotation base.
                                    if (entityInfo.BlockOrientation == 1)
                                    {
                                        offset = topMiddle.GetVectorTo(blockReference.Position);
                                        rotationBase = blockReference.Position;
                                    }
                                    else if (entityInfo.BlockOrientation == 0)
                                    {
                                        offset = bottomMiddle.GetVectorTo(blockReference.Position);
                                        rotationBase = blockReference.Position;
                                    }
                                    else if (entityInfo.BlockOrientation == 3)
                                    {
                                        offset = rightMiddle.GetVectorTo(blockReference.Position);
                                        rotationBase = blockReference.Position;
                                    }
                                    else if (entityInfo.BlockOrientation == 2)
                                    {
                                        offset = leftMiddle.GetVectorTo(blockReference.Position);
                                        rotationBase = blockReference.Position;
                                    }

                                    Solid area = new Solid(bottomLeft, topLeft, bottomRight, topRight);
                                    area.TransformBy(Matrix3d.Displacement(offset));
                                    // The block's rotation and then the dynamic rotation both turn
                                    // the area about the block position in the XY plane, keeping
                                    // the block on its edge.
                                    area.TransformBy(Matrix3d.Rotation(blockReference.Rotation, new Vector3d(0d, 0d, 1d), rotationBase));
                                    area.TransformBy(Matrix3d.Rotation(dynamicRotation, new Vector3d(0d, 0d, 1d), rotationBase));
                                    area.Transparency = new Transparency(SettingsHelper.CurrentProjectSettings.Transparency);
                                    area.ColorIndex = blockReference.ColorIndex;
                                    worldDraw.Geometry.Draw(area);
                                    area.Dispose();
                                }
                            }
                            catch (Exception ex)
                            {
                                // Rectangles log failures the same way, so one bad size doesn't
                                // stop the others.
                                ErrorLogger.LogException(ex, string.Empty, StringLookup.LookupString(735332212), StringLookup.LookupString(735332164), 511);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached for failures outside the per-shape handlers, such as reading the dynamic
                // properties.
                ErrorLogger.LogException(ex, string.Empty, StringLookup.LookupString(735332212), StringLookup.LookupString(735332164), 519);
            }
        }

        // The base result is returned even when coverage drawing failed, because the errors are
        // logged instead of stopping the draw.
        return baseResult;
    }
}
