/*
 * Lays out rectangles by moving them, either into a uniform grid or into rows, and reports the
 * bounding size through an optional output rectangle. The public wrappers put each plain rectangle
 * in a TypedRectangle and delegate: cXtF goes to oXtf, lXtI goes to VXtZ, and YXt6 goes to gXtB.
 * oXtf breaks a sorted list greedily into rows and keeps widening the row width, keeping the
 * layout whose width-to-height ratio is closest to the requested one; for near-uniform sizes under
 * NXqG it uses gXtB instead. VXtZ sorts a copy of the input, then calls FXts over and over to fill
 * rows, which may hold stacked sub-rows, into parallel x/y arrays, and applies only the best
 * positions at the end.
 */
using System.Collections.Generic;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Utils;

namespace W3 {
    ///<summary>
    ///Helper methods that arrange rectangles in rows or in a grid.
    ///</summary>
    internal sealed class RectangleArrangement {
		
		/// <summary>
		/// Returns the row count from oXtf. A null or empty array yields 0 and a zero-size
		/// finalRect, but a non-positive aspectRatio still throws first.
		/// </summary>
		internal static int cXtF(
            [CanBeNull] MutableRectangle[] rectangles,
            [CanBeNull] MutableRectangle finalRect,
            double aspectRatio,
            ArrangementAlignment alignment = ArrangementAlignment.NXqG) {
			return  oXtf(Wrap(rectangles), finalRect, aspectRatio, alignment);
		}
		
