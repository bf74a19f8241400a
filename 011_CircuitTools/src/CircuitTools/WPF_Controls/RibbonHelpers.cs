using Autodesk.AutoCAD.ApplicationServices;

namespace CircuitTools.WPF_Controls
{
	/// <summary>
	/// Opens the host's palettes that sit beside the plug-in's own.
	/// </summary>
	internal static class RibbonHelpers
	{
		/// <summary>Shows the host's sheet set manager palette in the active drawing.</summary>
		internal static void ShowSheetManagerPalette()
		{
			Application.DocumentManager.MdiActiveDocument?.SendStringToExecute("_SHEETSET ", true, false, false);
		}
	}
}
