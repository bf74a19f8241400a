using zaldaNia.Annotations;

namespace W3
{
    internal sealed class ActionToken : IRunnableTask
    {
        private readonly System.Action action;

        private ActionToken(System.Action action)
        {
            this.action = action;
        }

        /// <summary>
        /// Wraps the delegate without checking it. A null action only fails later, when Run runs.
        /// </summary>
        public static IRunnableTask Create(System.Action action)
        {
            return new ActionToken(action);
        }

        /// <summary>
        /// Runs the wrapped action each time it is called, so calling it twice repeats the action.
        /// </summary>
        public void Run()
        {
            action();
        }
    }
}
