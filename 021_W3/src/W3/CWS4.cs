namespace W3
{
    using zaldaNia.Layout.Router;

    /// <summary>
    /// Results are reported through the context, together with the SemaphoreStatus value passed in.
    /// </summary>
    internal interface CWS4
    {
        void MNiE(CellEntrance entrance, 
                  PathSearchContext context, SemaphoreStatus paths);
    }
}
