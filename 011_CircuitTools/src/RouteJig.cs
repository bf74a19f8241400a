/*
 * Runs an interactive route-drawing jig that rubber-bands a path of straight segments and arcs
 * from a start point in the current UCS. The constructor seeds the point list, sets the shared
 * drawing plane and subscribes to point monitoring. Each Sampler call refreshes the segment
 * entities, offers keywords and takes the cursor point. WorldDraw then rebuilds the entities and
 * draws them in order of distance from the start. Line and arc pieces share the JigEntity base,
 * which holds their endpoints and that distance.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;
using System;
using System.Collections.Generic;
using zalrora.Settings;
using System.Linq;

internal sealed partial class RouteJig : DrawJig
{
    private readonly Editor editor;

    private List<JigEntity> entities;

    private bool isFirstSegment;

    private readonly List<Point3d> points;

    /// <summary>
    /// Static, so every jig instance shares it; the constructor overwrites it with the UCS Z axis
    /// on each construction.
    /// </summary>
    private static Vector3d normal = new Vector3d(0.0, 0.0, 1.0);

    /// <summary>
    /// Also static and rebuilt in the constructor as a plane through the world origin with the UCS
    /// normal.
    /// </summary>
    private static Plane plane = new Plane(new Point3d(0.0, 0.0, 0.0), normal);

    private Point3d currentPoint;

    /// <summary>
    /// Stays paired with previewPending for preview handling outside Sampler and WorldDraw.
    /// </summary>
    private Point3d previewPoint;

    private bool previewPending;

    internal RouteJig(Matrix3d xUCS, Point3d startPoint)
    {
        editor = Application.DocumentManager.MdiActiveDocument.Editor;
        entities = new List<JigEntity>();
        isFirstSegment = true;
        points = new List<Point3d>();
        // The start point is always the first entry, so the list holds at least one point once the
        // jig exists.
        points.Add(startPoint);
        Point3d point3d = new Point3d(0.0, 0.0, 0.0);
        normal = new Vector3d(0.0, 0.0, 1.0);
        normal = normal.TransformBy(xUCS);
        plane = new Plane(point3d, normal);
        // Converts the start point from world into UCS coordinates so its X and Y can be written
        // to the system variable with Z flattened to zero.
        Point3d point3d2 = startPoint.TransformBy(xUCS.Inverse());
        Application.SetSystemVariable(StringLookup.LookupString(735359920), new Point3d(point3d2.X, point3d2.Y, 0.0));
        // The handler stays attached to the editor until it is removed elsewhere.
        editor.PointMonitor += OnPointMonitor;
    }

    protected override bool WorldDraw(WorldDraw draw)
    {
        try
        {
            RebuildEntities();
            List<Curve3d> list = new List<Curve3d>();
            // Sorting by distance from the start makes the pieces draw in path order, whatever
            // order RebuildEntities adds them in.
            foreach (JigEntity item in entities.OrderBy((JigEntity entity) => entity.GetDistanceFromStart()))
            {
                if (item is LineEntity)
                {
                    LineEntity line = item as LineEntity;
                    draw.Geometry.WorldLine(line.GetStartPoint(), line.GetEndPoint());
                    Line3d value = new Line3d(line.GetStartPoint(), line.GetEndPoint());
                    list.Add(value);
                }
                if (item is ArcEntity)
                {
                    ArcEntity arc = item as ArcEntity;
                    draw.Geometry.CircularArc(arc.GetCenter(), arc.GetRadius(), arc.GetNormal(), arc.GetStartVector(), arc.GetSweepAngle(), ArcType.ArcSimple);
                    // The arc's start and end directions are measured from a vector perpendicular
                    // to its normal, which becomes the reference axis of the CircularArc3d.
                    Vector3d perpendicularVector = arc.GetNormal().GetPerpendicularVector();
                    double angleTo = perpendicularVector.GetAngleTo(arc.GetStartVector());
                    double angleTo2 = perpendicularVector.GetAngleTo(arc.GetEndVector());
                    CircularArc3d value2 = new CircularArc3d(arc.GetCenter(), arc.GetNormal(), perpendicularVector, arc.GetRadius(), angleTo, angleTo2);
                    list.Add(value2);
                }
            }
        }
        catch (Exception)
        {
        }
        // Any exception while drawing is swallowed, and true is still returned, so the jig keeps
        // running.
        return true;
    }

    protected override SamplerStatus Sampler(JigPrompts prompts)
    {
        JigPromptPointOptions jigPromptPointOptions = new JigPromptPointOptions();
        // Accepting a null response lets the user press Enter to end point input, which returns
        // Cancel further down.
        jigPromptPointOptions.UserInputControls = (UserInputControls.GovernedByOrthoMode | UserInputControls.NullResponseAccepted | UserInputControls.NoNegativeResponseAccepted | UserInputControls.Accept3dCoordinates);
        jigPromptPointOptions.Cursor = CursorType.NoSpecialCursor;
        UpdateEntities(mouseClick: false);
        // With only the start point the prompt offers one keyword, and once a segment exists it
        // offers a second one. Both use the last point as base point for the rubber band.
        if (points.Count == 1)
        {
            jigPromptPointOptions.Keywords.Clear();
            jigPromptPointOptions.Keywords.Add(StringLookup.LookupString(735359780));
            jigPromptPointOptions.Message = StringLookup.LookupString(735359799);
            jigPromptPointOptions.AppendKeywordsToMessage = true;
            jigPromptPointOptions.UseBasePoint = true;
            jigPromptPointOptions.BasePoint = points.Last();
        }
        else if (points.Count > 1)
        {
            jigPromptPointOptions.Keywords.Clear();
            jigPromptPointOptions.Keywords.Add(StringLookup.LookupString(735359780));
            jigPromptPointOptions.Keywords.Add(StringLookup.LookupString(735359764));
            jigPromptPointOptions.Message = StringLookup.LookupString(735359841);
            jigPromptPointOptions.AppendKeywordsToMessage = true;
            jigPromptPointOptions.UseBasePoint = true;
            jigPromptPointOptions.BasePoint = points.Last();
        }
        else
        {
            // Reached only when the point list is empty.
            return SamplerStatus.Cancel;
        }
        PromptPointResult promptPointResult = prompts.AcquirePoint(jigPromptPointOptions);
        if (promptPointResult.Status == PromptStatus.Keyword)
        {
            if (string.Equals(promptPointResult.StringResult, StringLookup.LookupString(735359811), StringComparison.OrdinalIgnoreCase))
            {
                // This keyword runs the same entity update as a mouse click, without a point being
                // picked.
                UpdateEntities(mouseClick: true);
            }
            else if (string.Equals(promptPointResult.StringResult, StringLookup.LookupString(735359832), StringComparison.OrdinalIgnoreCase))
            {
                PromptDoubleOptions promptDoubleOptions = new PromptDoubleOptions(StringLookup.LookupString(735359659));
                // The prompt offers the scaled radius as default, while a newly typed value is
                // stored unscaled in FilletRadius.
                double scaledDefault = SettingsHelper.CurrentProjectSettings.GetScaledFilletRadius();
                promptDoubleOptions.DefaultValue = scaledDefault;
                PromptDoubleResult @double = editor.GetDouble(promptDoubleOptions);
                // The radius setting is only overwritten when the user confirms a new value; a
                // cancel, empty reply or accepted default leaves it as it was.
                if (@double.Status == PromptStatus.OK && @double.Value != scaledDefault)
                {
                    SettingsHelper.CurrentProjectSettings.FilletRadius = @double.Value;
                }
            }
            // After any keyword the jig reports no change, so the current preview is kept and the
            // point prompt repeats.
            return SamplerStatus.NoChange;
        }
        if (promptPointResult.Status == PromptStatus.OK)
        {
            // An unchanged cursor position returns NoChange, so WorldDraw is not called again for
            // the same point.
            if (currentPoint == promptPointResult.Value)
            {
                return SamplerStatus.NoChange;
            }
            currentPoint = promptPointResult.Value;
            return SamplerStatus.OK;
        }
        // Any other status, including the Enter response accepted above, ends the jig as Cancel.
        return SamplerStatus.Cancel;
    }

    internal sealed partial class ArcEntity : JigEntity
    {
        /// <summary>
        /// Along with the center, radius and start vector, this defines the arc that WorldDraw
        /// draws.
        /// </summary>
        private Vector3d normal;

        private Point3d center;

        private double radius;

        private Vector3d xAxis;

        private Vector3d startVector;

        private double startAngle;

        private bool isSnakePattern;

        /// <summary>
        /// Each argument is stored through the base or local setters. The start and end points are
        /// the cursor position and the computed real point.
        /// </summary>
        public ArcEntity(Vector3d xXVector, Vector3d zAxis, Point3d center, double Radius, Vector3d startAngle, double startDegree, Point3d currentPosition, Point3d realPoint, double distFromStart, bool isSnakePattern)
        {
            SetDistanceFromStart(distFromStart);
            SetXAxis(xXVector);
            SetNormal(zAxis);
            SetCenter(center);
            SetRadius(Radius);
            SetStartVector(startAngle);
            SetStartAngle(startDegree);
            SetSnakePattern(isSnakePattern);
            SetStartPoint(currentPosition);
            SetEndPoint(realPoint);
        }
    }

    internal sealed class LineEntity : JigEntity
    {
        public LineEntity(Point3d startPoint, Point3d endPoint, double distFromStart)
        {
            SetDistanceFromStart(distFromStart);
            SetStartPoint(startPoint);
            SetEndPoint(endPoint);
        }
    }

    internal partial class JigEntity
    {
        /// <summary>
        /// WorldDraw sorts the pieces by this value before drawing them.
        /// </summary>
        private double distanceFromStart;

        private Point3d startPoint;

        private Point3d endPoint;
    }
}
