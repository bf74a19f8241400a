// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  internal partial class GMH
  {
    internal abstract partial class hX4S
    {
      public abstract TXuR KNJL();
      public abstract int[] NNJm();
      private readonly RectD bounds;
      private readonly aM3 kind;
      private readonly AlignmentPolicy policy;
      /// <summary>The line's key point: the centre of the element it stands for.</summary>
      internal PointD KX49;
      /// <summary>The other lines this line was found next to while the lines were grouped.</summary>
      internal W3e<hX4S> qX4a = new W3e<hX4S>();

      protected hX4S(RectD bounds, PointD keyLocation, aM3 kind, AlignmentPolicy policy, int index)
      {
        this.bounds = bounds;
        this.KX49 = keyLocation;
        this.kind = kind;
        this.policy = policy;
        this.index = index;
      }

      private readonly int index;

      internal aM3 cX4j() => kind;

      /// <summary>Whether the line takes part in the given direction: horizontal lines snap y (SnapY), vertical ones x (SnapX); SnapXY takes part in both.</summary>
      internal bool GX4b(bool horizontal) => policy == AlignmentPolicy.SnapXY || policy == (horizontal ? AlignmentPolicy.SnapY : AlignmentPolicy.SnapX);

      internal double TX4n() => KX49.X - bounds.X;
      internal double WX4K() => KX49.Y - bounds.Y;
      internal double XX4U() => bounds.X + bounds.Width - KX49.X;
      internal double kX4H() => bounds.Y + bounds.Height - KX49.Y;
    }
    internal partial class eX4R
    {
      /// <summary>Groups of lines aligned horizontally (on a shared y).</summary>
      internal readonly W3e<cX4E> QX4e;
      /// <summary>Groups of lines aligned vertically (on a shared x).</summary>
      internal readonly W3e<cX4E> eX4M;
      /// <summary>All lines the groups were made from.</summary>
      internal readonly W3e<hX4S> zX48;

      internal eX4R(W3e<cX4E> horizontal, W3e<cX4E> vertical, W3e<hX4S> lines)
      {
        QX4e = horizontal;
        eX4M = vertical;
        zX48 = lines;
      }
    }
    internal partial class cX4E
    {
      /// <summary>The group's lines (hX4S), in order along the shared line.</summary>
      internal readonly W3e<object> hX43 = new W3e<object>();
      /// <summary>The group's first line.</summary>
      internal hX4S mX41 => (hX4S)hX43.G39(0);
      /// <summary>The group's last line.</summary>
      internal hX4S YX4Y => (hX4S)hX43.G39(hX43.S3H() - 1);
    }
  }
}