		/// <summary>
		/// Sets the rectangles' positions in place and returns how many rows were formed; on the
		/// grid path it returns the grid's row count instead.
		/// </summary>
		internal static int oXtf(
		    TypedRectangle[] rects, MutableRectangle finalRect, double aspectRatio, ArrangementAlignment alignment) {
            // The ratio is checked before the empty-input case, so an invalid ratio throws even
            // when there is nothing to arrange.
            if (aspectRatio <= 0.0) {
                throw new System.ArgumentException("View ratio needs to be greater than 0");
            }
            if (rects == null || rects.Length < 1) {
                if (finalRect != null)
                    finalRect.SetShape(0, 0, 0, 0);
                return 0;
            }
			
			// The minimum and maximum are seeded from the first element, which the length check
			// above guarantees exists.
			double minWidth = rects[0].GetMutableRectangle().Width;
            double maxWidth = minWidth;
            double minHeight = rects[0].GetMutableRectangle().Height;
            double maxHeight = minHeight;
            for (int i = 1; i < rects.Length; i++)
		    {
                double w = rects[i].GetMutableRectangle().Width;
                minWidth = System.Math.Min(minWidth, w);
                maxWidth = System.Math.Max(maxWidth, w);
                double h = rects[i].GetMutableRectangle().Height;
                minHeight = System.Math.Min(minHeight, h);
                maxHeight = System.Math.Max(maxHeight, h);
            }
			
			// The grid path is taken only when every width and every height is more than 95% of
			// its maximum, for example heights between 96 and 100 (96/100 = 0.96).
			if (alignment == ArrangementAlignment.NXqG && minHeight/maxHeight > 0.95 && minWidth/maxWidth > 0.95) {
                int[] gridSize = new int[2];
                IMapper<object, int> typeIndices = GetTypeOrderByCount(rects);
                if (typeIndices == null) {
                    gXtB(rects, finalRect, aspectRatio, gridSize);
                }
                else {
                    // Sorts a copy so the caller's array order is untouched; the stable sort
                    // groups by type in descending count, then by height and width, largest first.
                    TypedRectangle[] sorted = new TypedRectangle[rects.Length];
                    System.Array.Copy(rects, 0, sorted, 0, rects.Length);
                    ArrayOps.StableSort<TypedRectangle, TypedRectangle>(sorted, new TypeFirstComparer(typeIndices));
                    gXtB(sorted, finalRect, aspectRatio, gridSize);
                }
                return gridSize[0];
            }
            // Row path: the rectangles go into a list sorted by type, and the total area drives
            // the starting row width.
            YList<TypedRectangle> list = new YList<TypedRectangle>();
            double area = 0.0;
            for (int i = 0; i < rects.Length; i++)
		    {
                list.Add(rects[i]);
                MutableRectangle rect = rects[i].GetMutableRectangle();
                area += rect.Width*rect.Height;
            }
            // Types are ranked by descending average height; with a single type the mapper is null
            // and the comparer falls back to height, then width.
            IMapper<object, int> typeOrder = GetTypeOrderByAverageHeight(rects);
            list.Sort(new TypeFirstComparer(typeOrder));
            double width = 0.0;
            double height = 0.0;
            // aspectRatio*sqrt(area/aspectRatio) is the width of one box with the total area and
            // the target ratio; the start is 90% of that, but never narrower than the widest
            // rectangle. Example: area 400, ratio 1 gives 20, so 18, or 25 if maxWidth is 25.
            double maxRowWidth = System.Math.Max(maxWidth, 0.9*(aspectRatio*System.Math.Sqrt(area/aspectRatio)));
            double bestDeviation = double.MaxValue;
            YList<YList<MutableRectangle>> bestRows = null;
            YList<YList<MutableRectangle>> rows = new YList<YList<MutableRectangle>>();
            int iterations = 0;
            bool done;
            // Each pass breaks the list into rows, scores the result against the target ratio, and
            // widens maxRowWidth while the layout is too tall; the counter forces an end after the
            // 51st pass.
            do {
                iterations++;
                double minOverflowWidth = double.MaxValue;
                YList<MutableRectangle> row = new YList<MutableRectangle>();
                rows.Add(row);
                double totalWidth, totalHeight, rowWidth;
                totalWidth = totalHeight = rowWidth = 0.0;
                // A row breaks only once it is non-empty, so a rectangle wider than maxRowWidth
                // still gets a row of its own. minOverflowWidth keeps the smallest row width that
                // would have fit one more rectangle.
                for (ListCell<TypedRectangle> cell = list.FirstCell; cell != null; cell = cell.Next) {
                    MutableRectangle rect = cell.Info.GetMutableRectangle();
                    if (rowWidth + rect.Width > maxRowWidth && row.Count > 0) {
                        minOverflowWidth = System.Math.Min(rowWidth + rect.Width, minOverflowWidth);
                        totalWidth = System.Math.Max(totalWidth, rowWidth);
                        row = new YList<MutableRectangle>{rect};
                        rows.Add(row);
                        rowWidth = rect.Width;
                    }
                    else {
                        row.Add(rect);
                        rowWidth += rect.Width;
                    }
                    // totalHeight adds the height of each row's first rectangle, counted at the
                    // moment the row holds just that one.
                    if (row.Count == 1) {
                        totalHeight += row.First.Height;
                    }
                    totalWidth = System.Math.Max(totalWidth, rowWidth);
                }
                int rowCount = rows.Count;
                // Deviation is the larger ratio over the smaller one, so it does not depend on
                // direction: with a target of 1.5, both 2.0 and 1.125 score 1.333.
                double ratio = totalWidth/totalHeight;
                if (ratio > 0.0) {
                    double deviation = System.Math.Max(ratio, aspectRatio)/System.Math.Min(ratio, aspectRatio);
                    if (deviation < bestDeviation) {
                        bestDeviation = deviation;
                        // The improving pass keeps its list, and a fresh list is allocated so the
                        // later Clear cannot wipe the stored best.
                        bestRows = rows;
                        rows = new YList<YList<MutableRectangle>>();
                    }
                }
                done = true;
                // Retry only while the layout is taller than the target ratio allows and has more
                // than one row. The new width is the larger of a 10% increase and
                // minOverflowWidth: 100 with an overflow of 130 becomes 130, and with an overflow
                // of 105 it becomes 110.
                if (aspectRatio*totalHeight > totalWidth && rowCount > 1) {
                    done = false;
                    rows.Clear();
                    if (minOverflowWidth < double.MaxValue) {
                        maxRowWidth = System.Math.Max(1.1*maxRowWidth, minOverflowWidth);
                    }
                    else {
                        maxRowWidth *= 1.1;
                    }
                }
                if (iterations > 50)
                    done = true;
            } while (!done);
			
			// If no pass produced a positive ratio, the rows left from the last pass are used.
			if (bestRows != null) {
                rows = bestRows;
            }
			
			// Rows are placed left to right and top to bottom. A row advances y by its tallest
			// member, and width/height track the bounding box.
			double rowY = 0.0;
            foreach (YList<MutableRectangle> row in rows) {
                double rowX = 0.0;
                foreach (MutableRectangle rect in row) {
                    rect.SetShape(rowX, rowY, rect.Width, rect.Height);
                    rowX += rect.Width;
                }
                width = System.Math.Max(width, rowX);
				
				rowY += GetRowHeight(row);
                height = System.Math.Max(height, rowY);
            }
			// Post-pass horizontal alignment within the overall width: aXqS shifts each row by
			// half its slack (width 100, row 60 gives 20), RXqQ shifts by the full slack, and qXqi
			// spreads the slack as equal gaps. NXqG leaves the rows left-aligned.
			switch (alignment) {
                case ArrangementAlignment.aXqS:
                    foreach (YList<MutableRectangle> row in rows) {
                        double offset = (width - GetRowWidth(row))/2;
                        for (ListCell<MutableRectangle> cell = row.FirstCell; cell != null; cell = cell.Next) {
                            MutableRectangle rect = cell.Info;
                            rect.SetShape(rect.X + offset, rect.Y, rect.Width, rect.Height);
                        }
                    }
                    break;
                case ArrangementAlignment.RXqQ:
                    foreach (YList<MutableRectangle> row in rows) {
                        double offset = width - GetRowWidth(row);
                        for (ListCell<MutableRectangle> cell = row.FirstCell; cell != null; cell = cell.Next) {
                            MutableRectangle rect = cell.Info;
                            rect.SetShape(rect.X + offset, rect.Y, rect.Width, rect.Height);
                        }
                    }
                    break;
                case ArrangementAlignment.qXqi:
                    foreach (YList<MutableRectangle> row in rows) {
                        double x = 0;
                        if (row.Count > 1) {
                            // Example: width 100 and three rectangles totalling 70 give gaps of
                            // 15, so the last one ends at 100. Rows with a single rectangle keep
                            // their position.
                            double gap = (width - GetRowWidth(row))/(row.Count - 1);
                            for (ListCell<MutableRectangle> cell = row.FirstCell; cell != null; cell = cell.Next) {
                                MutableRectangle rect = cell.Info;
                                rect.SetShape(x, rect.Y, rect.Width, rect.Height);
                                x += rect.Width + gap;
                            }
                        }
                    }
                    break;
            } 
			if (finalRect != null)
                finalRect.SetShape(0, 0, width, height);
            // The count of the rows actually laid out.
            return rows.Count;
		}   	
		
