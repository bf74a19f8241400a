// Stand-in for Telerik UI for WPF: namespaces that the code imports without using any of their types.
// A namespace exists only through a type, so each holds one internal marker.
namespace Telerik.Windows.Controls.ConverterMachine.Converters
{
    internal static class NamespaceMarker
    {
    }
}

namespace Telerik.Windows.Documents.Spreadsheet.Model
{
    internal static class NamespaceMarker
    {
    }
}

namespace Telerik.Windows.Documents.Spreadsheet.FormatProviders.OpenXml.Xlsx
{
    internal static class NamespaceMarker
    {
    }
}

namespace Telerik.Windows.Documents.Spreadsheet.FormatProviders.Pdf
{
    internal static class NamespaceMarker
    {
    }
}

namespace Telerik.Windows.Documents.Spreadsheet.FormatProviders.Txt
{
    internal static class NamespaceMarker
    {
    }
}
