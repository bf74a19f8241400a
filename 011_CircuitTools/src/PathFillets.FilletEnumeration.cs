/*
 * Produces candidate FilletArc placements by matching a candidate's curve length or score against
 * the sorted key arrays held in Network. Each method walks one key array from a LowerBound start
 * up to a scaled upper bound, so every key array must be sorted ascending. The matching Order
 * array maps each key position back to its arc or cluster. Each match is tried both unmirrored and
 * mirrored. Results are produced lazily, so no work happens until the caller enumerates them.
 */
using System;
using System.Collections.Generic;
using System.Threading;

internal static partial class PathFillets
{
    private static IEnumerable<FilletArc> EnumerateFillets(Candidate candidate, List<Feature> features, double spacing, double maxScale, Network network, double minScale, CancellationToken cancellationToken)
    {
        // The checkpoint starts at zero and is updated by reference. Each LinePathElement adds two
        // spans and each Arc2 adds one, while other feature types are skipped.
        var checkpoint = new Checkpoint { Curve = candidate.Curve, End = 0d, Distance = 0d, Start = 0d };
        foreach (Feature feature in features)
        {
            if (feature is LinePathElement line)
            {
                Accumulate(line.StartA(), line.EndA(), ref checkpoint);
                Accumulate(line.StartB(), line.EndB(), ref checkpoint);
            }
            else if (feature is Arc2 arc)
            {
                Accumulate(arc.Start(), arc.End(), ref checkpoint);
            }
        }

        // A ring search needs Start to be at least three spacings, so with spacing 2 it must be 6
        // or more.
        bool hasRadius = checkpoint.Start >= 3d * spacing;
        double tolerance = spacing * maxScale;
        var nearby = new List<int>();
        // The window covers lengths from length*minScale-tolerance to length*maxScale+tolerance,
        // and 1e-12 keeps a key equal to the bound. For example, length 10, scales 0.5 and 2, and
        // spacing 1 give the window [3, 22].
        for (int index = LowerBound(network.LabelKeys, checkpoint.Curve.Length * minScale - tolerance);
             index < network.LabelKeys.Length && network.LabelKeys[index] <= checkpoint.Curve.Length * maxScale + tolerance + 1e-12;
             index++)
        {
            // Only this method takes a token, so cancellation is checked once per target.
            cancellationToken.ThrowIfCancellationRequested();
            Curve2 target = network.ForwardArcs[network.LabelOrder[index]];
            // Keys inside the tolerance margin can exceed the scale range, so the ratio is
            // clamped. A target of length 30 against a curve of 10 gives 3, which is clamped to 2
            // when maxScale is 2.
            double scale = Math.Clamp(target.Length / checkpoint.Curve.Length, minScale, maxScale);
            if (!hasRadius)
            {
                // Without a usable radius, each target gets one unrotated, unmirrored placement
                // that anchors the curve start to the target start.
                yield return new FilletArc(false, 0d, scale, checkpoint.Curve.StartX, checkpoint.Curve.StartY, target.StartX, target.StartY);
                continue;
            }

            double radius = checkpoint.Start * scale;
            double band = 1.5 * spacing * scale;
            // Radius and band scale with the match, and the query reaches radius+band around the
            // target start to cover the whole ring.
            network.PathGrid.Query(target.StartX, target.StartY, radius + band, nearby);
            foreach (bool mirrored in new[] { false, true })
            {
                // The reference direction runs from the curve start to the checkpoint's End and
                // Distance values. Mirroring negates its X component.
                double dx = checkpoint.End - checkpoint.Curve.StartX;
                double dy = checkpoint.Distance - checkpoint.Curve.StartY;
                if (mirrored)
                {
                    dx = -dx;
                }
                double baseAngle = Math.Atan2(dy, dx);
                foreach (int pointIndex in nearby)
                {
                    (double x, double y) = network.Points[pointIndex];
                    // This keeps only points on a ring. With radius 6 and band 3, the distance
                    // from the target start must be between 3 and 9.
                    if (Math.Abs(Math.Sqrt(DistanceSquared(x, y, target.StartX, target.StartY)) - radius) > band)
                    {
                        continue;
                    }
                    // The rotation turns the reference direction onto the point's direction. It is
                    // a raw difference of two Atan2 values, so it can fall anywhere between -2π
                    // and 2π.
                    yield return new FilletArc(mirrored, Math.Atan2(y - target.StartY, x - target.StartX) - baseAngle, scale, checkpoint.Curve.StartX, checkpoint.Curve.StartY, target.StartX, target.StartY);
                }
            }
        }
    }

