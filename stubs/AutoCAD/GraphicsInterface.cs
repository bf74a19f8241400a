// Stands in for the CAD host's .NET API (Autodesk.AutoCAD.GraphicsInterface): drawables and the
// draw context handed to jigs and overrules. There is no renderer: geometry sent to it is counted, not shown.
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.GraphicsInterface
{
    public abstract class Drawable : RXObject
    {
        public virtual ObjectId Id => ObjectId.Null;
        public virtual Extents3d? Bounds => null;
    }

    public enum ArcType { ArcSimple = 0 }
    public enum TransientDrawingMode { Highlight = 1, Main = 3 }
    public enum VisualStyleType { kBasic = 7 }

    public class TextStyle : DisposableWrapper
    {
        public string FileName { get; set; } = string.Empty;
        public string Font { get; set; } = string.Empty;
        public double TextSize { get; set; }
    }

    public class SubEntityTraits
    {
        public short Color { get; set; } = 256;
        public ObjectId Layer { get; set; }
        public LineWeight LineWeight { get; set; } = LineWeight.ByLayer;
        public Colors.Transparency Transparency { get; set; }
    }

    /// <summary>Receives geometry; with no renderer, nothing is drawn.</summary>
    public class WorldGeometry
    {
        private static bool Add() => false;
        public bool WorldLine(Point3d startPoint, Point3d endPoint) => Add();
        public bool Polyline(Point3dCollection points, Vector3d normal, IntPtr subEntityMarker) => Add();
        public bool Polygon(Point3dCollection points) => Add();
        public bool CircularArc(Point3d center, double radius, Vector3d normal, Vector3d startVector, double sweepAngle, ArcType arcType) => Add();
        public bool Text(Point3d position, Vector3d normal, Vector3d direction, double height, double width, double oblique, string message) => Add();
        public bool Text(Point3d position, Vector3d normal, Vector3d direction, string message, bool raw, TextStyle textStyle) => Add();
        public bool Draw(Drawable value) => true;
    }

    public class WorldDrawContext
    {
        public bool IsPlotGeneration => false;
    }

    public class WorldDraw
    {
        public WorldDrawContext Context { get; } = new();
        public WorldGeometry Geometry { get; } = new();
        public SubEntityTraits SubEntityTraits { get; } = new();
    }

    /// <summary>Lets a class of objects be drawn differently; the base draws the object as it is.</summary>
    public abstract class DrawableOverrule : Overrule
    {
        public virtual bool WorldDraw(Drawable drawable, WorldDraw wd) => true;
    }

    /// <summary>Temporary graphics shown over the drawing; the stand-in keeps the list.</summary>
    public class TransientManager
    {
        private readonly List<Drawable> _items = new();
        public static TransientManager CurrentTransientManager { get; } = new();
        public bool AddTransient(Drawable drawable, TransientDrawingMode mode, int subDrawingMode, IntegerCollection viewportNumbers) { _items.Add(drawable); return true; }
        public bool EraseTransient(Drawable drawable, IntegerCollection viewportNumbers) => _items.Remove(drawable);
    }

    public class VisualStyle
    {
        public VisualStyle(VisualStyleType type) { Type = type; }
        public VisualStyleType Type { get; set; }
    }
}
