using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Geometry;
using zalrora.Settings;

/// <summary>
/// Interactive jig that previews a path made of line segments and fillet arcs.
/// While sampling, the user can pick points, switch to fillet mode or enter a new
/// fillet radius, which is stored in the current project settings.
/// </summary>
internal sealed partial class FilletPathJig : Autodesk.AutoCAD.EditorInput.DrawJig
{
    private Point3d _point;
    private Point3d _lastCommitPoint;

    // Flag indicating that Fillet mode is currently active
    private bool isFilletMode = false;
    private Point3d _startPoint;
    private Point3d matrixPickPoint = new Point3d(0, 0, 0);
    private Editor _ed = Application.DocumentManager.MdiActiveDocument.Editor;
    private List<SegmentBase> JigDrawables = new List<SegmentBase>();

    internal FilletPathJig(
        Matrix3d nonFlattenedSnapToContourDual,
        Point3d startPoint)
    {
        _startPoint = startPoint;
        // The start point is stored flattened to Z = 0. Sampler later reads it back as the base
        // point for the rubber-band line, so it has to be set before the first sample.
        Application.SetSystemVariable(
            StringLookup.LookupString(735359920),
            new Point3d(startPoint.X, startPoint.Y, 0.0)
        );

        // The handler is attached once per jig instance. It stays on the editor until something
        // detaches it, and each new jig adds another subscription.
        _ed.PointMonitor += OnPointMonitor;
    }


    // -----------------------------------------------------------------------------
    // WorldDraw implementation (ensures the entire jig preview is visible in the drawing)
    // -----------------------------------------------------------------------------

    // Unit Z vector and the XY plane through the origin:
    private static readonly Vector3d UnitUp = new Vector3d(0, 0, 1);
    private static readonly Plane PlaneXY = new Plane(new Point3d(0, 0, 0), UnitUp);

    protected override bool WorldDraw(WorldDraw draw)
    {
        try
        {
            // The segment list is rebuilt before drawing so the preview follows the latest sampled
            // point and fillet state.
            UpdateJigDrawables();

            var allCurvesList = new List<Autodesk.AutoCAD.Geometry.Curve3d>();

            // ------------------------------------------------------------
            // Draw jig shapes (and simultaneously collect each raw Curve3d (which might be Line3d or CircularArc3d))
            foreach (var elem in JigDrawables.OrderBy(GetDrawOrder))
            {
                if (elem is FilletPathJig.LineEntity L)
                {
                    draw.Geometry.WorldLine(L.GetStartPoint(), L.GetEndPoint());
                    var curve = new Autodesk.AutoCAD.Geometry.Line3d(L.GetStartPoint(), L.GetEndPoint());
                    allCurvesList.Add(curve);
                }

                if (elem is FilletPathJig.ArcEntity A)
                {
                    draw.Geometry.CircularArc(A.GetCenter(), A.GetRadius(), A.GetNormal(), A.GetStartVector(), A.GetSweepAngle(), ArcType.ArcSimple);

                    // Reconstruct CircularArc3d
                    Autodesk.AutoCAD.Geometry.Vector3d xAxis = A.GetNormal().GetPerpendicularVector();
                    double startAngle = xAxis.GetAngleTo(A.GetStartVector());
                    double endAngle = xAxis.GetAngleTo(A.GetEndVector());
                    var arcCurve = new Autodesk.AutoCAD.Geometry.CircularArc3d(
                        A.GetCenter(), A.GetNormal(), xAxis, A.GetRadius(), startAngle, endAngle);
                    allCurvesList.Add(arcCurve);
                }
            }
        }
        catch (Exception)
        {
            // Swallow exceptions to ensure AutoCAD can complete WorldDraw
            // even if something unexpected happens.
        }

        // -------------------------------------------------------------
        // KONIEC metody WorldDraw
        // -------------------------------------------------------------

        return true;
    }



    /// <summary>
    /// Samples for the next cursor position. Uses AcquirePoint so OSNAP works automatically
    /// and Ortho mode is respected. Keywords switch to fillet mode or ask for a new fillet radius.
    /// </summary>

