namespace SytaRa.Purge
{
    /// <summary>
    /// What to do with an item found by purge.
    /// </summary>
    public enum PurgeAction
    {
        Delete,
        Keep,
        Restore
    }
}
