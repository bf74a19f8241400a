// Stands in for the CAD host's .NET API (Autodesk.AutoCAD.DatabaseServices.Filters); a plain in-memory replacement.
namespace Autodesk.AutoCAD.DatabaseServices.Filters
{
    internal static class _NsDatabaseServicesFilters { }
}