		/// <summary>
		/// A null array passes through as null, which the callers treat like empty input; each
		/// element gets its own TypedRectangle.
		/// </summary>
		private static TypedRectangle[] Wrap(MutableRectangle[] rectangles) {
            if (rectangles == null) {
                return null;
            }
            TypedRectangle[] result = new TypedRectangle[rectangles.Length];
            for (int i = 0; i < result.Length; i++) {
                result[i] = new TypedRectangle(rectangles[i]);
			}
            return result;
		}
		
		/// <summary>
		/// Delegates with groupByType false, so the by-type sort and the per-type rows in VXtZ are
		/// not reached from here.
		/// </summary>
		internal static int lXtI(
			[CanBeNull] MutableRectangle[] rectangles,
			[CanBeNull] MutableRectangle finalRect, double width,
			double height, bool compact, nXcu mode, ArrangementAlignment alignment = ArrangementAlignment.NXqG) {
			
			return VXtZ(Wrap(rectangles), finalRect, width, height, compact, mode, alignment, false);
		}
		
		
		/// <summary>
		/// Sets positions and returns the best layout's row count. The nXcu mode picks the search:
		/// bXcM does one pass at row width `width`; mXce fits within `height`, either by growing
		/// the row width or by a binary search on it; any other mode searches for the width/height
		/// ratio. An optional compaction pass follows.
		/// </summary>
		internal static int VXtZ(
		    TypedRectangle[] rects, MutableRectangle finalRect, double width,
			double height, bool compact, nXcu mode, ArrangementAlignment alignment, bool groupByType) {
			if (rects == null || rects.Length < 1)
            {
                if (finalRect != null)
                    finalRect.SetShape(0, 0, 0, 0);
                return 0;
            }
            int count = rects.Length;
            double area = 0.0;
            double maxWidth = 0.0;
            double maxHeight = 0.0;
            double minWidth = double.MaxValue;
            // Works on a copy so the caller's array keeps its order.
            TypedRectangle[] sorted = new TypedRectangle[count];
			
			for (int i = 0; i < count; i++) {
                sorted[i] = rects[i];
                MutableRectangle rect = rects[i].GetMutableRectangle();
                double w = rect.Width;
                double h = rect.Height;
                area += w*h;
                maxWidth = System.Math.Max(maxWidth, w);
                maxHeight = System.Math.Max(maxHeight, h);
                minWidth = System.Math.Min(minWidth, w);
            }
            IMapper<object, int> typeIndices = GetTypeOrderByCount(sorted);
            // Grouping by type needs at least two types, mode sXcR and the caller's flag; rows are
            // then also limited to one type each.
            bool byType = typeIndices != null && mode == nXcu.sXcR && groupByType;
            // Without grouping, HeightFirstComparer orders by height, then type index, then width,
            // largest first.
            if (byType)
                ArrayOps.StableSort<TypedRectangle, TypedRectangle>(sorted, new TypeFirstComparer(typeIndices));
            else
                ArrayOps.StableSort<TypedRectangle, TypedRectangle>(sorted, new HeightFirstComparer(typeIndices));
            // xs/ys receive each trial's positions and bestXs/bestYs keep the winner. Swapping the
            // references saves the best without copying, and the old best arrays become scratch
            // space.
            double[] xs = new double[count];
            double[] ys = new double[count];
            double[] bestXs = new double[count];
            double[] bestYs = new double[count];
            // FXts writes the used width into index 0 and the row height into index 1.
            double[] rowSize = new double[2];
            double totalHeight = 0.0;
            double totalWidth = 0.0;
            double bestWidth = 0.0;
            double bestHeight = 0.0;
            int bestRowCount = 0;
            int maxIterations = 50;
            // Fixed-width mode: a single pass with rows bounded by `width`, each row's height
            // taken from its first rectangle; `height` is ignored.
            if (mode == nXcu.bXcM) {
                int next = 0;
                int rowCount = 0;
                while (next < count) {
                    next = FXts(rowSize, sorted, xs, ys, new SizeD(width, 0), 0, totalHeight, next, null, alignment);
                    // Zero used width means nothing fit, because the first rectangle is wider than
                    // the row or the width is zero, and FXts returned the same index. The
                    // rectangle is put alone on its own line at x 0 so the loop advances.
                    if (rowSize[0] == 0.0) {
                        MutableRectangle rect = sorted[next].GetMutableRectangle();
                        xs[next] = 0.0;
                        ys[next] = totalHeight;
                        next++;
                        totalHeight += rect.Height;
                    }
                    else {
                        totalWidth = System.Math.Max(totalWidth, rowSize[0]);
                        totalHeight += rowSize[1];
                    }
                    rowCount++;
                }
                // Installs this single pass as the best layout.
                double[] tmpXs = bestXs;
                double[] tmpYs;
                tmpYs = bestYs;
                bestXs = xs;
                bestYs = ys;
                xs = tmpXs;
                ys = tmpYs;
                bestWidth = totalWidth;
                bestHeight = totalHeight;
                bestRowCount = rowCount;
            }
            else if (mode == nXcu.mXce) {
                // The sort puts the tallest rectangle first, so testing sorted[0] shows whether
                // any rectangle exceeds the height limit.
                bool tooHigh = sorted[0].GetMutableRectangle().Height > height;
                if (compact || tooHigh) {
                    double rowWidth = maxWidth;
                    int placedCount = 0;
                    double offset = 0;
                    // Leading rectangles taller than the limit go side by side at y 0. The loop
                    // stops at the first one that fits, whose width is still added, so rowWidth
                    // covers the tall ones plus one more.
                    if (tooHigh) {
                        for (int i = 0; i < count; i++) {
                            MutableRectangle rect = sorted[i].GetMutableRectangle();
                            if (rect.Height > height) {
                                xs[i] = offset;
                                ys[i] = 0;
                                offset += rect.Width;
                                placedCount++;
                            }
                            else {
                                offset += rect.Width;
                                break;
                            }
                        }
                        rowWidth = offset;
                    }
                    // When every rectangle is too tall, that single top row is the result.
                    if (placedCount >= sorted.Length) {
                        bestXs = xs;
                        bestYs = ys;
                        bestRowCount = 1;
                    }
                    else {
                        // Later rows start where the tall rectangles end, which is offset minus
                        // the width of the first fitting one. Tall widths 30 and 20 followed by 10
                        // give offset 60 and startX 50.
                        double startX = offset == 0.0 ? 0.0 : offset - sorted[placedCount].GetMutableRectangle().Width;
                        int iterations = maxIterations;
                        // Each trial fills rows bounded by `height` starting at placedCount. In
                        // the too-tall case only one row is filled, beside the tall ones at y 0.
                        // The first trial that places everything within `height` is accepted;
                        // otherwise the row is widened, for at most 50 trials.
                        while (iterations-- > 0) {
                            totalHeight = totalWidth = 0.0;
                            int next = placedCount;
                            int rowCount = 0;
                            double minRowWidth = double.MaxValue;
                            SizeD rowBounds = new SizeD(rowWidth, height);
                            while (next < count) {
                                next = FXts(rowSize, sorted, xs, ys, rowBounds, startX, totalHeight, next, null, alignment);
                                minRowWidth = System.Math.Min(minRowWidth, rowSize[0]);
                                totalWidth = System.Math.Max(totalWidth, rowSize[0]);
                                totalHeight += rowSize[1];
                                rowCount++;
                                if (tooHigh)
                                    break;
                            }
                            if (next != count || totalHeight > height) {
                                if (minRowWidth < double.MaxValue) {
                                    // Grows by the larger of 10% and the narrowest used row width.
                                    rowWidth = System.Math.Max(1.1*rowWidth, minRowWidth);
                                }
                                else {
                                    rowWidth *= 1.1;
                                }
                            }
                            else {
                                double[] tmpXs = bestXs;
                                double[] tmpYs;
                                tmpYs = bestYs;
                                bestXs = xs;
                                bestYs = ys;
                                xs = tmpXs;
                                ys = tmpYs;
                                bestWidth = totalWidth;
                                bestHeight = totalHeight;
                                bestRowCount = rowCount;
                                break;
                            }
                        }
                    }
                }
                else {
                    // Binary search on the row width, from the narrowest rectangle up to
                    // maxWidth*count, which fits any single row. Example: widths 10 to 20 and
                    // count 5 give the range 10..100, with a first mid of 55.
                    int iterations = maxIterations;
                    double lower = minWidth;
                    double upper = maxWidth*count;
                    while (iterations-- > 0) {
                        double mid = (upper + lower)/2;
                        totalHeight = totalWidth = 0.0;
                        int next = 0;
                        int rowCount = 0;
                        SizeD rowBounds = new SizeD(mid, 0);
                        while (next < count) {
                            next = FXts(rowSize, sorted, xs, ys, rowBounds, 0.0, totalHeight, next, null, alignment);
                            if (rowSize[0] == 0.0) {
                                MutableRectangle rect = sorted[next].GetMutableRectangle();
                                xs[next] = 0.0;
                                ys[next] = totalHeight;
                                next++;
                                totalHeight += rect.Height;
                            }
                            else {
                                totalWidth = System.Math.Max(totalWidth, rowSize[0]);
                                totalHeight += rowSize[1];
                            }
                            rowCount++;
                        }
                        // A fitting layout is recorded and the upper bound drops. The search ends
                        // once upper/mid < 1.1, within about 10%; a layout that is too tall raises
                        // the lower bound.
                        if (totalHeight <= height) {
                            double[] tmpXs = bestXs;
                            double[] tmpYs;
                            tmpYs = bestYs;
                            bestXs = xs;
                            bestYs = ys;
                            xs = tmpXs;
                            ys = tmpYs;
                            bestHeight = totalHeight;
                            bestWidth = totalWidth;
                            bestRowCount = rowCount;
                            if (upper/mid < 1.1) {
                                break;
                            }
                            else {
                                upper = mid;
                            }
                        }
                        else {
                            lower = mid;
                        }
                    }
                }
            }
            else {
                // Ratio mode targets width/height, with the same starting row width as oXtf.
                double ratio = width/height;
                double rowWidth = System.Math.Max(maxWidth, 0.9*(ratio*System.Math.Sqrt(area/ratio)));
                double bestDeviation = double.MaxValue;
                int iterations = maxIterations;
                while (iterations-- > 0) {
                    totalHeight = totalWidth = 0.0;
                    int next = 0;
                    int rowCount = 0;
                    double minRowWidth = double.MaxValue;
                    SizeD rowBounds = new SizeD(rowWidth, 0);
                    // Since rowWidth is at least the widest rectangle, each row takes at least its
                    // first rectangle, so next keeps advancing. When grouping, the row only takes
                    // rectangles of the type of its first one.
                    do {
                        object type = byType ? sorted[next].GetRectangleType() : null;
                        next = FXts(rowSize, sorted, xs, ys, rowBounds, 0.0, totalHeight, next, type, alignment);
                        minRowWidth = System.Math.Min(minRowWidth, rowSize[0]);
                        totalWidth = System.Math.Max(totalWidth, rowSize[0]);
                        totalHeight += rowSize[1];
                        rowCount++;
                    } while (next < count);
                    double rowRatio = totalWidth/totalHeight;
                    if (rowRatio > 0.0) {
                        double deviation = System.Math.Max(rowRatio, ratio)/System.Math.Min(rowRatio, ratio);
                        if (deviation < bestDeviation) {
                            double[] tmpXs = bestXs;
                            double[] tmpYs;
                            tmpYs = bestYs;
                            bestXs = xs;
                            bestYs = ys;
                            xs = tmpXs;
                            ys = tmpYs;
                            bestDeviation = deviation;
                            bestWidth = totalWidth;
                            bestHeight = totalHeight;
                            bestRowCount = rowCount;
                        }
                    }
                    bool done = true;
                    // Same widening rule as oXtf: retry only while the layout is too tall for the
                    // ratio and has more than one row.
                    if (ratio*totalHeight > totalWidth && rowCount > 1) {
                        done = false;
                        if (minRowWidth < double.MaxValue) {
                            rowWidth = System.Math.Max(1.1*rowWidth, minRowWidth);
                        }
                        else {
                            rowWidth *= 1.1;
                        }
                    }
                    if (done) {
                        break;
                    }
                }
            }
            // Compaction binary-searches row widths between the widest rectangle and the best
            // width. It keeps the narrowest width whose total height does not exceed bestHeight,
            // and each such layout becomes the best. It is skipped in mXce mode and when grouping.
            if (compact && mode != nXcu.mXce && !byType) {
                double upper = bestWidth;
                double lower = maxWidth;
                double mid = (upper + lower)/2;
                // Stops after 50 steps or once the interval is no wider than the narrowest
                // rectangle.
                for (int i = 0; i < maxIterations && upper - lower > minWidth; i++) {
                    int next = 0;
                    totalHeight = 0.0;
                    SizeD rowBounds = new SizeD(mid, 0);
                    while (next < count) {
                        // mid is never below maxWidth, so every row places at least one rectangle
                        // and this loop ends without the zero-width handling above.
                        next = FXts(rowSize, sorted, xs, ys, rowBounds, 0.0, totalHeight, next, null, alignment);
                        totalHeight += rowSize[1];
                    }
                    if (totalHeight > bestHeight) {
                        lower = mid;
                    }
                    else {
                        upper = mid;
                        double[] tmpXs = bestXs;
                        double[] tmpYs;
                        tmpYs = bestYs;
                        bestXs = xs;
                        bestYs = ys;
                        xs = tmpXs;
                        ys = tmpYs;
                    }
                    mid = (upper + lower)/2;
                }
            }
            // Applies the best positions and measures the bounds from the furthest right and
            // bottom edges; finalRect's origin is 0,0.
            double resultWidth = 0.0;
            double resultHeight = 0.0;
            for (int i = 0; i < count; i++) {
                MutableRectangle rect = sorted[i].GetMutableRectangle();
                double rectX = bestXs[i];
                double rectY = bestYs[i];
                rect.SetShape(rectX, rectY, rect.Width, rect.Height);
                resultWidth = System.Math.Max(resultWidth, rectX + rect.Width);
                resultHeight = System.Math.Max(resultHeight, rectY + rect.Height);
            }
            if (finalRect != null) {
                finalRect.SetShape(0, 0, resultWidth, resultHeight);
            }
            return bestRowCount;
		}
		
