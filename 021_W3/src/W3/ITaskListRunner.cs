namespace W3
{
    using System.Collections.Generic;

    internal interface ITaskListRunner
    {
        /// <summary>
        /// Items must implement IRunnableTask.
        /// </summary>
        void RunAll<TItem>(IList<TItem> list) where TItem : IRunnableTask;
        void Dispose();
    }
}
