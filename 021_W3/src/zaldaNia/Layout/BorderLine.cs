using System;
using System.Text;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Utils;

namespace zaldaNia.Layout
{
  /// <summary>
  ///   Describes a border line of an area or band.
  /// </summary>
  public sealed class BorderLine
  {
    #region private variables

    /// <summary>
    /// Every stored segment Min is relative to this offset; public positions are stored Min plus
    /// _positionOffset. Shifting the line only changes this field, not each segment.
    /// </summary>
    private double _positionOffset;
    /// <summary>
    /// Every stored segment Value is relative to this offset; public values are stored Value plus
    /// _valueOffset.
    /// </summary>
    private double _valueOffset;

    /////////////////////////////////////////////////////////////////////////
    // Data structures describing the geometry of the border line
    /////////////////////////////////////////////////////////////////////////

    /// <summary>
    ///   List of segments of this border line.
    /// </summary>
    /// <remarks>
    ///   The segments are sorted by their minimum position; the last segment only marks the
    ///   end of the border line.
    /// </remarks>
    private YList<BorderLineSegment> mSegments;

    #endregion

    /// <summary>
    ///   Creates a horizontal line that extends from negative infinity to positive infinity.
    /// </summary>
    /// <param name="value">The value of the border line.</param>
	public BorderLine(double value) : this(double.MinValue, double.MaxValue, value) { }

    /// <summary>
    ///   Creates a new horizontal line between the specified min and max.
    /// </summary>
    public BorderLine(double min, double max, double value)
    {
      // A reversed range is rejected before any segment is built, so the list is never left
      // half-made.
      if (min > max)
      {
        throw new ArgumentException("min (" + min + ") must not be greater than max(" + max + ")");
      }
      // Widening by 0.001 on each side turns a point range such as [5, 5] into [4.999, 5.001],
      // which keeps the end marker strictly after the first segment.
      if (min == max)
      {
        // this results in a vertical/horizontal line segment, which cannot produce intersections with other lines
        // so simply extend it a little bit
        min -= 0.001;
        max += 0.001;
      }
      mSegments = new YList<BorderLineSegment>();
        
        {
            // create first segment
            var bls = BorderLineSegment.Create(min, value, 0);
            // Each segment keeps its own list cell so later edits can insert after it or remove it
            // without searching.
            bls.Cell = mSegments.AddFirst(bls);
        }
        {
            // create second segment
            var bls = BorderLineSegment.Create(max, 0, 0);
            // The end marker's value and slope are never read as line data; only its Min is used,
            // as the right end of the domain.
            bls.Cell = mSegments.AddLast(bls);
        }
	}

    /// <summary>
    ///   Creates a slopped line that starts at <code>min, valueAtMin</code> and extends to <code>max, valueAtMax</code>.
    /// </summary>
    public BorderLine(double min, double max, double valueAtMin, double valueAtMax)
    {
      if (min > max)
      {
        throw new ArgumentException("min (" + min + ") must not be greater than max(" + max + ")");
      }
      if (min == max)
      {
        // this results in a vertical/horizontal line segment, which cannot produce intersections with other lines
        // so simply extend it a little bit
        min -= 0.001;
        max += 0.001;
      }
      mSegments = new YList<BorderLineSegment>();
      // Because min == max was widened above, the divisor is never zero here; the zero branch
      // cannot be reached. Example: min 0, max 10, values 2 and 7 give slope 0.5.
      var slope = min != max ? (valueAtMax - valueAtMin)/(max - min) : 0;
        {
            // create first segment
            var bls = BorderLineSegment.Create(min, valueAtMin, slope);
            bls.Cell = mSegments.AddFirst(bls);
        }
        {
            // create second segment
            var bls = BorderLineSegment.Create(max, 0, 0);
            bls.Cell = mSegments.AddLast(bls);
        }
	}

    /// <summary>
    ///   Creates a border line from min to max that starts with the given value and slope at min.
    /// </summary>
    [NotNull]
	internal static BorderLine Create(double min, double max, double valueAtMin, double slopeAtMin)
	{
		  // The private constructor leaves mSegments unset, so the list must be assigned before
		  // any member that reads it is called.
		  var bline = new BorderLine();
                bline.mSegments = new YList<BorderLineSegment>();
                // The min and max are not checked or widened here, unlike in the public
                // constructors, so callers must pass min < max.
                BorderLineSegment bls = BorderLineSegment.Create(min, valueAtMin, slopeAtMin);
                bls.Cell = bline.mSegments.AddFirst(bls);
                BorderLineSegment bls2 = BorderLineSegment.Create(max, 0, 0);
                bls2.Cell = bline.mSegments.AddLast(bls2);
	
		return bline;
	}

    /// <summary>
    ///   private constructor
    /// </summary>
    private BorderLine()
    {
    }

    /// <summary>
    ///   Creates a copy of this border line instance,
    ///   optionally multiplying this border line instance by {-1}
    ///   in value and/or offset dimension which can be used to
    ///   convert this border lines right border into a left border or
    ///   vice versa.
    /// </summary>
    /// <returns>a copy of this border line instance.</returns>
    [NotNull]
    public BorderLine CreateCopy(bool negateValues = false, bool negateOffsets = false)
    {
      // The copy always gets zero offsets, so the offsets of this line are folded into each copied
      // Min and Value through GetMinPosition, GetValue and GetMax.
      var cpy = new YList<BorderLineSegment>();
      // Negating positions mirrors the line, so the last real segment becomes the first, and each
      // segment starts at the negated end of the original segment.
      if (negateOffsets)
      {
        // need to iterate the segments in reverse order
        for (var segmentCell = mSegments.LastCell.Previous; segmentCell != null; segmentCell = segmentCell.Previous)
        {
          // Mirroring the positions turns the start value of each new segment into the value at
          // the original segment's end. A slope flips sign under one negation and keeps its sign
          // under both.
          BorderLineSegment bls = negateValues
                                      ? BorderLineSegment.Create(-GetMax(segmentCell), -GetValue(segmentCell),
                                                                 GetSlope(segmentCell))
                                      : BorderLineSegment.Create(-GetMax(segmentCell), GetValue(segmentCell),
                                                                 -GetSlope(segmentCell));
          bls.Cell = cpy.AddLast(bls);
        }
        // The old domain start, negated, becomes the new end marker.
        BorderLineSegment segment = BorderLineSegment.Create(-MinPosition, 0, 0);
        segment.Cell = cpy.AddLast(segment);
      }
      else
      {
        // This loop also copies the end marker, so the copy keeps the same count of cells.
        for (var segmentCell = mSegments.FirstCell; segmentCell != null; segmentCell = segmentCell.Next)
        {
          BorderLineSegment bls = negateValues
                                      ? BorderLineSegment.Create(GetMinPosition(segmentCell), -GetValue(segmentCell),
                                                                 -GetSlope(segmentCell))
                                      : BorderLineSegment.Create(GetMinPosition(segmentCell), GetValue(segmentCell),
                                                                 GetSlope(segmentCell));
          bls.Cell = cpy.AddLast(bls);
        }
      }
		  return new BorderLine
		         {
			         _positionOffset = 0,
			         _valueOffset = 0 ,
			         mSegments = cpy
		         };
	  }

