/*
 * Collects a run of points interactively in AutoCAD, starting from a base point. The jig prompts
 * for each next point relative to the last accepted one and previews a spline through all picks
 * plus the cursor. Each drag that ends OK appends the cursor position to the run. Two partial
 * classes also get compact JSON options that omit null values.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using System.Text.Json;
using System.Text.Json.Serialization;

internal static partial class AssistantToolRunner
{
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
}

internal sealed class PointSequenceJig : DrawJig
{
    /// <summary>
    /// Latest cursor position from Sampler; WorldDraw previews it and AddInitialPoints appends it
    /// once a drag is accepted.
    /// </summary>
    private Point3d currentPoint;

    /// <summary>
    /// Accepted points in pick order, with the base point first.
    /// </summary>
    private readonly Point3dCollection points = new Point3dCollection();

    internal PointSequenceJig(Point3d basePoint)
    {
        points.Add(basePoint);
    }

    protected override SamplerStatus Sampler(JigPrompts prompts)
    {
        JigPromptPointOptions options = new JigPromptPointOptions();
        options.UserInputControls = UserInputControls.Accept3dCoordinates | UserInputControls.NullResponseAccepted;
        options.Message = StringLookup.LookupString(735359687);
        options.UseBasePoint = true;
        // Rubber-banding starts from the last accepted point, so after picks A then B the prompt
        // is based at B.
        options.BasePoint = points[points.Count - 1];
        PromptPointResult result = prompts.AcquirePoint(options);
        // An empty Enter, Escape or any other non-OK status cancels the drag, which also ends the
        // AddInitialPoints loop.
        if (result.Status != PromptStatus.OK)
        {
            return SamplerStatus.Cancel;
        }
        Point3d point = result.Value;
        // Returning NoChange for an unchanged point avoids a redraw.
        if (point == currentPoint)
        {
            return SamplerStatus.NoChange;
        }
        currentPoint = point;
        if (result.Status == PromptStatus.OK)
        {
            return SamplerStatus.OK;
        }
        return SamplerStatus.Cancel;
    }

    protected override bool WorldDraw(Autodesk.AutoCAD.GraphicsInterface.WorldDraw draw)
    {
        if (points.Count == 0)
        {
            return true;
        }
        // Works on a copy so the preview point never enters the accepted run.
        Point3dCollection vertices = new Point3dCollection();
        foreach (Point3d point in points)
        {
            vertices.Add(point);
        }
        vertices.Add(currentPoint);
        int count = vertices.Count;
        if (count >= 2)
        {
            // This line joins the cursor to the last accepted point, showing the pending segment.
            Line segment = new Line(vertices[count - 1], vertices[count - 2]);
            draw.Geometry.Draw(segment);
        }
        // A degree 3 spline with chord parameterization and zero fit tolerance is drawn through
        // the vertices.
        Spline spline = new Spline(vertices, KnotParameterizationEnum.Chord, 3, 0.0);
        draw.Geometry.Draw(spline);
        return true;
    }

    /// <summary>Runs the jig until the user ends it: each pick is added to the run.</summary>
    internal void AddInitialPoints()
    {
        Editor editor = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
        // Each OK drag appends the sampled point, and the first non-OK result ends the loop.
        while (editor.Drag(this).Status == PromptStatus.OK)
        {
            points.Add(currentPoint);
        }
    }

    /// <summary>The picked run, base point first, as a new collection.</summary>
    internal Point3dCollection GetAllSplinePoints()
    {
        Point3dCollection all = new Point3dCollection();
        foreach (Point3d point in points)
        {
            all.Add(point);
        }
        return all;
    }
}

internal static partial class CircuitDeviceExporter
{
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
}
