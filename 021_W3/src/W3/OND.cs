namespace W3
{
    internal interface OND
    {
        /// <summary>
        /// This is the only member; INT requires its list items to implement it.
        /// </summary>
        void dNr6();
    }
}