    /// <summary>
    ///   Updates this border line to the minimum of its values and the given
    ///   value between the given min and max positions.
    /// </summary>
    public void SetMinValue(double min, double max, double value)
    {
      // A merge with a flat line over [min, max] lowers the line only inside that range. Outside
      // it, the gap rules in Merge decide the result.
      BorderLine bline = new BorderLine(min, max, value);
      Merge(bline, false, true);
    }

    /// <summary>
    ///   Updates this border line to the maximum of its values and the given
    ///   value between the given min and max positions.
    /// </summary>
    public void SetMaxValue(double min, double max, double value)
    {
      BorderLine bline = new BorderLine(min, max, value);
      Merge(bline, true, true);
    }

    /// <summary>
    ///   Updates this border line to a horizontal that intersects the line at the
    ///   given min and max positions at value.
    /// </summary>
    public void SetValue(double min, double max, double value)
    {
      // A horizontal piece is a sloped piece with slope 0.
      SetSloped(min, max, value, 0.0);
    }


    /// <summary>
    ///   Updates this border line, so it intersects the line at the
    ///   given min and max position at value and with slope.
    /// </summary>
    public void SetSloped(double min, double max, double value, double slope)
    {
      // The range checks repeat those in the constructor, so a point range is widened here too
      // before any lookup.
      if (min > max)
      {
        throw new ArgumentException("min (" + min + ") must not be greater than max(" + max + ")");
      }
      if (min == max)
      {
        // this results in a vertical/horizontal line segment, which cannot produce intersections with other lines
        // so simply extend it a little bit
        min -= 0.001;
        max += 0.001;
      }
      ListCell<BorderLineSegment> cfst, clst;
      // A range that reaches past both ends replaces the whole line and resets the offsets, so the
      // new segment values are stored as given.
      if (min <= MinPosition)
      {
        if (max >= MaxPosition)
        {
          // completely overwrite line
          mSegments.Clear();
	        {
		        // create first segment
		        var bls = BorderLineSegment.Create(min, value, slope);
		        bls.Cell = mSegments.AddFirst(bls);
	        }
	        {
		        // create second segment
		        var bls = BorderLineSegment.Create(max, 0, 0);
		        bls.Cell  = mSegments.AddLast(bls);
	        }
	        // Resetting the offsets is right here because the new segments were built from
	        // unshifted arguments.
	        _positionOffset = 0;
          _valueOffset = 0;
          return;
        }
        // A null cfst means the new piece starts at or before the current domain start and must
        // become the new first segment.
        cfst = null;
        // This lookup adds the position offset itself, so max must still be in public coordinates
        // at this point and is shifted only afterwards.
        clst = CellAt(max);
        max -= _positionOffset;
        min -= _positionOffset;
      }
      else
      {
        // CellAt shifts min itself, so min is shifted only after the lookup, into the frame of the
        // stored Min values compared below.
        cfst = CellAt(min);
        min -= _positionOffset;
        if (max >= MaxPosition)
        {
          clst = mSegments.LastCell;
          max -= _positionOffset;
        }
        else
        {
          // This walks to the last segment whose stored Min is at or before max; that segment is
          // cut at max and keeps its tail.
          clst = cfst.Next;
          max -= _positionOffset;
          while (clst.Info.Begin <= max)
            clst = clst.Next;
          clst = clst.Previous;
        }
      }
      // The new value and slope are stored relative to the value offset; the slope needs no shift.
      value -= _valueOffset;

      // When the range lies inside one segment, that segment is split into up to three parts:
      // head, new inner piece and the tail from max on.
      if (cfst == clst)
      {
        BorderLineSegment endSegment = clst.Info;
        // The tail keeps the old slope and starts at the old line's value at max, so the line
        // stays the same after max.
        BorderLineSegment endWithoutInner = BorderLineSegment.Create(max, endSegment.GetValueAt(max), endSegment.Slope);
        endWithoutInner.Cell = mSegments.InsertAfter(endWithoutInner, endSegment.Cell);
        // When the inner piece starts exactly at the segment start, the segment is reused in place
        // and no empty head piece is made.
        if (endSegment.Begin == min)
        {
          endSegment.Value = value;
          endSegment.Slope = slope;
        }
        else
        {
          BorderLineSegment innerSegment = BorderLineSegment.Create(min, value, slope);
          // Inserting after the original places the inner piece before the tail, since the tail
          // was inserted right after the original above.
          innerSegment.Cell = mSegments.InsertAfter(innerSegment, endSegment.Cell);
        }
      }
      else
      {
        if (cfst == null)
        {
          BorderLineSegment innerSegment = BorderLineSegment.Create(min, value, slope);
          cfst = innerSegment.Cell = mSegments.AddFirst(innerSegment);
        }
        else
        {
          BorderLineSegment innerSegment = cfst.Info;
          if (innerSegment.Begin == min)
          {
            innerSegment.Value = value;
            innerSegment.Slope = slope;
          }
          else
          {
            BorderLineSegment innerSegment2 = BorderLineSegment.Create(min, value, slope);
            cfst = innerSegment2.Cell = mSegments.InsertAfter(innerSegment2, innerSegment.Cell);
          }
        }
        // The last touched segment is trimmed to start at max, keeping its value there, so the
        // line after max does not move.
        if (clst != null)
        {
          BorderLineSegment endSegment = clst.Info;
          endSegment.Value = endSegment.GetValueAt(max);
          endSegment.Begin = max;
        }

        // Joins the new piece with the piece before it when both lie on one straight line, so no
        // redundant break point is left.
        BorderLineSegment cpreceding = cfst.Previous != null ? cfst.Previous.Info : null;
        BorderLineSegment cInner = cfst.Info;
        if (cpreceding != null && cpreceding.Slope == cInner.Slope &&
            cpreceding.GetValueAt(cInner.Begin) == cInner.Value)
        {
          cfst = cfst.Previous;
        }
        // The same straight-line test at the far end lets the trimmed tail be removed too when it
        // continues the new piece.
        BorderLineSegment cprecedingOut = clst != null && clst.Previous != null ? clst.Previous.Info : null;
        BorderLineSegment cOuter = clst != null ? clst.Info : null;
        // Jump forward to the ListCell that succeeds the last inner segment and remove all segments
        // between (exclusive) inner and outer segments. If these two segments are compatible, jump to the
        // outer segment (inclusive removal).
        if (clst != null && clst != mSegments.LastCell && cprecedingOut != null && cprecedingOut.Slope == cOuter.Slope
            && cprecedingOut.GetValueAt(cOuter.Begin) == cOuter.Value)
        {
          clst = clst.Next;
        }
        // Every cell strictly between the new piece and the kept tail is covered by the new piece
        // and is removed.
        cfst = cfst.Next;
        while (cfst != clst)
        {
          mSegments.RemoveCell(cfst);
          cfst = cfst.Next;
        }
      }
    }


