using zaldaNia.Layout.Graph;

namespace W3
{
    /**
   * A {@link IGraphChangeLog de.zaldania.jalsatro.algorithms.GraphChangeLog} factory that
   * provides either {@link de.zaldania.jalsatro.algorithms.GraphChangeLog#IGNORE_LOG}
   * or a default GraphChangeLog implementation.<br>
   * WARNING: This class <b>must not</b> contain any static fields that are jalsatro
   * graph types. Otherwise jalsatro' memory management can accidentally be disabled
   * because this class will be sent to the algorithms library.
   */
    internal abstract class ModificationLogManager
    {
        /// <summary>
        /// Logs from this factory run each token at once and record nothing.
        /// </summary>
        public static readonly ModificationLogManager IgnoreLogFactory = new IgnoringLogFactory();
        public static readonly ModificationLogManager DefaultLogFactory = new ParallelLogManager();

        /// <summary>
        /// Process-wide mutable state with no locking. A change affects every later CreateLog
        /// caller.
        /// </summary>
        private static ModificationLogManager logFactory = DefaultLogFactory;

        public abstract ITaskListRunner CreateLog();

        protected ModificationLogManager()
        {
        }

        /**
   * Returns either {@link ModificationLogManager#IGNORE_LOG_FACTORY} or
   * {@link ModificationLogManager#DEFAULT_LOG_FACTORY}.
   * @see #setLogFactory
   */
        public static ModificationLogManager GetLogFactory() => logFactory;

        /**
* Sets the log factory, either {@link ModificationLogManager#IGNORE_LOG_FACTORY} or
* {@link ModificationLogManager#DEFAULT_LOG_FACTORY}.
* @see #getLogFactory()
*/
        public static void SetLogFactory(ModificationLogManager factory)
        {
            // Null is not rejected. A later GetLogFactory().CreateLog() would then throw.
            logFactory = factory;
        }

        private sealed class IgnoringLogFactory : ModificationLogManager
        {
            public override ITaskListRunner CreateLog() => new ImmediateLog();

            private sealed class ImmediateLog : ITaskListRunner
            {
                /// <summary>
                /// Runs the tokens in list order, so later tokens see the effects of earlier ones.
                /// </summary>
                public void RunAll<T>(System.Collections.Generic.IList<T> tokens) where T : IRunnableTask
                {
                    foreach (T token in tokens)
                    {
                        token.Run();
                    }
                }

                public void Dispose()
                {
                }
            }
        }
    }
}
