// Stand-in for Z.EntityFramework.Extensions: the licence registration the programs make at start.
// The code calls none of the library's bulk operations, so only this registration stands here.
namespace Z.EntityFramework.Extensions
{
    public static class LicenseManager
    {
        /// <summary>Takes a licence key for a provider. No key is checked or accepted here.</summary>
        public static void AddLicense(string providerName, string licenseKey)
        {
        }
    }
}