    /// <summary>
    ///   Adds delta to the offset on the value axis.
    /// </summary>
    public void AddValueOffset(double delta)
    {
      _valueOffset += delta;
    }


    /// <summary>
    ///   Adds delta to the offset on the position axis.
    /// </summary>
    public void AddPositionOffset(double delta)
    {
      _positionOffset += delta;
    }


    /// <summary>
    ///   The minimum position this border line is defined for.
    /// </summary>
    public double MinPosition
    {
      // The first stored Min gives the domain start; the end marker's Min gives the domain end.
      get { return mSegments.First.Begin + _positionOffset; }
    }


    /// <summary>
    /// Gets the maximum position this border line is defined for.
    /// </summary>
    public double MaxPosition
    {
      get { return mSegments.Last.Begin + _positionOffset; }
    }


    /// <summary>
    ///   Gets the minimum value this border line can produce over its domain.
    /// </summary>
    public double MinValue
    {
      // Scanning over the full domain gives the extreme value the line reaches.
      get { return GetMinValue(MinPosition, MaxPosition); }
    }


    /// <summary>
    /// Gets the maximum value this border line can produce over its domain.
    /// </summary>
    public double MaxValue
    {
      get { return GetMaxValue(MinPosition, MaxPosition); }
    }


    /// <summary>
    ///   Gets the value of this border line at the given position.
    /// </summary>
    public double GetValueAt(double position)
    {
      ListCell<BorderLineSegment> cell = CellAt(position);
      // Position and value offsets are applied inside the two-argument overload.
      return GetValueAt(cell.Info, position);
    }


    /// <summary>
    ///   Gets the value of this border line at the given position.
    /// </summary>
    public double GetValueAt([NotNull] BorderLineSegment segment, double position)
    {
      // Positions up to 0.01 outside the segment are accepted so rounding at a break point does
      // not throw. The value then comes from extending the segment's own straight line.
      const double eps = 0.01;
      position -= _positionOffset;
      if (position - eps > segment.End || position + eps < segment.Begin)
      {
        throw new ArgumentException(position + " is outside of " + segment);
      }
      return segment.GetValueAt(position) + _valueOffset;
    }


    //////////////////////////////////////
    // INTERSECT
    //////////////////////////////////////

    /// <summary>
    ///   Creates a new border line that maximizes the values
    ///   of this and the given other line.
    /// </summary>
    [NotNull]
    public BorderLine CreateMaximum([NotNull] BorderLine other)
    {
      // The shorter line is copied and the longer one is merged into it. The result is the same
      // either way, since max and min are symmetric.
      if (mSegments.Count < other.mSegments.Count)
      {
        BorderLine org = CreateCopy();
        org.MergeWithMax(other);
        return org;
      }
      else
      {
        BorderLine copy = other.CreateCopy();
        copy.MergeWithMax(this);
        return copy;
      }
    }


    /// <summary>
    ///   Creates a new border line that minimizes the values
    ///   of this and the given other line.
    /// </summary>
    [NotNull]
    public BorderLine CreateMinimum([NotNull] BorderLine other)
    {
      if (mSegments.Count < other.mSegments.Count)
      {
        BorderLine org = CreateCopy();
        org.MergeWithMin(other);
        return org;
      }
      else
      {
        BorderLine copy = other.CreateCopy();
        copy.MergeWithMin(this);
        return copy;
      }
    }


    /// <summary>
    ///   Updates this border line to a new border line that maximizes the values
    ///   of both lines.
    /// </summary>
    public void MergeWithMax([NotNull] BorderLine other)
    {
      // With updateThis false, the other line is only read and its cells are never moved.
      Merge(other, true, false);
    }


    /// <summary>
    ///   Updates this border line to a new border line that minimizes the values
    ///   of both lines.
    /// </summary>
    public void MergeWithMin([NotNull] BorderLine other)
    {
      // With updateThis false, the other line is only read, and new segments are made from its
      // values.
      Merge(other, false, false);
    }

    /// <summary>
    ///   Determines the point of intersection of two segments,
    ///   or <code>null</code> iff the segments do not intersect.
    /// </summary>
    [CanBeNull]
    private static PointD? DetermineIntersection(
      [NotNull] BorderLineSegment segment1, [NotNull] BorderLineSegment segment2)
    {
      // Parallel segments, including two equal ones, are reported as not crossing.
      if (segment1.Slope == segment2.Slope)
      {
        return null;
      }
      if (segment1.Slope == 0.0)
      {
        double value = segment1.Value;
        // A flat segment1 crosses segment2 where segment2 reaches segment1's value. Example:
        // segment2 starts at 0 with value 2 and slope 0.5; the flat value 5 gives x = 0 + 3 / 0.5
        // = 6.
        double intPoint = segment2.Begin + ((value - segment2.Value)/segment2.Slope);
        return new PointD(intPoint, value);
      }
      if (segment2.Slope == 0.0)
      {
        double value = segment2.Value;
        double intPoint = segment1.Begin + ((value - segment1.Value)/segment1.Slope);
        return new PointD(intPoint, value);
      }
      // both segments are sloped: start at the later start of both segments
      double start = Math.Max(segment1.Begin, segment2.Begin);
      double valueAtStart = segment1.GetValueAt(start);
      double valueDiff = segment2.GetValueAt(start) - valueAtStart;
      double slopeDiff = segment1.Slope - segment2.Slope;
      if (valueDiff == 0.0)
      {
        return new PointD(start, valueAtStart);
      }
      // If the gap and the slope difference have opposite signs, the lines move apart to the right
      // and will not meet after start.
      if (valueDiff*slopeDiff <= 0.0)
      {
        return null;
      }
      // Example: at start 0 the values are 1 and 4 and the slopes 2 and 1; the gap 3 over the
      // slope difference 1 gives x = 3.
      double intersectionPoint = start + valueDiff/slopeDiff;
      return new PointD(intersectionPoint, segment1.GetValueAt(intersectionPoint));
    }


