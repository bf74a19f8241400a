namespace W3
{
    using System.Collections.Generic;

    internal interface INT
    {
        /// <summary>
        /// Items must implement IRunnableTask.
        /// </summary>
        void WNr4<TItem>(IList<TItem> list) where TItem : IRunnableTask;
        void Dispose();
    }
}