		/// <summary>
		/// Fills one row from `index` at (x, y), writing positions into xs/ys, and returns the
		/// first index not placed. The row stops at the first rectangle that overflows the
		/// remaining width, is taller than the row, or has a type other than currentType. When the
		/// next rectangle fits under the current one, it recurses to stack sub-rows inside the
		/// row's height.
		/// </summary>
		internal static int FXts(
		    double[] rowSize, TypedRectangle[] rects, double[] xs, double[] ys,
			SizeD bounds, double x, double y,
			int index, object currentType, ArrangementAlignment alignment) {
            double remaining = bounds.Width;
            if (remaining == 0) {
                // The width of the rectangle row is zero, nothing more to do
                return index;
            }
            int start = index;
            double currentX = x;
            double currentY = y;
            // A bounds height of 0 makes the row as tall as its first rectangle; sub-row calls and
            // the mXce trials pass an explicit height.
            double rowHeight = bounds.Height == 0.0 ? rects[index].GetMutableRectangle().Height : bounds.Height;
            while (index < rects.Length && HasType(rects[index], currentType)) {
                MutableRectangle rect = rects[index].GetMutableRectangle();
                if (remaining - rect.Width >= 0.0 && rect.Height <= rowHeight) {
                    if (index < rects.Length - 1 && rects[(index + 1)].GetMutableRectangle().Height + rect.Height <= rowHeight) {
                        // The next rectangle fits below this one, so stack sub-rows within this row.
                        double[] subRowSize = new double[2];
                        int first = index;
                        // The first sub-row is as tall as the current rectangle and begins with
                        // it. Example: row height 100, rectangle 60, next 40: 40+60 ≤ 100, so a
                        // sub-row of height 60 forms, and a second one follows at y+60.
                        index = FXts(subRowSize, rects, xs, ys, new SizeD(remaining, rect.Height), currentX, currentY, index, currentType, alignment);
                        double stackHeight = subRowSize[1];
                        double stackWidth = subRowSize[0];
                        while (index < rects.Length && HasType(rects[index], currentType) && stackHeight + rects[index].GetMutableRectangle().Height <= rowHeight) {
                            double subRowY = currentY + stackHeight;
                            // Under NXqG, earlier rectangles of this row (after its first one,
                            // before the stack) that lie left of currentX and end above the new
                            // sub-row give their width to it, and it starts at their x.
                            if (alignment == ArrangementAlignment.NXqG) {
                                double freedWidth = 0.0;
                                for (int j = first - 1; j > start; j--) {
                                    if (xs[j] < currentX && ys[j] + rects[j].GetMutableRectangle().Height < subRowY) {
                                        currentX = xs[j];
                                        freedWidth += rects[j].GetMutableRectangle().Width;
                                    }
                                }
                                remaining += freedWidth;
                            }
                            index = FXts(subRowSize, rects, xs, ys, new SizeD(remaining, rects[index].GetMutableRectangle().Height), currentX, subRowY, index, currentType, alignment);
                            // A sub-row that placed nothing ends the stacking.
                            if (subRowSize[0] == 0.0) {
                                break;
                            }
                            stackWidth = System.Math.Max(stackWidth, subRowSize[0]);
                            stackHeight += subRowSize[1];
                        }
                        // The stack uses the width of its widest sub-row.
                        remaining -= stackWidth;
                        currentX += stackWidth;
                    }
					else {
                        // Place the rectangle at the current position and move on.
                        xs[index] = currentX;
                        ys[index] = currentY;
                        // A rectangle shorter than the row drops to the bottom under RXqQ, is
                        // centred vertically under aXqS, and stays at the top otherwise.
                        if (rect.Height < rowHeight) {
                            // Special attention is needed if the row height is greater than this rectangle's height.
                            switch (alignment) {
                                case ArrangementAlignment.RXqQ:
                                    ys[index] += rowHeight - rect.Height;
                                    break;
                                case ArrangementAlignment.aXqS:
                                    ys[index] += (rowHeight - rect.Height)/2;
                                    break;
                            }
                        }
                        index++;
                        remaining -= rect.Width;
                        currentX += rect.Width;
                    }
                }
				else
                    break;
            }
			// The height is reported as 0 when nothing was placed, so callers can spot an empty
			// row.
			double usedWidth = bounds.Width - remaining;
            rowSize[0] = usedWidth;
            rowSize[1] = usedWidth == 0.0 ? 0.0 : rowHeight;
            return index;
		}
		