    /// <summary>
    ///   Merges this border line with the given border line to the
    ///   maximum or minimum of their values.
    /// </summary>
    private void Merge([NotNull] BorderLine other, bool max, bool updateThis)
    {
      // When updateThis is set and this line is not longer, the result is built in the frame of
      // the other line's offsets and this line's cells are re-based into it. Otherwise the frame
      // of this line is used.
      bool copySelf = updateThis && mSegments.Count <= other.mSegments.Count;
      double intervalStart = MinPosition;
      double intervalStartOnOther = other.MinPosition;
      double intervalMax = MaxPosition;
      double intervalMaxOnOther = other.MaxPosition;

      double offsetPos, offsetVal;
      if (copySelf)
      {
        offsetPos = other._positionOffset;
        offsetVal = other._valueOffset;
      }
      else
      {
        offsetPos = _positionOffset;
        offsetVal = _valueOffset;
      }

      // The extreme value marks a jump at a domain end, so the merge result on the open side is
      // decided by the other line alone.
      double extremm = max ? double.MinValue : double.MaxValue;
      YList<BorderLineSegment> own = mSegments;
      YList<BorderLineSegment> seg = other.mSegments;
      ListCell<BorderLineSegment> selfCell = own.FirstCell;
      ListCell<BorderLineSegment> otherCell = seg.FirstCell;

      var newSeg = new YList<BorderLineSegment>();

      // handle the cases where the intervals do not overlap
      if (intervalMax < intervalStartOnOther)
      {
        if (copySelf)
        {
          // need to adjust the positions of any cell first
          while (selfCell != null)
          {
            BorderLineSegment ownSeg = selfCell.Info;
            // Re-basing keeps each public position the same: the stored value plus the old offset
            // must equal the new stored value plus the new offset.
            ownSeg.Begin += _positionOffset - offsetPos;
            ownSeg.Value += _valueOffset - offsetVal;

            selfCell = selfCell.Next;
          }
        }
        // configure the end of our list to have a discontinuity
        own.Last.Value = extremm - offsetVal;
        while (otherCell != null)
        {
          var cell = otherCell;
          otherCell = otherCell.Next;
          // With updateThis set, the other line's cells are moved rather than copied, so the other
          // line is emptied by this call.
          if (updateThis)
          {
            seg.RemoveCell(cell);
            if (!copySelf)
            {
              BorderLineSegment seg2 = cell.Info;
              seg2.Value = other.GetValue(cell) - _valueOffset;
              seg2.Begin = other.GetMinPosition(cell) - _positionOffset;
            }
            // The other line's former start cell carries on from the modified end marker, so its
            // first segment starts the tail part.
            own.AddLastCell(cell);
          }
          else
          {
            BorderLineSegment bls = BorderLineSegment.Create(other.GetMinPosition(cell) - offsetPos,
                                                             other.GetValue(cell) - offsetVal,
                                                             other.GetSlope(cell));
            bls.Cell = own.AddLast(bls);
          }
        }
        // The result is stored in the frame chosen above; without copySelf these are the current
        // offsets.
        _positionOffset = offsetPos;
        _valueOffset = offsetVal;

        return;
      }
      // and also where our own segments are clearly exceeding the other ones, i.e. our interval's 
      // start is beyond other's max
      else if (intervalMaxOnOther < intervalStart)
      {
        seg.Last.Value = extremm - offsetVal;
        while (otherCell != null)
        {
          var cell = otherCell;
          // The other line's end marker takes the extreme value, so the jump up to this line's
          // domain is marked.
          double otherExtend = otherCell.Next == null ? extremm : other.GetValue(cell);
          otherCell = otherCell.Next;

          if (updateThis)
          {
            seg.RemoveCell(cell);
            if (!copySelf)
            {
              BorderLineSegment seg2 = cell.Info;
              seg2.Value = otherExtend - _valueOffset;
              seg2.Begin = other.GetMinPosition(cell) - _positionOffset;
            }
            newSeg.AddLastCell(cell);
          }
          else
          {
            BorderLineSegment bls = BorderLineSegment.Create(other.GetMinPosition(cell) - offsetPos,
                                                             otherExtend - offsetVal, other.GetSlope(cell));
            bls.Cell = newSeg.AddLast(bls);
          }
        }

        if (copySelf)
        {
          // we jumped over our own segments -> adjust the positions of any cell first
          while (selfCell != null)
          {
            BorderLineSegment ownSeg = selfCell.Info;
            ownSeg.Begin += _positionOffset - offsetPos;
            ownSeg.Value += _valueOffset - offsetVal;

            selfCell = selfCell.Next;
          }
        }
        // The re-based segments of this line, end marker included, go after the other line's
        // segments.
        newSeg.Splice(own);
        // copy the modified segments into our list
        mSegments = newSeg;
        _positionOffset = offsetPos;
        _valueOffset = offsetVal;

        return;
      }


      // the power users! some best-effort overlapping lines...
      BorderLineSegment bSegment, bSegment2;
      // With equal starts, both current pieces begin at the shared start and the sweep below can
      // begin at once.
      if (Equals(intervalStart, intervalStartOnOther))
      {
        bSegment = BorderLineSegment.Create(intervalStart, GetValue(selfCell), selfCell.Info.Slope);
        bSegment2 = BorderLineSegment.Create(intervalStart, other.GetValue(otherCell), otherCell.Info.Slope);
      }
      else if (intervalStart < intervalStartOnOther)
      {
        // The part of this line before the other line's start is carried over as it is. copySelf
        // always takes this path, as this line's cells must be moved in order to be re-based.
        if (copySelf || Math.Abs(intervalStart - intervalStartOnOther) < Math.Abs(intervalMax - intervalStartOnOther))
        {
          // chop start until intervalStartOnOther
          var chopped = selfCell;
          if (copySelf)
          {
            chopped.Info.Begin += _positionOffset - offsetPos;
            chopped.Info.Value += _valueOffset - offsetVal;
          }
          selfCell = selfCell.Next;
          own.RemoveCell(chopped);
          newSeg.AddLastCell(chopped);

          var ownPastEnd = own.LastCell;
          while (selfCell != ownPastEnd && GetMinPosition(selfCell) < intervalStartOnOther)
          {
            chopped = selfCell;
            if (copySelf)
            {
              chopped.Info.Begin += _positionOffset - offsetPos;
              chopped.Info.Value += _valueOffset - offsetVal;
            }
            selfCell = selfCell.Next;
            own.RemoveCell(chopped);
            newSeg.AddLastCell(chopped);
          }
          // The piece that covers the other line's start is split there, so the sweep starts at
          // the same position on both lines.
          var currentSegment = newSeg.LastCell;
          bSegment = BorderLineSegment.Create(intervalStartOnOther,
                                              copySelf
                                                ? other.GetValueAt(currentSegment.Info, intervalStartOnOther)
                                                : GetValueAt(currentSegment.Info, intervalStartOnOther),
                                              GetSlope(currentSegment));
        }
        else
        {
          // Here it is cheaper to move all cells out and walk back from the end, handing back
          // those at or after the other line's start.
          newSeg.Splice(own);
          // search backwards in my segment list and move the segments starting at or after intervalStartOnOther back
          selfCell = newSeg.LastCell;
          var copyPosKeeper = selfCell;
          selfCell = selfCell.Previous;
          newSeg.RemoveCell(copyPosKeeper);
          own.AddFirstCell(copyPosKeeper);

          var ownFirst = newSeg.FirstCell;
          while (selfCell != ownFirst && GetMinPosition(selfCell) >= intervalStartOnOther)
          {
            copyPosKeeper = selfCell;
            selfCell = selfCell.Previous;

            newSeg.RemoveCell(copyPosKeeper);
            own.AddFirstCell(copyPosKeeper);
          }
          selfCell = copyPosKeeper;

          var currentSegment = newSeg.LastCell;
          bSegment = BorderLineSegment.Create(intervalStartOnOther, GetValueAt(currentSegment.Info, intervalStartOnOther),
                                              GetSlope(currentSegment));
        }


        // The other line's first piece already starts where the sweep begins.
        bSegment2 = BorderLineSegment.Create(other.GetMinPosition(otherCell), other.GetValue(otherCell),
                                             other.GetSlope(otherCell));
      }
      else
      {
        // The other line starts first, so its pieces before this line's start are copied or moved
        // into the result as they are.
        var otherPastEnd = seg.LastCell;
        while (otherCell != otherPastEnd && other.GetMinPosition(otherCell) < intervalStart)
        {
          var cell = otherCell;
          otherCell = otherCell.Next;
          if (updateThis)
          {
            seg.RemoveCell(cell);
            if (!copySelf)
            {
              BorderLineSegment seg2 = cell.Info;
              seg2.Value = other.GetValue(cell) - _valueOffset;
              seg2.Begin = other.GetMinPosition(cell) - _positionOffset;
            }
            newSeg.AddLastCell(cell);
          }
          else
          {
            BorderLineSegment bls = BorderLineSegment.Create(other.GetMinPosition(cell) - offsetPos,
                                                             other.GetValue(cell) - offsetVal,
                                                             other.GetSlope(cell));
            bls.Cell = newSeg.AddLast(bls);
          }
        }
        var seg1 = newSeg.LastCell.Info;
        bSegment = BorderLineSegment.Create(intervalStart, GetValueAt(selfCell.Info, intervalStart),
                                            GetSlope(selfCell));
        // The last piece carried over from the other line is stored relative to the result frame,
        // so the frame offsets are added back to read its public value.
        bSegment2 = BorderLineSegment.Create(intervalStart, seg1.GetValueAt(intervalStart - offsetPos) + offsetVal,
                                             GetSlope(seg1));
      }

      // The sweep moves through both lines at once. Each pass covers from endOfCurrent to the next
      // break point on either line, where both pieces are straight.
      double pos = Math.Max(intervalStart, intervalStartOnOther);
      while (selfCell != null && otherCell != null)
      {
        double endOfCurrent = pos;

        // the given border line's segment and the current border line's segment coincide (optional)
        ListCell<BorderLineSegment> skipSelf = null;
        bool copySelfSegments = false;
        // At a break point of this line, the working piece takes up the next segment and its old
        // cell is kept for reuse as output.
        if (GetMinPosition(selfCell) == endOfCurrent)
        {
          bSegment.Begin = endOfCurrent;
          bSegment.Value = GetValue(selfCell);
          bSegment.Slope = GetSlope(selfCell);
          skipSelf = selfCell;
          selfCell = selfCell.Next;
          own.RemoveCell(skipSelf);

          copySelfSegments = true;

          // Past this line's last segment the working piece jumps to the extreme value, so the
          // other line wins from here on.
          if (selfCell == null)
          {
            bSegment.Value = extremm;
            pos = double.MaxValue;
          }
          else
          {
            pos = GetMinPosition(selfCell);
          }
        }
        else
        {
          pos = GetMinPosition(selfCell);
        }

        // the copied border line's segment and the current borderline's segment coincide
        // (or the copied border line's segment ends before the current borderline's next segments starts)
        ListCell<BorderLineSegment> skipOther = null;
        // At a break point of the other line, the other working piece takes up the next segment in
        // the same way.
        if (other.GetMinPosition(otherCell) == endOfCurrent)
        {
          bSegment2.Begin = endOfCurrent;
          bSegment2.Value = other.GetValue(otherCell);
          bSegment2.Slope = other.GetSlope(otherCell);
          if (skipSelf == null)
          {
            // If this line did not break here, the other line's cell is kept for reuse, but only
            // when it was really removed from that line.
            skipOther = otherCell;
            skipSelf = skipOther;
            otherCell = otherCell.Next;
            if (updateThis)
            {
              seg.RemoveCell(skipOther);
              copySelfSegments = true;
            }
          }
          else
          {
            if (updateThis)
            {
              ListCell<BorderLineSegment> rcell = otherCell;
              otherCell = otherCell.Next;
              seg.RemoveCell(rcell);
            }
            else
            {
              otherCell = otherCell.Next;
            }
          }
          if (otherCell == null)
          {
            // The extreme value with a flat slope makes this line win for the rest of the sweep.
            bSegment2.Value = extremm;
            bSegment2.Slope = 0d;
          }
          else
          {
            pos = Math.Min(pos, other.GetMinPosition(otherCell));
          }
        }
        else
        {
          pos = Math.Min(pos, other.GetMinPosition(otherCell));
        }

        // Once this line has ended inside a finite domain, the output is closed with an
        // extreme-valued piece before the other line's tail is appended.
        if (pos == double.MaxValue && intervalMax != double.MaxValue)
        {
          // close the segment

          var s = skipSelf.Info;
          if (copySelfSegments)
          {
            s.Begin = endOfCurrent - offsetPos;
            s.Value = extremm - offsetVal;
            s.Slope = 0;
            newSeg.AddLastCell(skipSelf);
          }
          else
          {
            BorderLineSegment bls = BorderLineSegment.Create(s.Begin, s.Value, s.Slope);
            bls.Cell = newSeg.AddLast(bls);
          }
          continue;
        }

        // Special case: Crossing segments
        var value1 = bSegment.GetValueAt(endOfCurrent);
        var value2 = bSegment2.GetValueAt(endOfCurrent);
        var value1End = bSegment.GetValueAt(pos);
        var value2End = bSegment2.GetValueAt(pos);

        // One side wins a piece when it wins at both ends. If the winner changes, the piece is cut
        // at the crossing.
        var value1Wins = (max && value1 >= value2 || !max && value1 <= value2);
        var value1EndWins = (max && value1End >= value2End || !max && value1End <= value2End);

        bool useSelfSlope;
        if (value1Wins == value1EndWins)
        {
          // no intersection
          useSelfSlope = value1Wins;
        }
        else
        {
          // intersection -> find position of intersection
          if (Equals(value1, value2))
          {
            // special case at the start of the segments
            useSelfSlope = value1EndWins;
          }
          else if (Equals(value1End, value2End))
          {
            // special case at the end of the segments
            useSelfSlope = value1Wins;
          }
          else
          {
            // real intersection
            var intersection = DetermineIntersection(bSegment, bSegment2).Value;
            // A crossing exactly at endOfCurrent would make the next piece start where this one
            // starts, so the end is moved only when the crossing lies beyond the current start.
            if (intersection.X > endOfCurrent)
            {
              pos = intersection.X;
            }
            useSelfSlope = value1Wins;
          }
        }

        double ownSlope = useSelfSlope ? bSegment.Slope : bSegment2.Slope;
        double ownValue = useSelfSlope ? value1 : value2;

        BorderLineSegment prevOwn = newSeg.Count != 0 ? newSeg.Last : null;
        // A new output piece is added only when slope or value differ from the straight
        // continuation of the previous one. This keeps the output free of collinear breaks.
        if (prevOwn == null || prevOwn.Slope != ownSlope || !Equals(prevOwn.GetValueAt(endOfCurrent - offsetPos) + offsetVal, ownValue))
        {
          // The cell just taken out of a line is reused as output to save allocations; it is
          // re-based into the result frame.
          if (skipSelf != null && copySelfSegments)
          {
            var bls = skipSelf.Info;
            bls.Begin = endOfCurrent - offsetPos;
            bls.Value = ownValue - offsetVal;
            bls.Slope = ownSlope;
            newSeg.AddLastCell(skipSelf);
          }
          else
          {
            BorderLineSegment last = BorderLineSegment.Create(endOfCurrent - offsetPos, ownValue - offsetVal, ownSlope);
            last.Cell = newSeg.AddLast(last);
          }
        }
      } // end while

      // Whatever one line has left after the other ends is appended without a comparison.
      if (selfCell != null)
      {
        if (copySelf)
        {
          // add the remaining own segments
          while (selfCell != null)
          {
            BorderLineSegment nxts = selfCell.Info;
            nxts.Begin += _positionOffset - offsetPos;
            nxts.Value += _valueOffset - offsetVal;

            var copier = selfCell;
            selfCell = selfCell.Next;
            own.RemoveCell(copier);
            newSeg.AddLastCell(copier);
          }
        }
        else
        {
          newSeg.Splice(own);
        }
      }
      else
      {
        // add the remaining other segments
        while (otherCell != null)
        {
          var copier = otherCell;
          otherCell = otherCell.Next;
          if (updateThis)
          {
            seg.RemoveCell(copier);
            if (!copySelf)
            {
              BorderLineSegment nxts = copier.Info;
              // These cells were stored in the other line's frame and are moved into this line's
              // frame.
              nxts.Begin += other._positionOffset - _positionOffset;
              nxts.Value += other._valueOffset - _valueOffset;
            }
            newSeg.AddLastCell(copier);
          }
          else
          {
            BorderLineSegment last = BorderLineSegment.Create(other.GetMinPosition(copier) - offsetPos,
                                                              other.GetValue(copier) - offsetVal,
                                                              other.GetSlope(copier));
            last.Cell = newSeg.AddLast(last);
          }
        }
      }
      // copySelf built everything in the other line's frame, so that frame now becomes this
      // line's.
      if (copySelf)
      {
        _positionOffset = other._positionOffset;
        _valueOffset = other._valueOffset;
      }

      // copy the modified segments into our list
      mSegments = newSeg;
    }


