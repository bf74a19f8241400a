// Stands in for the CAD host's .NET API (Autodesk.AutoCAD.LayerManager.Framework); a plain in-memory replacement.
namespace Autodesk.AutoCAD.LayerManager.Framework
{
    internal static class _NsLayerManagerFramework { }
}