		/// <summary>
		/// Grid layout wrapper returning rows in Width and columns in Height. It throws on a
		/// non-positive ratio before looking at the input.
		/// </summary>
		internal static SizeD YXt6(
			[CanBeNull] MutableRectangle[] rectangles,
			[CanBeNull] MutableRectangle finalRect,
			double aspectRatio) {
            if (aspectRatio <= 0.0) {
                throw new System.ArgumentException("The aspect ratio must be greater than 0");
            }
            int[] gridSize = new int[2];
            gXtB(Wrap(rectangles), finalRect, aspectRatio, gridSize);
            return new SizeD(gridSize[0], gridSize[1]);
		}
		
		
		/// <summary>
		/// Every cell takes the largest width and the largest height. The column count is derived
		/// from the target ratio, and gridSize receives rows, then columns.
		/// </summary>
		internal static void gXtB(
		    TypedRectangle[] rects, MutableRectangle finalRect, double aspectRatio, int[] gridSize) {
			if (rects == null || rects.Length < 1) {
                if (finalRect != null) {
                    finalRect.SetShape(0, 0, 0, 0);
                }
                gridSize[0] = gridSize[1] = 0;
				return;
            }
			double cellWidth = 0.0;
            double cellHeight = 0.0;
            for (int i = 0; i < rects.Length; i++) {
                MutableRectangle rect = rects[i].GetMutableRectangle();
                cellWidth = System.Math.Max(cellWidth, rect.Width);
                cellHeight = System.Math.Max(cellHeight, rect.Height);
            }
            // gridWidth works out to sqrt(totalArea*aspectRatio). Example: 10 cells of 20x10 at
            // ratio 2 give area 2000, gridHeight 31.62 and gridWidth 63.25, so 3 or 4 columns,
            // needing 4 or 3 rows.
            double totalArea = cellWidth*cellHeight*rects.Length;
            double gridHeight = System.Math.Sqrt(totalArea/aspectRatio);
            double gridWidth = totalArea/gridHeight;
            int fewerColumns = System.Math.Max(1, (int) System.Math.Floor(gridWidth/cellWidth));
            int moreColumns = (int) System.Math.Ceiling(gridWidth/cellWidth);
            int rowsForFewer = (int) System.Math.Ceiling(1.0*rects.Length/fewerColumns);
            int rowsForMore = (int) System.Math.Ceiling(1.0*rects.Length/moreColumns);
            int columns;
            int rows;
            // The candidate with fewer total cells wins, and a tie goes to more columns: the
            // example's 3x4 and 4x3 tie, so there are 4 columns and 3 rows.
            if (fewerColumns*rowsForFewer < moreColumns*rowsForMore) {
                columns = fewerColumns;
                rows = rowsForFewer;
            }
			else {
                columns = moreColumns;
                rows = rowsForMore;
            } 
			int row;
			int column;
			row = column = 0;
			double right = 0.0;
            double bottom = 0.0;
            // Wide cells are filled row by row, others column by column. Each rectangle sits at
            // its cell's top-left corner, so right/bottom follow the real edges and may fall short
            // of the full cell grid.
            if (cellWidth > cellHeight)
                for (int i = 0; i < rects.Length; i++)
		       {
                    MutableRectangle rect = rects[i].GetMutableRectangle();
                    rect.SetShape(column*cellWidth, row*cellHeight, rect.Width, rect.Height);
                    right = System.Math.Max(right, RectangleOps.MaxX(rect));
                    bottom = System.Math.Max(bottom, RectangleOps.MaxY(rect));
                    if (++column >= columns) {
                        row++;
                        column = 0;
                    }
                }
            else
                for (int i = 0; i < rects.Length; i++)
                {
                    MutableRectangle rect = rects[i].GetMutableRectangle();
                    rect.SetShape(column*cellWidth, row*cellHeight, rect.Width, rect.Height);
                    right = System.Math.Max(right, RectangleOps.MaxX(rect));
                    bottom = System.Math.Max(bottom, RectangleOps.MaxY(rect));
                    if (++row >= rows) {
                        column++;
                        row = 0;
                    }
                }
            if (finalRect != null)
                finalRect.SetShape(0, 0, right, bottom);
            // Reports rows first, then columns, as callers read gridSize[0] as the row count.
            gridSize[0] = rows;
            gridSize[1] = columns;
		}
		
