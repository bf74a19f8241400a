namespace W3
{
    using System.Collections.Generic;

    internal interface INT
    {
        /// <summary>
        /// Items must implement OND.
        /// </summary>
        void WNr4<TItem>(IList<TItem> list) where TItem : OND;
        void Dispose();
    }
}