    /// <summary>
    /// Values closer than 0.001 count as equal throughout merging. This hides the
    /// Object.Equals(object, object) overload inside this class.
    /// </summary>
    private static bool Equals(double a, double b)
    {
      return Math.Abs(a - b) < 0.001;
    }

    private double GetValue([NotNull] ListCell<BorderLineSegment> cell)
    {
      return GetValue(cell.Info);
    }

    private double GetMinPosition([NotNull] ListCell<BorderLineSegment> cell)
    {
      return GetMinPosition(cell.Info);
    }

    private double GetSlope([NotNull] ListCell<BorderLineSegment> cell)
    {
      return GetSlope(cell.Info);
    }

    /// <summary>
    /// The end marker has no following cell and so no maximum.
    /// </summary>
    private double GetMax([NotNull] ListCell<BorderLineSegment> cell)
    {
      if (cell.Next == null)
      {
        throw new ArgumentException("Cell is unbound!");
      }
      return cell.Next.Info.Begin + _positionOffset;
    }


    //////////////////////////////////////
    // BASIC
    //////////////////////////////////////

    [CanBeNull]
    private ListCell<BorderLineSegment> CellAt(double position)
    {
      // start browsing at the very beginning:
      ListCell<BorderLineSegment> ownSegment = mSegments.FirstCell;
      // The search is done in stored coordinates, so the offset is subtracted once from position
      // below.
      double minPos = ownSegment.Info.Begin;
      double maxPos = mSegments.Last.Begin;

      position -= _positionOffset;
      if (position < minPos || position > maxPos)
        return null;
      // The exact domain end maps to the end marker, which has zero value and slope; callers
      // reading a value there get the marker's data.
      if (position == maxPos)
        return mSegments.LastCell;

      double minOf2nd = ownSegment.Next.Info.Begin;
      // This always stops before the end marker, because a position below maxPos is less than the
      // marker's Min.
      while (position >= minOf2nd)
      {
        ownSegment = ownSegment.Next;
        minOf2nd = ownSegment.Next.Info.Begin;
      }

      return ownSegment;
    }

