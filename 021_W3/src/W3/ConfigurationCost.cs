using System;
using zaldaNia.Annotations;

namespace W3
{
  /// <summary>
  ///   Stores the cost of the configuration of the current graph and compares the cost of two configurations.
  /// </summary>
  internal sealed class ConfigurationCost
  {
    private readonly double totalCost;
    private readonly int selfLoopCount;

    /// <summary>
    ///   Creates a default cost for the current configuration
    /// </summary>
    internal ConfigurationCost() : this(Double.MaxValue, Int32.MaxValue)
    {
    }

    /// <summary>
    ///   Creates a configuration of the current graph with the given cost
    /// </summary>
    internal ConfigurationCost(double cost, int numberOfSelfLoops)
    {
      this.totalCost = cost;
      this.selfLoopCount = numberOfSelfLoops;
    }

    /// <summary>
    ///   Retrieves the cost of the configuration
    /// </summary>
    internal double i7tM()
    {
      return totalCost;
    }

    /// <summary>
    ///   Retrieves the number of self-loops that were created inside the layers
    /// </summary>
    internal int P7tx()
    {
      return selfLoopCount;
    }

    /// <summary>
    ///   Compares the current cost with a given cost.
    /// </summary>
    /// <param name="cost">the cost to compare with</param>
    /// <returns>true if the current configuration cost is strictly lower, false otherwise</returns>
    internal bool P7t8([NotNull] ConfigurationCost cost)
    {
      // With an equal cost, the fewer selfloops, the better.
      if (totalCost < cost.totalCost)
      {
        return true;
      }
      else if (totalCost == cost.totalCost)
      {
        if (selfLoopCount < cost.selfLoopCount)
        {
          return true;
        }
      }
      return false;
    }

    /// <summary>Whether the cost of this object is non-zero.</summary>
    internal bool n7tP()
    {
      // The self-loop count is checked too, so a total cost of 0 with self-loops left still counts
      // as non-zero.
      return this.totalCost > 0 || selfLoopCount > 0;
    }
  }
}
