// Stands in for the CAD host's .NET API: namespaces the code imports without using a type from
// them. Each holds one internal placeholder so that the imports compile.
namespace Autodesk.Windows
{
    internal static class NamespacePlaceholder { }
}

namespace Autodesk.AutoCAD.DatabaseServices.Filters
{
    internal static class NamespacePlaceholder { }
}

namespace Autodesk.AutoCAD.Internal
{
    internal static class NamespacePlaceholder { }
}

namespace Autodesk.AutoCAD.PlottingServices
{
    internal static class NamespacePlaceholder { }
}

namespace Autodesk.AutoCAD.LayerManager.Framework
{
    internal static class NamespacePlaceholder { }
}
