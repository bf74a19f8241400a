using System;
using SytaRa.Logging;

namespace CircuitTools.Initialization
{
    public partial class Commands
    {
        /// <summary>
        /// Shows the project palette on its first page, creating it when it is not loaded yet;
        /// false when it could not be shown.
        /// </summary>
        private static bool LoadOrActivateMainPalette()
        {
            try
            {
                CircuitTools.WPF_Controls.PalleteHelper.CreateOrShowPalette(0);
                return true;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(ex);
                return false;
            }
        }
    }
}
