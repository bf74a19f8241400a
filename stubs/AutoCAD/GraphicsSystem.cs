// Stands in for the CAD host's .NET API (Autodesk.AutoCAD.GraphicsSystem): the graphics devices and
// views a preview control asks for. There is no renderer here; a device draws nothing.
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;

namespace Autodesk.AutoCAD
{
    /// <summary>An interned name.</summary>
    public sealed class UniqueString
    {
        private UniqueString(string value) { Value = value; }
        private static readonly Dictionary<string, UniqueString> _all = new();
        public string Value { get; }
        public static UniqueString Intern(string value) { lock (_all) return _all.TryGetValue(value, out var u) ? u : _all[value] = new UniqueString(value); }
        public override string ToString() => Value;
    }
}

namespace Autodesk.AutoCAD.GraphicsSystem
{
    public enum RendererType { kDefault = 0 }

    public class KernelDescriptor
    {
        /// <summary>
        /// The requirement is ignored in this stub, unlike the host's descriptor, which records it
        /// for choosing the kernel.
        /// </summary>
        public void addRequirement(UniqueString requirement) { }
    }

    public class GraphicsKernel
    {
    }

    public class Manager
    {
        public static GraphicsKernel AcquireGraphicsKernel(KernelDescriptor descriptor) => new();
        public Device CreateAutoCADOffScreenDevice(GraphicsKernel kernel) => new();
        public Device CreateAutoCADDevice(GraphicsKernel kernel, IntPtr handle) => new();
        public Model CreateAutoCADModel(GraphicsKernel kernel) => new();
    }

    public class Model : IDisposable
    {
        public void Invalidate(InvalidationHint hint) { }
        public void Dispose() { }
    }

    public enum InvalidationHint { }

    public class View : IDisposable
    {
        private readonly List<Drawable> _drawables = new();
        public VisualStyle VisualStyle { get; set; }
        public bool Add(Drawable drawable, Model model) { _drawables.Add(drawable); return true; }
        public bool Erase(Drawable drawable) => _drawables.Remove(drawable);
        public void EraseAll() => _drawables.Clear();
        /// <summary>
        /// ZoomExtents leaves the view unchanged in this stub, unlike the host's view, which zooms
        /// to fit the two corners.
        /// </summary>
        public void ZoomExtents(Point3d minPoint, Point3d maxPoint) { }
        /// <summary>No renderer: the snapshot is a blank image of the asked size.</summary>
        public System.Drawing.Bitmap GetSnapshot(System.Drawing.Rectangle rectangle) => new(rectangle.Width, rectangle.Height);
        public void Invalidate() { }
        public void Update() { }
        public void Dispose() { }
    }

    public class Device : IDisposable
    {
        private readonly List<View> _views = new();
        public RendererType DeviceRenderType { get; set; }
        public System.Drawing.Color BackgroundColor { get; set; }
        public bool Add(View view) { _views.Add(view); return true; }
        public bool Erase(View view) => _views.Remove(view);
        public void OnSize(System.Drawing.Size size) { }
        public void Update() { }
        public void Invalidate() { }
        public void Dispose() { }
    }

    public class GraphicsManager : Manager
    {
    }
}
