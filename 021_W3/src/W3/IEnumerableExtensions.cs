/*
 * Converts between Comparison and IComparer and offers small three-way comparisons for ints,
 * doubles and null checks. ToComparison with a null comparer falls back to a default comparison.
 * That comparison casts its left operand to IComparable and is built once per element type and
 * kept in a static field.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using zaldaNia.Annotations;

namespace W3
{
  /// <summary>
  /// Utilities for comparing values.
  /// </summary>
  internal static class IEnumerableExtensions
  {
    /// <summary>
    /// Creates a comparer that delegates to the given comparison.
    /// </summary>
    [NotNull]
    internal static System.Collections.Generic.IComparer<T> CreateComparer<T>([NotNull] Comparison<T> comparison)
    {
      return new ComparisonComparer<T>(comparison);
    }


    internal static Comparison<T> ToComparison<T>(IComparer<T> comparer)
    {
      // Example: two calls with null for T = string return the same cached delegate, while a
      // non-null comparer gets a new delegate around its Compare on every call.
      return (comparer == null) ? DefaultComparison<T>.CachedComparison ?? (DefaultComparison<T>.CachedComparison = new Comparison<T>(DefaultComparison<T>.Instance.Compare)) : new Comparison<T>(comparer.Compare);
    }
    
    internal static int Compare(int first, int second)
    {
      if (first < second)
      {
        return -1;
      }
      if (first > second)
      {
        return 1;
      }
      return 0;
    }
 
    /// <summary>
    /// If either value is NaN, both tests are false and the result is 0, so NaN compares equal to
    /// every value.
    /// </summary>
    internal static int Compare(double first, double second)
    {
      if (first < second)
      {
        return -1;
      }
      if (first > second)
      {
        return 1;
      }
      return 0;
    }
    
    /// <summary>
    /// Meant for pairs where at least one value is null: null sorts before non-null, and two nulls
    /// are equal.
    /// </summary>
    internal static int CompareNulls<T>(T first, T second)
    {
      if (first == null)
      {
        if (second != null)
        {
          return -1;
        }
        return 0;
      }
      if (second == null)
      {
        return 1;
      }
      throw new ArgumentException("At least one argument must be null");
    }

    private sealed class ComparisonComparer<T> : IComparer<T>
    {
      private readonly Comparison<T> comparison;

      public ComparisonComparer(Comparison<T> comparison)
      {
        this.comparison = comparison;
      }

      public int Compare(T x, T y)
      {
        return comparison.Invoke(x, y);
      }
    }


    [Serializable]
    private sealed class DefaultComparison<T>
    {
      public static Comparison<T> CachedComparison;
      public static readonly DefaultComparison<T> Instance = new DefaultComparison<T>();

      internal int Compare(T x, T y)
      {
        // Throws when x is null or does not implement IComparable.
        return ((IComparable) x).CompareTo(y);
      }
    }
  }
}
