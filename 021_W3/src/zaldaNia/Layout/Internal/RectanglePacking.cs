// Missing from the first commit; written from its callers and subclasses.
namespace zaldaNia.Layout.Internal
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using W3;

  public partial class RectanglePacking
  {
    internal abstract partial class Element
    {
      /// <summary>
      /// Element and Cell declare the same bounds and per-side inset members, so code that places
      /// either can read and write them alike.
      /// </summary>
      public abstract object UserObject { get; }
      public abstract RectD GetBounds();
      public abstract void SetBounds(RectD bounds);
      public abstract double GetLeftInset();
      public abstract double GetTopInset();
      public abstract double GetRightInset();
      public abstract double GetBottomInset();
    }
    internal abstract partial class Cell
    {
      public abstract object UserObject { get; }
      /// <summary>
      /// Only Cell declares Empty, and Element has no such test.
      /// </summary>
      public abstract bool Empty { get; }
      public abstract RectD GetBounds();
      public abstract void SetBounds(RectD bounds);
      public abstract double GetLeftInset();
      public abstract double GetTopInset();
      public abstract double GetRightInset();
      public abstract double GetBottomInset();
    }
  }
}
