// Missing from the first commit; written from its callers: ModificationLogManager's default log
// factory. Its callers pick it where multi-threading is allowed and the ignore factory's immediate
// log otherwise, so its logs run the tokens in parallel.
namespace W3
{
    using System.Collections.Generic;
    using System.Threading.Tasks;

    internal sealed class ParallelLogManager : ModificationLogManager
    {
        public override ITaskListRunner CreateLog() => new ParallelLog();

        private sealed class ParallelLog : ITaskListRunner
        {
            public void RunAll<T>(IList<T> tokens) where T : IRunnableTask
            {
                Parallel.ForEach(tokens, token => token.Run());
            }

            public void Dispose()
            {
            }
        }
    }
}
