// Stands in for the CAD host's .NET API: namespaces the code imports without using a type from them.
namespace Autodesk.Windows
{
    internal static class NamespacePlaceholder { }
}
