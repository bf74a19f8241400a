using System;
using CircuitTools.WPF_Controls;
using SytaRa.Logging;

namespace CircuitTools.Initialization
{
	public partial class Initialization
	{
		/// <summary>
		/// The start's one-time idle handler: once the host is idle and the main palette exists,
		/// the stored placement is restored (or the first-run placement proposed) and the
		/// placement version is recorded, so the placement runs once per version.
		/// </summary>
		private void OnStartupPaletteIdle(EventHandler? idleHandler, bool shouldRegisterPlacement, bool managesOwnPlacement)
		{
			Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= idleHandler;
			try
			{
				if (managesOwnPlacement && !PalleteHelper.TryRestorePlacement())
				{
					PalleteHelper.ApplyFirstRunPlacement();
				}

				if (shouldRegisterPlacement)
				{
					SytaRa.RegistrySettings.RegistrySettings.PalettePlacementVersion = PalleteHelper.PlacementVersion;
				}
			}
			catch (Exception ex)
			{
				ErrorLogger.LogException(ex);
			}
		}
	}
}
