namespace SytaRa.Purge
{
    /// <summary>
    /// What to do with an item found by purge.
    /// </summary>
    public enum PurgeAction
    {
        Delete,
        Keep,
        Restore,
        /// <summary>Disconnect the live devices the item still anchors.</summary>
        Disconnect,
        Protect = Keep
    }
}