    /// <summary>
    /// Gets the value of that segment of this border line at the given position.
    /// </summary>
    public double GetValue([NotNull] BorderLineSegment segment)
    {
      return _valueOffset + segment.Value;
    }


    /// <summary>
    /// Gets the minimum position that is represented by that segment of this border line.
    /// </summary>
    public double GetMinPosition([NotNull] BorderLineSegment segment)
    {
      return segment.Begin + _positionOffset;
    }


    /// <summary>
    /// Gets the slope that is represented by that segment of this border line at the given position.
    /// </summary>
    public double GetSlope([NotNull] BorderLineSegment segment)
    {
      return segment.Slope;
    }


    /// <summary>
    ///   Gets a border line segment that is defined for the provided position.
    /// </summary>
    [CanBeNull]
    public BorderLineSegment GetSegmentAt(double position)
    {
      return CellAt(position)?.Info;
    }


    /// <summary>
    /// Gets the maximum position that is represented by the given segment.
    /// </summary>
    public double GetMax([NotNull] BorderLineSegment segment)
    {
      if (segment.Cell.Next == null)
      {
        throw new ArgumentException("Segment is unbound!");
      }
      // Note: THIS ASSUMES THAT THE CELLS ARE ORDERED
      return segment.Cell.Next.Info.Begin + _positionOffset;
    }


    /// <summary>
    /// Gets the first segment associated with this border line.
    /// </summary>
    [CanBeNull]
    public BorderLineSegment FirstSegment
    {
      get { return mSegments.FirstCell?.Info; }
    }


    /// <summary>
    /// Gets the last segment associated with this border line.
    /// </summary>
    [CanBeNull]
    public BorderLineSegment LastSegment
    {
      // The last real segment is the one before the end marker.
      get { return mSegments.LastCell?.Previous?.Info; }
    }


