// Stands in for the CAD host's .NET API (Autodesk.AutoCAD.Internal); a plain in-memory replacement.
namespace Autodesk.AutoCAD.Internal
{
    internal static class _NsInternal { }
}
