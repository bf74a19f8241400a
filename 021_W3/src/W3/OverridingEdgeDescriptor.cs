/*
 * Layers per-property overrides on top of a wrapped edge descriptor. Each overridable property
 * keeps a value and a has-flag: once its setter has run, the getter returns the stored value;
 * until then it reads the wrapped descriptor live, so later changes there still show through. No
 * flag is ever cleared, so an override lasts for the lifetime of the instance. Costs are the
 * exception: the constructor gives this instance its own decorator, and the costs property always
 * returns that field. CreateCopy builds a new wrapper around the same wrapped descriptor and
 * carries the flags over.
 */
using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Router;
using zaldaNia.Utils;
namespace W3
{
    sealed class OverridingEdgeDescriptor : EdgeRouterEdgeDescriptor
    {
        /// <summary>
        /// Readonly and consulted on every read of a property without an override; the constructor
        /// reads its EdgeRouterCosts at once, so a null descriptor fails at construction.
        /// </summary>
        private readonly EdgeRouterEdgeDescriptor original;
        /// <summary>
        /// Each value field below means something only when its has-flag is true; the flag is what
        /// separates an override of 0 or false from no override at all.
        /// </summary>
        private double minimumFirstSegmentLength;
        private bool hasMinimumFirstSegmentLength;
        private double minimumLastSegmentLength;
        private bool hasMinimumLastSegmentLength;
        private double minimumEdgeDistance;
        private bool hasMinimumEdgeDistance;
        private double minimumNodeCornerDistance;
        private bool hasMinimumNodeCornerDistance;
        private MonotonicPathRestrictions monotonicPathRestriction;
        private bool hasMonotonicPathRestriction;
        private RoutingStyle routingStyle;
        private bool hasRoutingStyle;
        private double preferredOctilinearSegmentLength;
        private bool hasPreferredOctilinearSegmentLength;
        private double maximumOctilinearSegmentRatio;
        private bool hasMaximumOctilinearSegmentRatio;
        private bool createControlPoints;
        private bool hasCreateControlPoints;
        private bool curveShortcuts;
        private bool hasCurveShortcuts;
        private double curveUTurnSymmetry;
        private bool hasCurveUTurnSymmetry;
        /// <summary>
        /// Set in the constructor and replaced only by the EdgeRouterCosts setter; it has no
        /// has-flag and never falls back to the wrapped descriptor's costs.
        /// </summary>
        private EdgeRouterCostsDecorator costs;
        private bool directGroupContentEdgeRouting;
        private bool hasDirectGroupContentEdgeRouting;
        private IEnumerable<IPoint> intermediateRoutingPoints;
        private bool hasIntermediateRoutingPoints;
        private CurveConnectionStyle sourceCurveConnectionStyle;
        private bool hasSourceCurveConnectionStyle;
        private CurveConnectionStyle targetCurveConnectionStyle;
        private bool hasTargetCurveConnectionStyle;
        /// <summary>
        /// Costs that are already of type EdgeRouterCostsDecorator are copied, so this instance and the wrapped
        /// descriptor never share one costs object. Any other type is passed to the EdgeRouterCostsDecorator
        /// constructor.
        /// </summary>
        public OverridingEdgeDescriptor(EdgeRouterEdgeDescriptor descriptor)
        {
            original = descriptor;
            EdgeRouterCosts originalCosts = descriptor.EdgeRouterCosts;
            if (originalCosts is EdgeRouterCostsDecorator)
            {
                costs = (EdgeRouterCostsDecorator) originalCosts.CreateCopy();
            }
            else
            {
                costs = new EdgeRouterCostsDecorator(originalCosts);
            }
        }
        public override double MinimumFirstSegmentLength
        {
            // Example: before any assignment this returns original.MinimumFirstSegmentLength;
            // after it is set to 5 it returns 5, even if the original changes later.
            get => hasMinimumFirstSegmentLength ? minimumFirstSegmentLength : original.MinimumFirstSegmentLength;
            set
            {
                minimumFirstSegmentLength = value;
                // The flag is set even when the value equals the original's, so from then on the
                // property stops following the original.
                hasMinimumFirstSegmentLength = true;
            }
        }
        public override double MinimumLastSegmentLength
        {
            get => hasMinimumLastSegmentLength ? minimumLastSegmentLength : original.MinimumLastSegmentLength;
            set
            {
                minimumLastSegmentLength = value;
                hasMinimumLastSegmentLength = true;
            }
        }
        public override double MinimumEdgeDistance
        {
            get => hasMinimumEdgeDistance ? minimumEdgeDistance : original.MinimumEdgeDistance;
            set
            {
                minimumEdgeDistance = value;
                hasMinimumEdgeDistance = true;
            }
        }
        public override double MinimumNodeCornerDistance
        {
            get => hasMinimumNodeCornerDistance ? minimumNodeCornerDistance : original.MinimumNodeCornerDistance;
            set
            {
                minimumNodeCornerDistance = value;
                hasMinimumNodeCornerDistance = true;
            }
        }
        public override MonotonicPathRestrictions MonotonicPathRestriction
        {
            // Enum-valued properties follow the same fallback rule as the numeric ones; assigning
            // the enum's default value still counts as an override.
            get => hasMonotonicPathRestriction ? monotonicPathRestriction : original.MonotonicPathRestriction;
            set
            {
                monotonicPathRestriction = value;
                hasMonotonicPathRestriction = true;
            }
        }
        public override RoutingStyle RoutingStyle
        {
            get => hasRoutingStyle ? routingStyle : original.RoutingStyle;
            set
            {
                routingStyle = value;
                hasRoutingStyle = true;
            }
        }
        public override double PreferredOctilinearSegmentLength
        {
            get => hasPreferredOctilinearSegmentLength ? preferredOctilinearSegmentLength : original.PreferredOctilinearSegmentLength;
            set
            {
                preferredOctilinearSegmentLength = value;
                hasPreferredOctilinearSegmentLength = true;
            }
        }
        public override double MaximumOctilinearSegmentRatio
        {
            get => hasMaximumOctilinearSegmentRatio ? maximumOctilinearSegmentRatio : original.MaximumOctilinearSegmentRatio;
            set
            {
                maximumOctilinearSegmentRatio = value;
                hasMaximumOctilinearSegmentRatio = true;
            }
        }
        public override bool CreateControlPoints
        {
            get => hasCreateControlPoints ? createControlPoints : original.CreateControlPoints;
            set
            {
                createControlPoints = value;
                hasCreateControlPoints = true;
            }
        }
        public override bool CurveShortcuts
        {
            get => hasCurveShortcuts ? curveShortcuts : original.CurveShortcuts;
            set
            {
                curveShortcuts = value;
                hasCurveShortcuts = true;
            }
        }
        public override double CurveUTurnSymmetry
        {
            get => hasCurveUTurnSymmetry ? curveUTurnSymmetry : original.CurveUTurnSymmetry;
            set
            {
                curveUTurnSymmetry = value;
                hasCurveUTurnSymmetry = true;
            }
        }
        /// <summary>
        /// Unlike the other properties, costs have no has-flag. An assigned EdgeRouterCostsDecorator is stored by
        /// reference, not copied, so later changes to it by the caller also affect this descriptor.
        /// </summary>
        public override EdgeRouterCosts EdgeRouterCosts
        {
            // Always returns this instance's decorator field; there is no fallback to the wrapped
            // descriptor's costs object.
            get => costs;
            set
            {
                if (value is EdgeRouterCostsDecorator)
                {
                    costs = (EdgeRouterCostsDecorator) value;
                }
                else
                {
                    // A costs object of any other type is wrapped in a new decorator, so the
                    // getter does not return the exact object passed in here.
                    costs = new EdgeRouterCostsDecorator(value);
                }
            }
        }
        public override bool DirectGroupContentEdgeRouting
        {
            get => hasDirectGroupContentEdgeRouting ? directGroupContentEdgeRouting : original.DirectGroupContentEdgeRouting;
            set
            {
                directGroupContentEdgeRouting = value;
                hasDirectGroupContentEdgeRouting = true;
            }
        }
        public override IEnumerable<IPoint> IntermediateRoutingPoints
        {
            get
            {
                // Without an override, the wrapped descriptor's points are returned; once set, the
                // stored sequence is returned as is, even if null was assigned.
                if (!hasIntermediateRoutingPoints)
                {
                    return original.IntermediateRoutingPoints;
                }
                IEnumerable<IPoint> points = intermediateRoutingPoints;
                return points;
            }
            set
            {
                // Only the reference is stored; the sequence is neither enumerated nor copied, so
                // later changes to a mutable collection show through.
                intermediateRoutingPoints = value;
                hasIntermediateRoutingPoints = true;
            }
        }
        public override CurveConnectionStyle SourceCurveConnectionStyle
        {
            // Source and target curve connection styles are overridden independently, each with
            // its own flag.
            get => hasSourceCurveConnectionStyle ? sourceCurveConnectionStyle : original.SourceCurveConnectionStyle;
            set
            {
                sourceCurveConnectionStyle = value;
                hasSourceCurveConnectionStyle = true;
            }
        }
        public override CurveConnectionStyle TargetCurveConnectionStyle
        {
            get => hasTargetCurveConnectionStyle ? targetCurveConnectionStyle : original.TargetCurveConnectionStyle;
            set
            {
                targetCurveConnectionStyle = value;
                hasTargetCurveConnectionStyle = true;
            }
        }
        /// <summary>
        /// The copy wraps the same original, and CopyValues copies the values across. The has-flags are
        /// then copied so that the copy reads from the original exactly where this instance does,
        /// instead of treating every copied value as an override.
        /// </summary>
        public override EdgeRouterEdgeDescriptor CreateCopy()
        {
            // Constructing from the same wrapped descriptor gives the copy its own costs
            // decorator, derived from that descriptor's costs, before CopyValues runs.
            OverridingEdgeDescriptor copy = new OverridingEdgeDescriptor(original);
            EdgeRouterEdgeDescriptor.CopyValues(this, copy);
            // For each flag assigned below, a property overridden here is also overridden in the
            // copy, and one that falls back here also falls back there.
            copy.hasMinimumFirstSegmentLength = hasMinimumFirstSegmentLength;
            copy.hasMinimumLastSegmentLength = hasMinimumLastSegmentLength;
            copy.hasMinimumEdgeDistance = hasMinimumEdgeDistance;
            copy.hasMinimumNodeCornerDistance = hasMinimumNodeCornerDistance;
            copy.hasMonotonicPathRestriction = hasMonotonicPathRestriction;
            copy.hasRoutingStyle = hasRoutingStyle;
            copy.hasCreateControlPoints = hasCreateControlPoints;
            copy.hasDirectGroupContentEdgeRouting = hasDirectGroupContentEdgeRouting;
            copy.hasIntermediateRoutingPoints = hasIntermediateRoutingPoints;
            copy.hasSourceCurveConnectionStyle = hasSourceCurveConnectionStyle;
            copy.hasTargetCurveConnectionStyle = hasTargetCurveConnectionStyle;
            copy.hasMaximumOctilinearSegmentRatio = hasMaximumOctilinearSegmentRatio;
            copy.hasPreferredOctilinearSegmentLength = hasPreferredOctilinearSegmentLength;
            // The copy shares the wrapped descriptor with this instance, so later changes to that
            // descriptor show in both wherever the copy has no override.
            return copy;
        }
    }
}