    /// <summary>
    /// Gets the maximum value over the given interval.
    /// </summary>
    /// <param name="from">Start position (inclusive) interval to search in.</param>
    /// <param name="to">End position (inclusive) for the interval to search in.</param>
    /// <returns>The maximum value.</returns>
    public double GetMaxValue(double from, double to)
    {
      // naive
      double ownMin = MinPosition;
      double ownMax = MaxPosition;

      double searchMin = from;
      double searchMax = to;

      // An empty or reversed domain or search range gives the neutral value double.MinValue.
      if (ownMax <= ownMin || searchMax <= searchMin)
      {
        return double.MinValue;
      }

      double searchStart = Math.Max(ownMin, searchMin);
      double searchStop = Math.Min(ownMax, searchMax);

      if (searchStart >= searchStop)
      {
        return double.MinValue;
      }

      double position = searchStart;
      BorderLineSegment segment;
      if (ownMin == searchMin)
      {
        segment = FirstSegment;
      }
      else if (ownMin < searchMin)
      {
        segment = GetSegmentAt(position);
      }
      else
      {
        segment = FirstSegment;
      }
      // The scan reads segment values at the two ends of the search and at the ends of each
      // segment between. For straight pieces these are the only places an extreme can be.
      double maxValue = segment.GetValueAt(searchStart - _positionOffset) + _valueOffset;
      // When the first segment already reaches past searchStop, the loop is skipped and only the
      // two ends are read.
      position = GetMax(segment);
      if (position < searchStop)
      {
        segment = segment.Next;
      }
      // The loop never reads the end marker as line data.
      while ((position < searchStop) && (segment != mSegments.Last))
      {
        maxValue = Math.Max(maxValue, GetValue(segment));
        maxValue = Math.Max(maxValue, GetValueAt(segment, GetMax(segment)));
        position = GetMax(segment);
        if (position >= searchStop)
        {
          break;
        }
        segment = segment.Next;
      }
      maxValue = Math.Max(maxValue, segment.GetValueAt(searchStop - _positionOffset) + _valueOffset);

      return maxValue;
    }


    /// <summary>
    /// Gets the minimum value over the given interval.
    /// </summary>
    /// <param name="from">Start position (inclusive) interval to search in.</param>
    /// <param name="to">End position (inclusive) for the interval to search in.</param>
    /// <returns>The minimum value.</returns>
    public double GetMinValue(double from, double to)
    {
      // naive
      double ownMin = MinPosition;
      double ownMax = MaxPosition;

      double searchMin = from;
      double searchMax = to;

      // The neutral value for an empty search is double.MaxValue.
      if (ownMax <= ownMin || searchMax <= searchMin)
      {
        return double.MaxValue;
      }

      double searchStart = Math.Max(ownMin, searchMin);
      double searchStop = Math.Min(ownMax, searchMax);

      if (searchStart >= searchStop)
      {
        return double.MaxValue;
      }

      double position = searchStart;
      BorderLineSegment segment;
      if (ownMin == searchMin)
      {
        segment = FirstSegment;
      }
      else if (ownMin < searchMin)
      {
        segment = GetSegmentAt(position);
      }
      else
      {
        segment = FirstSegment;
      }
      // The scan reads each segment end in the same way as GetMaxValue.
      double minValue = segment.GetValueAt(searchStart - _positionOffset) + _valueOffset;
      position = GetMax(segment);
      if (position < searchStop)
      {
        segment = segment.Next;
      }
      while ((position < searchStop) && (segment != mSegments.Last))
      {
        minValue = Math.Min(minValue, GetValue(segment));
        minValue = Math.Min(minValue, GetValueAt(segment, GetMax(segment)));
        position = GetMax(segment);
        if (position >= searchStop)
        {
          break;
        }
        segment = segment.Next;
      }
      minValue = Math.Min(minValue, segment.GetValueAt(searchStop - _positionOffset) + _valueOffset);

      return minValue;
    }


    /// <summary>
    /// Calculates a value that is at least the minimum distance between this border line and the given other border line.
    /// </summary>
    public double GetDistanceTo([NotNull] BorderLine greater)
    {

      double ownMin = MinPosition;
      double otherMin = greater.MinPosition;
      double ownMax = MaxPosition;
      double otherMax = greater.MaxPosition;

      // The special cases look for a point-sized domain. The constructors widen such domains, so
      // only an adjusted line can reach them.
      if (ownMax <= ownMin || otherMax <= otherMin)
      {
        // special case: one of the border lines is either a horizontal or vertical line
        if (ownMin == ownMax && otherMin <= ownMin && otherMax >= ownMax)
        {
          return greater.GetValueAt(ownMin) - GetValueAt(ownMin);
        }
        else if (otherMin == otherMax && ownMin <= otherMin && ownMax >= otherMax)
        {
          return greater.GetValueAt(otherMin) - GetValueAt(otherMin);
        }
        return double.MaxValue;
      }

      double searchStart = Math.Max(ownMin, otherMin);
      double searchStop = Math.Min(ownMax, otherMax);

      if (searchStart >= searchStop)
      {
        return double.MaxValue;
      }

      double position = searchStart;
      BorderLineSegment segment;
      BorderLineSegment otherSegment;
      if (ownMin == otherMin)
      {
        segment = FirstSegment;
        otherSegment = greater.FirstSegment;
      }
      else if (ownMin < otherMin)
      {
        segment = GetSegmentAt(position);
        otherSegment = greater.FirstSegment;
      }
      else
      {
        segment = FirstSegment;
        otherSegment = greater.GetSegmentAt(position);
      }

      double minDistance = double.MaxValue;
      // Both lines are walked together. At each break point of either line the distance is taken,
      // and for straight pieces this gives the least distance over the overlap.
      while (position < searchStop)
      {
        minDistance = Math.Min(minDistance, greater.GetValueAt(otherSegment, position) - GetValueAt(segment, position));
        // The segment that ends first is the one advanced; on a tie, this line's segment moves on.
        if (greater.GetMax(otherSegment) < GetMax(segment))
        {
          position = greater.GetMax(otherSegment);
          minDistance = Math.Min(minDistance, greater.GetValueAt(otherSegment, position) - GetValueAt(segment, position));
          if (position < searchStop)
          {
            otherSegment = otherSegment.Next;
          }
        }
        else
        {
          position = GetMax(segment);
          minDistance = Math.Min(minDistance, greater.GetValueAt(otherSegment, position) - GetValueAt(segment, position));
          if (position < searchStop)
          {
            segment = segment.Next;
          }
        }
      }
      // The final reading at searchStop covers the case where the loop ended on the very last
      // break point.
      minDistance = Math.Min(minDistance, greater.GetValueAt(otherSegment, position) - GetValueAt(segment, position));

      return minDistance;
    }


    /// <summary>
    /// Gets the string representation of this border line.
    /// </summary>
    public override string ToString()
    {
      var sb = new StringBuilder(mSegments.Count*20);
      // The loop also prints the end marker as its own segment.
      for (BorderLineSegment seg = mSegments.First; seg != null; seg = seg.Next)
      {
        sb.Append("Segment [").Append(seg.Begin + _positionOffset).Append(" - ").Append(seg.End + _positionOffset).
          Append("], value=").Append(seg.Value + _valueOffset).Append(", slope=").Append(seg.Slope);
      }
      return sb.ToString();
    }




