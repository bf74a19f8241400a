// Stands in for the CAD host's .NET API (Autodesk.AutoCAD.PlottingServices); a plain in-memory replacement.
namespace Autodesk.AutoCAD.PlottingServices
{
    internal static class _NsPlottingServices { }
}
