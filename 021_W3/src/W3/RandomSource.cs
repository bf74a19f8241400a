using System;
using System.Collections.Generic;

namespace W3
{
  /// <summary>
  /// A source of pseudo-random numbers; with a seed it gives the same sequence on every run, so a
  /// layout that uses it is repeatable.
  /// </summary>
  internal sealed class RandomSource
  {
    private readonly Random random;

    public RandomSource()
    {
      random = new Random();
    }

    public RandomSource(long seed)
    {
      random = new Random(unchecked((int) (seed ^ (seed >> 32))));
    }

    /// <summary>A number in [0, bound).</summary>
    internal int PNoX(int bound) => random.Next(bound);

    /// <summary>Any non-negative number.</summary>
    internal int NextInt() => random.Next();

    /// <summary>A number in [0, 1).</summary>
    internal double NextDouble() => random.NextDouble();

    /// <summary>A number in [0, 1) of single precision.</summary>
    internal float yEZ() => (float) random.NextDouble();

    /// <summary>A number in [min, max).</summary>
    internal double CRj(double min, double max) => min + random.NextDouble() * (max - min);

    /// <summary>True or false with equal chance.</summary>
    internal bool NEs() => random.Next(2) == 1;

    /// <summary>True or false with equal chance.</summary>
    internal bool n7jw() => NEs();

    /// <summary>Count numbers, each in [min, max).</summary>
    internal int[] wRi(int count, int min, int max)
    {
      var result = new int[count];
      for (int i = 0; i < count; i++)
      {
        result[i] = random.Next(min, max);
      }
      return result;
    }

    /// <summary>Puts the elements in a random order.</summary>
    internal void HRJ<T>(IList<T> items)
    {
      for (int i = items.Count - 1; i > 0; i--)
      {
        int j = random.Next(i + 1);
        (items[i], items[j]) = (items[j], items[i]);
      }
    }

    /// <summary>A number in [min, max).</summary>
    internal int xRw(int min, int max) => random.Next(min, max);
  }
}