        ///<summary>
        ///Orders the types of the rectangles descending by the number of rectangles per type.
        ///Returns <c>null</c> if there are fewer than two types.
        ///</summary>
        private static IMapper<object, int> GetTypeOrderByCount(
		    TypedRectangle[] rects) {
            // A missing type reads as an empty count here, which marks the type's first
            // appearance, so types lists each type once, in order of first appearance.
            IMapper<object, int?> counts = zaldaNia.Utils.Mappers.CreateMapper<object, int?>();
            List<object> types = new List<object>();
            for (int i = 0; i < rects.Length; i++) {
                object type = rects[i].GetRectangleType();
                int? count = counts[type];
                if (!count.HasValue) {
                    types.Add(type);
                }
                counts[type] = count.GetValueOrDefault() + 1;
            } 
            if (types.Count < 2) {
                // There is only the default type.
                return null;
            }
            // Negating the comparison sorts by descending count, and the stable sort keeps
            // first-appearance order for ties.
            ListHelpers.StableSort<object>(types, delegate(object type1, object type2) {
				return -W3.IEnumerableExtensions.Compare(counts[type1].Value, counts[type2].Value);
			});
            return CreateTypeIndices(types);
        }
		
		/// <summary>
		/// Indices start at 1 and follow list order, so a lower index means an earlier group.
		/// </summary>
		private static IMapper<object, int> CreateTypeIndices(List<object> types) {           
			IMapper<object, int> indices = zaldaNia.Utils.Mappers.CreateMapper<object, int>();
            int index = 1;
            foreach (object type in types) {
                indices[type] = index++;
			}        
			return indices;
		}
		
