namespace SytaRa.Constants
{
    /// <summary>
    /// Registered application names under which the plug-in keeps its extended data in a drawing.
    /// </summary>
    public static class AutoCADXDataConstants
    {
        public const string XDATA_APP_NAME_CIRCUIT_DEVICE = "JALNENEX_CIRCUIT_DEVICE";

        public const string XDATA_APP_NAME_REPORT_FINGERPRINT = "JALNENEX_REPORT_FINGERPRINT";
    }
}
