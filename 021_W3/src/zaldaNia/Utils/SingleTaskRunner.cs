// Missing from the first commit; written from its caller (LayoutGraphNodeAggregation's task runner).
// Hands out executors that run a bunch of tasks to the end: the global instance runs them side by
// side on the thread pool, the single-threaded instance one after the other.
namespace zaldaNia.Utils
{
  using System.Collections.Generic;
  using System.Threading.Tasks;
  using zaldaNia.Analysis;

  public partial class SingleTaskRunner
  {
    private static readonly SingleTaskRunner GlobalInstance = new SingleTaskRunner(true);

    internal static readonly SingleTaskRunner SingleThreadedInstance = new SingleTaskRunner(false);

    private readonly bool parallel;

    private SingleTaskRunner(bool parallel)
    {
      this.parallel = parallel;
    }

    internal static SingleTaskRunner GetGlobalInstance() => GlobalInstance;

    internal ITaskExecutor CreateExecutor() => new TaskExecutor(parallel);

    private sealed class TaskExecutor : ITaskExecutor
    {
      private readonly bool parallel;

      internal TaskExecutor(bool parallel)
      {
        this.parallel = parallel;
      }

      public void InvokeAll(IList<IUtilTask> tasks)
      {
        if (parallel)
        {
          Parallel.ForEach(tasks, task => task.Task());
          return;
        }
        foreach (IUtilTask task in tasks)
        {
          task.Task();
        }
      }

      public void Dispose()
      {
      }
    }
  }

  /// <summary>Runs a bunch of tasks and returns when all are done.</summary>
  internal interface ITaskExecutor : System.IDisposable
  {
    void InvokeAll(IList<IUtilTask> tasks);
  }
}
