namespace jalnenex.SQL
{
    /// <summary>
    /// Chooses how leftover working data is handled.
    /// </summary>
    public enum DataRecoveryMode
    {
        Prompt = 0,
        Discard = 1,
        Recover = 2,
        /// <summary>No mode chosen by the caller.</summary>
        None = 3
    }
}
