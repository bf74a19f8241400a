namespace W3
{
    internal enum FFM
    {
        /// <summary>
        /// The values are implicit, 0 to 3, in declaration order.
        /// </summary>
        RFx,
        dF8,
        zFP,
        fFO
    }
}
