/*
 * Fixed identifiers for the licensed application: license key name, license file name, display
 * name and palette title.
 */
namespace SytaRa.Licensing
{
    public static class AppConstants
    {
        public const string LicensedApp = "cgfcad26";

        public const string LicenseFile= "cgfcad26.dlsc";

        public const string AppName = "Cyveno FireCAD® 2027";

        public const string PaletteName = "FireCAD®-Palette";

    }
}