    private static IEnumerable<FilletArc> EnumerateCurveFillets(Candidate candidate, double spacing, double maxScale, Network network, double minScale)
    {
        Bounds box = candidate.Box;
        double score = candidate.Score;
        // The anchor is the center of the candidate's box. The margin of 2*spacing*maxScale widens
        // the score window on both sides.
        double centerX = (box.MinX + box.MaxX) / 2d;
        double centerY = (box.MinY + box.MaxY) / 2d;
        double margin = 2d * spacing * maxScale;
        for (int index = LowerBound(network.SegmentKeys, score * minScale - margin);
             index < network.SegmentKeys.Length && network.SegmentKeys[index] <= score * maxScale + margin + 1e-12;
             index++)
        {
            Bounds cluster = network.Clusters[network.SegmentOrder[index]];
            // The scale comes from the matched key itself rather than from a stored length.
            double scale = Math.Clamp(network.SegmentKeys[index] / score, minScale, maxScale);
            double targetX = (cluster.MinX + cluster.MaxX) / 2d;
            double targetY = (cluster.MinY + cluster.MaxY) / 2d;
            // The target and source angles follow the diagonals of their boxes, and mirroring
            // flips the source box width.
            double targetAngle = Math.Atan2(cluster.MaxY - cluster.MinY, cluster.MaxX - cluster.MinX);
            foreach (bool mirrored in new[] { false, true })
            {
                double dx = box.MaxX - box.MinX;
                double dy = box.MaxY - box.MinY;
                if (mirrored)
                {
                    dx = -dx;
                }
                double sourceAngle = Math.Atan2(dy, dx);
                yield return new FilletArc(mirrored, targetAngle - sourceAngle, scale, centerX, centerY, targetX, targetY);
                // A diagonal does not tell which way it points, so a second placement turned by π
                // is yielded as well. This gives four placements for each key.
                yield return new FilletArc(mirrored, targetAngle + Math.PI - sourceAngle, scale, centerX, centerY, targetX, targetY);
            }
        }
    }

    private static IEnumerable<FilletArc> EnumerateLineCorners(Candidate candidate, double spacing, double maxScale, Network network, double minScale)
    {
        Curve2 curve = candidate.Curve;
        double tolerance = spacing * maxScale;
        for (int index = LowerBound(network.ArcKeys, curve.Length * minScale - tolerance);
             index < network.ArcKeys.Length && network.ArcKeys[index] <= curve.Length * maxScale + tolerance + 1e-12;
             index++)
        {
            Curve2 target = network.ReverseArcs[network.ArcOrder[index]];
            double scale = Math.Clamp(target.Length / curve.Length, minScale, maxScale);
            // Matches whose weight difference, scaled by the target length, exceeds
            // 2*spacing*scale are dropped. For example, a difference of 0.1 over length 30 gives
            // 3, which is kept when spacing is 1 and scale is 2, since the limit is 4.
            if (Math.Abs(target.Weight - curve.Weight) * target.Length > 2d * spacing * scale)
            {
                continue;
            }
            foreach (bool mirrored in new[] { false, true })
            {
                double dx = curve.CenterX - curve.StartX;
                double dy = curve.CenterY - curve.StartY;
                if (mirrored)
                {
                    dx = -dx;
                }
                // The rotation aligns the start-to-center direction of the curve with that of the
                // target, and each surviving key yields two placements.
                double angle = Math.Atan2(target.CenterY - target.StartY, target.CenterX - target.StartX) - Math.Atan2(dy, dx);
                yield return new FilletArc(mirrored, angle, scale, curve.StartX, curve.StartY, target.StartX, target.StartY);
            }
        }
    }
}
