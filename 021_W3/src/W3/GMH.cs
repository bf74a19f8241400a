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
    internal abstract partial class AlignmentLine
    {
      public abstract IConstraintLayoutNode KNJL();
      public abstract int[] NNJm();
      private readonly RectD bounds;
      private readonly AlignmentLineKind kind;
      private readonly AlignmentPolicy policy;
      /// <summary>The line's key point: the centre of the element it stands for.</summary>
      internal PointD KX49;
      /// <summary>The other lines this line was found next to while the lines were grouped.</summary>
      internal ArrayList<AlignmentLine> qX4a = new ArrayList<AlignmentLine>();

      protected AlignmentLine(RectD bounds, PointD keyLocation, AlignmentLineKind kind, AlignmentPolicy policy, int index)
      {
        this.bounds = bounds;
        this.KX49 = keyLocation;
        this.kind = kind;
        this.policy = policy;
        this.index = index;
      }

      private readonly int index;

      internal AlignmentLineKind cX4j() => kind;

      /// <summary>Whether the line takes part in the given direction: horizontal lines snap y (SnapY), vertical ones x (SnapX); SnapXY takes part in both.</summary>
      internal bool GX4b(bool horizontal) => policy == AlignmentPolicy.SnapXY || policy == (horizontal ? AlignmentPolicy.SnapY : AlignmentPolicy.SnapX);

      internal double TX4n() => KX49.X - bounds.X;
      internal double WX4K() => KX49.Y - bounds.Y;
      internal double XX4U() => bounds.X + bounds.Width - KX49.X;
      internal double kX4H() => bounds.Y + bounds.Height - KX49.Y;

      /// <summary>The row (shared y) that snapping put this line into, if any.</summary>
      internal SnappedAlignmentLines KX4f;

      /// <summary>The column (shared x) that snapping put this line into, if any.</summary>
      internal SnappedAlignmentLines PX40;
    }
    internal partial class eX4R
    {
      /// <summary>Groups of lines aligned horizontally (on a shared y).</summary>
      internal readonly ArrayList<AlignmentLineGroup> QX4e;
      /// <summary>Groups of lines aligned vertically (on a shared x).</summary>
      internal readonly ArrayList<AlignmentLineGroup> eX4M;
      /// <summary>All lines the groups were made from.</summary>
      internal readonly ArrayList<AlignmentLine> zX48;

      internal eX4R(ArrayList<AlignmentLineGroup> horizontal, ArrayList<AlignmentLineGroup> vertical, ArrayList<AlignmentLine> lines)
      {
        QX4e = horizontal;
        eX4M = vertical;
        zX48 = lines;
      }
    }
    internal partial class AlignmentLineGroup
    {
      /// <summary>The group's lines (AlignmentLine), in order along the shared line.</summary>
      internal readonly ArrayList<object> hX43 = new ArrayList<object>();
      /// <summary>The group's first line.</summary>
      internal AlignmentLine mX41 => (AlignmentLine)hX43.Get(0);
      /// <summary>The group's last line.</summary>
      internal AlignmentLine YX4Y => (AlignmentLine)hX43.Get(hX43.Size() - 1);
    }

    /// <summary>The lines sorted by their key point's x (byX) or y, in a new list.</summary>
    internal static ArrayList<AlignmentLine> RM9(ArrayList<AlignmentLine> lines, bool byX)
    {
      var sorted = new ArrayList<AlignmentLine>(lines);
      ArrayOps.StableSort(sorted, (a, b) => byX ? a.KX49.X.CompareTo(b.KX49.X) : a.KX49.Y.CompareTo(b.KX49.Y));
      return sorted;
    }

    /// <summary>
    /// Lines snapped onto one row (shared y) or column (shared x): every line that joins takes the
    /// first line's coordinate, unless its box would then overlap the box of a line already there.
    /// </summary>
    internal partial class SnappedAlignmentLines
    {
      /// <summary>The lines of the group, in the order they joined.</summary>
      internal readonly ArrayList<AlignmentLine> OX4Q = new ArrayList<AlignmentLine>();

      /// <summary>
      /// Whether the line can join: on a shared row (snapY) its x-extent, on a shared column its
      /// y-extent, overlaps no member's.
      /// </summary>
      internal bool fX4o(bool snapY, AlignmentLine line)
      {
        for (int i = 0; i < OX4Q.Size(); i++)
        {
          AlignmentLine other = OX4Q.Get(i);
          bool overlaps = snapY
              ? line.KX49.X - line.TX4n() < other.KX49.X + other.XX4U() && other.KX49.X - other.TX4n() < line.KX49.X + line.XX4U()
              : line.KX49.Y - line.WX4K() < other.KX49.Y + other.kX4H() && other.KX49.Y - other.WX4K() < line.KX49.Y + line.kX4H();
          if (overlaps)
          {
            return false;
          }
        }
        return true;
      }

      /// <summary>Adds the line and snaps its key point onto the group's coordinate.</summary>
      internal void cX4O(bool snapY, AlignmentLine line)
      {
        if (!OX4Q.IsEmpty())
        {
          PointD key = OX4Q.Get(0).KX49;
          line.KX49 = snapY ? new PointD(line.KX49.X, key.Y) : new PointD(key.X, line.KX49.Y);
        }
        OX4Q.Append(line);
      }

      /// <summary>A group of one aligns nothing: its line leaves it again.</summary>
      internal void iX4G(bool snapY)
      {
        for (int i = 0; i < OX4Q.Size(); i++)
        {
          if (snapY)
          {
            OX4Q.Get(i).KX4f = null;
          }
          else
          {
            OX4Q.Get(i).PX40 = null;
          }
        }
      }
    }
  }
}