		/// <summary>
		/// A null currentType matches any rectangle; otherwise the types are compared with Equals.
		/// </summary>
		private static bool HasType(TypedRectangle rect, object currentType) {
			if (currentType == null)
                return true;
            return currentType.Equals(rect.GetRectangleType());
		}
		
		
		/// <summary>
		/// Ranks types by descending average height: type A with heights 10 and 30 averages 20,
		/// type B with 25 averages 25, so B gets index 1 and A gets 2.
		/// </summary>
		private static IMapper<object, int> GetTypeOrderByAverageHeight(TypedRectangle[] rects) {
            List<object> types = new List<object>();
            IMapper<object, List<MutableRectangle>> rectsByType = zaldaNia.Utils.Mappers.CreateMapper<object, List<MutableRectangle>>();
            for (int i = 0; i < rects.Length; i++)
		    {
                object type = rects[i].GetRectangleType();
                List<MutableRectangle> typeRects = rectsByType[type];
                if (typeRects != null) {
                    typeRects.Add(rects[i].GetMutableRectangle());
                }
				else {
                    types.Add(type);                    
                    List<MutableRectangle> newRects = new List<MutableRectangle>{rects[i].GetMutableRectangle()};
                    rectsByType[type] = newRects;
                }
            }
            if (types.Count < 2) {
                // There is only the default type.
                return null;
            }
			// Averages are computed after grouping so each type list is complete; every list holds
			// at least one rectangle, so the division is by at least one.
			IMapper<object, double> averageHeights = zaldaNia.Utils.Mappers.CreateMapper<object, double>();            
			foreach (object type in types) {
                List<MutableRectangle> typeRects = rectsByType[type];
                double sum = 0.0;
				foreach (MutableRectangle rect in typeRects) {
                    sum += rect.Height;
				}
				double average = sum/typeRects.Count;
                averageHeights[type] = average;
			}
            // The stable sort keeps first-appearance order when averages tie.
            ListHelpers.StableSort<object>(types, delegate(object type1, object type2) {
			    return -W3.IEnumerableExtensions.Compare(averageHeights[type1], averageHeights[type2]);
			});
            return CreateTypeIndices(types);
		}
		
		
		/// <summary>
		/// Height of the tallest member, or 0 for an empty row.
		/// </summary>
		private static double GetRowHeight(YList<MutableRectangle> row)  {
			double height = 0.0;
			for (var cell = row.FirstCell; cell != null; cell = cell.Next)
		    {
                height = System.Math.Max(cell.Info.Height, height);
            }
            return height;
		}
		
