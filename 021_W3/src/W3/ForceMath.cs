// Missing from the first commit; written from its callers (force terms and node statistics).
namespace W3
{
  using System;

  internal static class ForceMath
  {
    /// <summary>The base raised to the given power: the force magnitude of exponent Type.</summary>
    internal static double Power(double value, int exponent)
    {
      return Math.Pow(value, exponent);
    }

    /// <summary>
    /// The standard deviation of count values given their sum and the sum of their squares;
    /// 0 for no values.
    /// </summary>
    internal static double StandardDeviation(int count, double sum, double squaredSum)
    {
      if (count <= 0)
      {
        return 0;
      }
      double mean = sum / count;
      return Math.Sqrt(Math.Max(0, squaredSum / count - mean * mean));
    }
  }
}
