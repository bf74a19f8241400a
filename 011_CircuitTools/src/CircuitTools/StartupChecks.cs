using System.ComponentModel;
using System.Windows;

namespace CircuitTools
{
	/// <summary>
	/// Tells whether the plug-in's controls are being shown in a designer rather than in the host.
	/// </summary>
	internal static class StartupChecks
	{
		/// <summary>True in a designer: for the given element by its designer property, otherwise by the usage mode.</summary>
		internal static bool IsInDesignMode(DependencyObject element)
		{
			return element != null
				? DesignerProperties.GetIsInDesignMode(element)
				: LicenseManager.UsageMode == LicenseUsageMode.Designtime;
		}
	}
}