		/// <summary>
		/// Sum of the member widths, used as the row's extent when aligning.
		/// </summary>
		private static double GetRowWidth(YList<MutableRectangle> row) {
			double width = 0.0;
			for (var cell = row.FirstCell; cell != null; cell = cell.Next)
		    {
                width += cell.Info.Width;
            }
            return width;
		}

        /// <summary>
        /// Orders tallest first, then by type index, then widest first. Sizes are truncated to int,
        /// so heights of 10.2 and 10.9 tie and fall through to the next key.
        /// </summary>
        private sealed class HeightFirstComparer : System.Collections.Generic.IComparer<TypedRectangle>
        {
            private readonly IMapper<object, int> typeIndices;
            internal HeightFirstComparer(IMapper<object, int> typeIndices)
            {
                this.typeIndices = typeIndices;
            }
            public int Compare(TypedRectangle a, TypedRectangle b) {
                MutableRectangle rectA = a.GetMutableRectangle();
                MutableRectangle rectB = b.GetMutableRectangle();
                // Passing b before a gives descending order.
                int heightResult = W3.IEnumerableExtensions.Compare((int) rectB.Height, (int) rectA.Height);
                if (heightResult != 0) {
                    return heightResult;
                }
                int typeResult = 0;
                if (typeIndices != null) {
                    typeResult = W3.IEnumerableExtensions.Compare(typeIndices[a.GetRectangleType()], typeIndices[b.GetRectangleType()]);
                }
                if (typeResult != 0) {
                    return typeResult;
                }
                return W3.IEnumerableExtensions.Compare((int) rectB.Width, (int) rectA.Width);
            }
        }

        /// <summary>
        /// Orders by type index when a mapper is present, then tallest first, then widest first,
        /// using the same truncated comparisons.
        /// </summary>
        private sealed class TypeFirstComparer : System.Collections.Generic.IComparer<TypedRectangle>
        {
            private readonly IMapper<object, int> typeIndices;
            internal TypeFirstComparer(IMapper<object, int> typeIndices)
            {
                this.typeIndices = typeIndices;
            }
            public int Compare(TypedRectangle a, TypedRectangle b) {
                if (typeIndices != null) {
                    int typeResult = W3.IEnumerableExtensions.Compare(typeIndices[a.GetRectangleType()], typeIndices[b.GetRectangleType()]);
                    if (typeResult != 0) {
                        return typeResult;
                    }
                }
                MutableRectangle rectA = a.GetMutableRectangle();
                MutableRectangle rectB = b.GetMutableRectangle();
                int heightResult = W3.IEnumerableExtensions.Compare((int) rectB.Height, (int) rectA.Height);
                if (heightResult != 0) {
                    return heightResult;
                }
                return W3.IEnumerableExtensions.Compare((int) rectB.Width, (int) rectA.Width);
            }
        }
    }	
}