    /// <summary>
    ///   Gets either the left value or the right value of this segment
    ///   depending on the provided parameter.
    ///   when onMax is true:
    ///     the maximum value
    ///   when onMax is false
    ///     the minimum value
    /// </summary>
    private static double GetExtremeValue([NotNull] BorderLineSegment segment, bool onMax)
    {
      if (segment.Slope != 0)
      {
        // A rising segment is highest at its end and a falling one at its start; for the minimum
        // it is the other way round.
        if (onMax == (segment.Slope > 0))
        {
          return segment.GetValueAt(segment.End);
        }
      }
      return segment.Value;
    }


    /// <summary>
    ///   Merges the two given lists of "line-sweep" events and
    ///   returns a single list containing all events.
    /// </summary>
    /// <param name="xStartEvents">Event list of start events, i.e. the start of an area.</param>
    /// <param name="xEndEvents">Event list of end events, i.e. the end of an area.</param>
    /// <returns>An event list containing all events of both given event lists.</returns>
    [NotNull]
    private static YList<XEvent> MergeEvents([NotNull] YList<XEvent> xStartEvents, [NotNull] YList<XEvent> xEndEvents)
    {
      var sortedList = new YList<XEvent>();

      // The merge keeps the X order of both sorted lists. On equal X a start comes before an end,
      // so touching ranges overlap for the sweep.
      while (xStartEvents.Count != 0 && xEndEvents.Count != 0)
      {
        var x1 = xStartEvents.First;
        var x2 = xEndEvents.First;
        if (x1.X <= x2.X)
          sortedList.Add(xStartEvents.Pop());
        else
          sortedList.Add(xEndEvents.Pop());
      }

      if (xStartEvents.Count != 0)
        sortedList.Splice(xStartEvents);
      else if (xEndEvents.Count != 0)
        sortedList.Splice(xEndEvents);

      return sortedList;
    }

    /// <summary>
    ///   Enlarges the area this border line describes by the given amount and direction.
    /// </summary>
    public void Enlarge(double toMin, double toMax, bool positive)
    {
      var events = new YList<XEvent>();
      var endEvents = new YList<XEvent>();

      // Each real segment becomes one flat interval at its highest or lowest value, so after
      // widening the line is a step function.
      for (ListCell<BorderLineSegment> cell = mSegments.FirstCell; cell != null && cell.Next != null; cell = cell.Next)
      {
        BorderLineSegment bls = cell.Info;
        var enlargedSegment = new XInterval(GetExtremeValue(bls, positive));
        // Infinite ends stored as double.MaxValue are not shifted, so they do not overflow or lose
        // their meaning.
        double min = Math.Abs(bls.Begin) == double.MaxValue ? bls.Begin : bls.Begin - toMin;
        // Type 0 marks a start and type 1 an end. Start events come in segment order and so stay
        // sorted; end events are sorted too because each is an End plus toMax.
        events.Add(new XEvent(min, 0, enlargedSegment));
        double max = bls.End;
        max = max == double.MaxValue ? max : max + toMax;
        endEvents.Add(new XEvent(max, 1, enlargedSegment));
      }
      YList<XEvent> insertionOrdering = MergeEvents(events, endEvents);
      var ss = new LineSweepSweeper(positive);

      // The sweep emits a step each time X moves on, using the extreme over all intervals open
      // just before that X.
      double current = insertionOrdering.First.X;

      BorderLineSegment currentBlseg = null;
      ListCell<BorderLineSegment> currentCell = mSegments.FirstCell;
      foreach (XEvent xe in insertionOrdering)
      {
        if (current != xe.X)
        {
          double val = ss.GetValue();
          if (currentBlseg == null || currentBlseg.Value != val)
          {
            // Existing cells are rewritten in place and new cells are added only when the old ones
            // run out.
            if (currentCell == null)
            {
              currentBlseg = new BorderLineSegment(current, val, 0);
              currentBlseg.Cell = mSegments.AddLast(currentBlseg);
            }
            else
            {
              currentBlseg = currentCell.Info;
              currentBlseg.Begin = current;
              currentBlseg.Value = val;
              currentBlseg.Slope = 0;
              currentCell = currentCell.Next;
            }
          }
          current = xe.X;
        }
        if (xe.IsStart())
        {
          ss.Add(xe.Interval);
        }
        else
        {
          ss.Remove(xe.Interval);
        }
      }
      // Cells left over from the old line past the last written step are removed.
      while (currentBlseg != null && currentBlseg.Cell.Next != null)
      {
        mSegments.RemoveCell(currentBlseg.Cell.Next);
      }

      // The new end marker sits at the last event position, which is the widened domain end.
      var lastBlSeg = new BorderLineSegment(current, 0, 0);
      lastBlSeg.Cell = mSegments.AddLast(lastBlSeg);
    }

    /// <summary>
    ///   Class that encapsulates the information for the line sweep algorithm for a single x-interval.
    /// </summary>
    private sealed class XInterval
    {
      internal readonly double yValue;
      internal ListCell<XInterval> ownCell;

      internal XInterval(double yValue)
      {
        this.yValue = yValue;
      }
    }

    /// <summary>
    ///   Represents a single event for the line sweep algorithm.
    /// </summary>
    private sealed class XEvent : System.IComparable
    {
      internal readonly double X;
      private readonly sbyte type;
      internal readonly XInterval Interval;

      internal XEvent(double x, sbyte se, XInterval seg)
      {
        X = x;
        type = se;
        Interval = seg;
      }

      internal bool IsStart()
      {
        return type == 0;
      }

      #region IComparable Members

      public int CompareTo(object other)
      {
        var xEvt = (XEvent) other;
        return X.CompareTo(xEvt.X);
      }

      #endregion
    }

    /// <summary>
    ///   State object for the line sweep.
    /// </summary>
    private sealed class LineSweepSweeper
    {
      private readonly YList<XInterval> intervals;
      private readonly bool positive;

      internal LineSweepSweeper(bool positive)
      {
        intervals = new YList<XInterval>();
        this.positive = positive;
      }

      internal void Add(XInterval xInterval)
      {
        xInterval.ownCell = intervals.AddLast(xInterval);
      }

      internal void Remove(XInterval xInterval)
      {
        intervals.RemoveCell(xInterval.ownCell);
      }

      /// <summary>
      ///   returns the desired value of this line sweep-line.
      /// </summary>
      internal double GetValue()
      {
        // With no open intervals the sweep gives the neutral extreme value.
        double val = positive ? double.MinValue : double.MaxValue;
        for (ListCell<XInterval> cell = intervals.FirstCell; cell != null; cell = cell.Next)
        {
          XInterval xInterval = cell.Info;
          if (positive && xInterval.yValue > val || !positive && xInterval.yValue < val)
          {
            val = xInterval.yValue;
          }
        }
        return val;
      }
    }
  }
}
