// The Strings resources (Strings.resx), read by hand: the resource class generator can't give
// XLSX and Xlsx, two keys that differ only in case, a property each.
namespace SytaRa.Resources
{
    using System.Resources;

    public static class Strings
    {
        private static readonly ResourceManager ResourceManager = new ResourceManager("SytaRa.Resources.Strings", typeof(Strings).Assembly);

        public static string XLSX => ResourceManager.GetString("XLSX");

        public static string Xlsx => ResourceManager.GetString("Xlsx");
    }
}
