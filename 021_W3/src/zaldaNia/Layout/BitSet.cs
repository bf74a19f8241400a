// Missing from the first commit; written from its callers and subclasses.
namespace zaldaNia.Layout
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using W3;

  public partial class BitSet
  {
    // A growable set of bits in 64-bit words, indexed from 0; ranges are [from, to).
    private ulong[] words;

    public BitSet(int size)
    {
      // Rounds up to whole 64-bit words: size 65 gives (65 + 63) >> 6 = 2 words, and size 0 still
      // gets one word, so words is never empty.
      words = new ulong[Math.Max(1, (size + 63) >> 6)];
    }

    private void Ensure(int index)
    {
      // Counts the words needed to hold index, and growth at least doubles: index 200 on a
      // one-word set gives n = 4, so the array grows to 4 words.
      int n = (index >> 6) + 1;
      if (n > words.Length)
      {
        Array.Resize(ref words, Math.Max(n, words.Length * 2));
      }
    }

    public bool Get(int index)
    {
      int w = index >> 6;
      // Bits beyond the allocated words read as false instead of throwing.
      return w < words.Length && (words[w] & (1UL << (index & 63))) != 0;
    }

    public void Set(int index)
    {
      Ensure(index);
      words[index >> 6] |= 1UL << (index & 63);
    }

    public void Clear(int index)
    {
      // Bits past the allocated words are already unset, so clearing them does nothing and never
      // grows the array.
      if ((index >> 6) < words.Length)
      {
        words[index >> 6] &= ~(1UL << (index & 63));
      }
    }

    public void SetRange(int from, int to)
    {
      // Nothing happens when from >= to.
      for (int i = from; i < to; i++)
      {
        Set(i);
      }
    }

    public void ClearRange(int from, int to)
    {
      for (int i = from; i < to; i++)
      {
        Clear(i);
      }
    }

    /// <summary>The first set bit at or after <paramref name="from"/>, or -1.</summary>
    public int NextSetBit(int from)
    {
      for (int w = from >> 6; w < words.Length; w++)
      {
        // Only the first word is masked to drop the bits below from: from = 70 gives word 1 with
        // its low 6 bits cleared.
        ulong word = w == from >> 6 ? words[w] & (ulong.MaxValue << (from & 63)) : words[w];
        if (word != 0)
        {
          return (w << 6) + System.Numerics.BitOperations.TrailingZeroCount(word);
        }
      }
      return -1;
    }

    public int Cardinality()
    {
      int count = 0;
      foreach (ulong word in words)
      {
        count += System.Numerics.BitOperations.PopCount(word);
      }
      return count;
    }

    public object Clone()
    {
      // The array is copied, so changing the clone leaves this set untouched.
      return new BitSet(0) { words = (ulong[])words.Clone() };
    }
  }
}