    protected override Autodesk.AutoCAD.EditorInput.SamplerStatus Sampler(Autodesk.AutoCAD.EditorInput.JigPrompts prompts)
    {
        var opts = new Autodesk.AutoCAD.EditorInput.JigPromptPointOptions();

        // Null input is accepted so Enter can finish picking. Negative responses are rejected, and
        // 3D coordinates are allowed even though the base point is flat.
        opts.UserInputControls = Autodesk.AutoCAD.EditorInput.UserInputControls.GovernedByOrthoMode
            | Autodesk.AutoCAD.EditorInput.UserInputControls.NullResponseAccepted
            | Autodesk.AutoCAD.EditorInput.UserInputControls.NoNegativeResponseAccepted
            | Autodesk.AutoCAD.EditorInput.UserInputControls.Accept3dCoordinates;

        // Fillet mode is reset on every sample.
        opts.Cursor = Autodesk.AutoCAD.EditorInput.CursorType.Crosshair;
        // Fillet mode is cleared before each prompt, so it stays set only until the next sample
        // and lasts for one preview update after the keyword.
        isFilletMode = false;

        // matrixPickPoint is never reassigned in the code shown, so while it stays at the origin
        // only the first keyword is offered; any later value adds the second keyword and a
        // different message.
        if (matrixPickPoint == default(Point3d))
        {
            opts.Keywords.Clear();
            opts.Keywords.Add(StringLookup.LookupString(735359780));

            opts.Message = StringLookup.LookupString(735359799);
            opts.UseBasePoint = true;
            opts.BasePoint = (Point3d)Application.GetSystemVariable(StringLookup.LookupString(735359920));
            opts.AppendKeywordsToMessage = true;
        }
        else
        {
            opts.Keywords.Clear();

            opts.Keywords.Add(StringLookup.LookupString(735359780));
            opts.Keywords.Add(StringLookup.LookupString(735359764));

            opts.Message = StringLookup.LookupString(735359841);
            opts.AppendKeywordsToMessage = true;

            opts.UseBasePoint = true;

            opts.BasePoint = (Point3d)Application.GetSystemVariable(StringLookup.LookupString(735359920));
        };

        var promptResult = prompts.AcquirePoint(opts);

        if (promptResult.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.Keyword)
        {
            if (string.Equals(promptResult.StringResult, StringLookup.LookupString(735359811), StringComparison.OrdinalIgnoreCase))
            {
                isFilletMode = true;
            }
            else if (string.Equals(promptResult.StringResult, StringLookup.LookupString(735359832), StringComparison.OrdinalIgnoreCase))
            {
                var radiusOptions = new Autodesk.AutoCAD.EditorInput.PromptDoubleOptions(StringLookup.LookupString(735359659));

                // The default shown is the scaled radius while the stored value is the raw input,
                // so the prompt default and the saved number can differ by the scale factor.
                radiusOptions.DefaultValue = zalrora.Settings.SettingsHelper.CurrentProjectSettings.GetScaledFilletRadius();
                var radiusResult = _ed.GetDouble(radiusOptions);
                if (radiusResult.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.OK)
                {

                    // The radius is written to the project settings, so it outlasts this jig. If
                    // the user cancels or presses Enter without a value, the stored radius is left
                    // as it was.
                    zalrora.Settings.SettingsHelper.CurrentProjectSettings.FilletRadius = radiusResult.Value;
                }
            }

            // A keyword never ends the jig: NoChange keeps sampling, so the new mode or radius
            // only shows up through the next WorldDraw.
            return Autodesk.AutoCAD.EditorInput.SamplerStatus.NoChange;
        }

        // If user canceled (Esc), end sampler with Cancel
        if (promptResult.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.Cancel)
        {
            return Autodesk.AutoCAD.EditorInput.SamplerStatus.Cancel;
        }

        // Otherwise, we got a point
        if (promptResult.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.OK)
        {
            // Returning NoChange for an unchanged point stops AutoCAD from redrawing the preview
            // on every cursor event when the cursor has not moved.
            if (_point == promptResult.Value)
                return Autodesk.AutoCAD.EditorInput.SamplerStatus.NoChange;

            _point = promptResult.Value;
            return Autodesk.AutoCAD.EditorInput.SamplerStatus.OK;
        }

        // Any other status, such as None from an Enter press, ends sampling the same way Esc does.
        return Autodesk.AutoCAD.EditorInput.SamplerStatus.Cancel;
    }

    /// <summary>
    /// Represents a fillet arc element of the jig preview.
    /// </summary>
    internal sealed partial class ArcEntity : FilletPathJig.SegmentBase
    {
        private Autodesk.AutoCAD.Geometry.Vector3d _startVector;
        private Autodesk.AutoCAD.Geometry.Point3d _center;
        private double _radius;
        private Autodesk.AutoCAD.Geometry.Vector3d _endVector;
        private Autodesk.AutoCAD.Geometry.Vector3d _normal;
        private double _sweepAngle;
        private bool _isFrontSideArc;

        public ArcEntity(
           Autodesk.AutoCAD.Geometry.Vector3d startVector,
           Autodesk.AutoCAD.Geometry.Vector3d endVector,
           Autodesk.AutoCAD.Geometry.Point3d center,
           double radius,                            // Arc radius
           Autodesk.AutoCAD.Geometry.Vector3d normal,
           double sweepAngle,
           Autodesk.AutoCAD.Geometry.Point3d startPoint,
           Autodesk.AutoCAD.Geometry.Point3d endPoint,
           double parameter,
           bool isFrontSideArc
           )
        {
            // The parameter and the start and end points are kept on the base class, so arcs and
            // lines can be handled together in the drawable list.
            SetParameter(parameter);
            SetStartVector(startVector);
            SetEndVector(endVector);
            SetCenter(center);
            SetRadius(radius);
            SetNormal(normal);
            SetSweepAngle(sweepAngle);
            SetIsFrontSideArc(isFrontSideArc);
            SetStartPoint(startPoint);
            SetEndPoint(endPoint);
        }
    }

    /// <summary>
    /// Represents a straight line element of the jig preview.
    /// </summary>
    internal sealed class LineEntity : FilletPathJig.SegmentBase
    {
        public LineEntity(
            Autodesk.AutoCAD.Geometry.Point3d matrixPickPoint,
            Autodesk.AutoCAD.Geometry.Point3d point,
            double parameter)
        {
            SetParameter(parameter);
            // Set start point:
            SetStartPoint(matrixPickPoint);

            // Set end point:
            SetEndPoint(point);
        }
    }

    /// <summary>
    /// Represents an element used in a jig for virtual drawing purposes.
    /// </summary>
    internal partial class SegmentBase
    {
        private double _parameter;

        private Autodesk.AutoCAD.Geometry.Point3d _startPoint;

        private Autodesk.AutoCAD.Geometry.Point3d _endPoint;
    }
}
