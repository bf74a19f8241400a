namespace W3
{
    internal interface IRunnableTask
    {
        /// <summary>
        /// This is the only member; ITaskListRunner requires its list items to implement it.
        /// </summary>
        void Run();
    }
}
