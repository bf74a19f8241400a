namespace SytaRa.Licensing
{
    /// <summary>
    /// The shape of a V2 licence key: <c>CLS-XXXX-XXXX-XXXX</c>, letters and digits. Only the
    /// format is checked here; the licence client decides whether a key is valid.
    /// </summary>
    public static class LicenseCodeV2
    {
        public const string KeyRegex = @"^CLS-[A-Z0-9]{4}-[A-Z0-9]{4}-[A-Z0-9]{4}$";
    }
}
