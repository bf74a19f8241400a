// Missing from the first commit; written from its callers and subclasses.
namespace zaldaNia.Analysis
{
  /// <summary>A piece of work that a task executor runs.</summary>
  public partial interface IUtilTask
  {
    void Task();
  }
}
