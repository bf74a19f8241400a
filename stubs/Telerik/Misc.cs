// Stand-in for Telerik UI for WPF: data collections, licensing, automation and the namespaces the code imports.
using System.Collections.ObjectModel;
using System.Reflection;
using System.Windows.Data;

namespace Telerik.Windows.Data
{
    public class ObservableItemCollection<T> : ObservableCollection<T>
    {
    }
}

namespace Telerik.Windows.Controls
{
    public class RadDomainDataSource : CollectionViewSource
    {
    }
}

namespace Telerik.Windows.Automation.Peers
{
    public enum AutomationMode
    {
        Advanced,
        Basic,
        Disabled
    }

    public static class AutomationManager
    {
        public static AutomationMode AutomationMode { get; set; }
    }
}

namespace Telerik.Licensing
{
    /// <summary>Carries a licence key in an assembly.</summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public class EvidenceAttribute : Attribute
    {
        public string Value { get; set; }
    }

    public class LicenseStatus
    {
        public bool IsLicenseValid { get; set; }

        public string LicenseType { get; set; }

        public DateTime? Expiration { get; set; }
    }

    /// <summary>The licence check: no licence server can be had here, so no key is ever accepted.</summary>
    public static class TelerikLicensing
    {
        public static void Register(string key)
        {
        }

        public static LicenseStatus License(Assembly assembly) => new LicenseStatus { IsLicenseValid = false };
    }
}
