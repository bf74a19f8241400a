/*
 * Base class for port assigners that place ports along one node side. DistributePorts walks the
 * chunks of an o7v1 in order and treats fixed candidates as anchors. Each run of dynamic
 * candidates between anchors goes to the subclass's AllocateBatch with its own sub-interval.
 * ApplyPortOffset turns a position on the side either into an edge port offset or into a self-loop
 * port.
 */
using System.Collections.Generic;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Hierarchical;

namespace W3 {
    abstract class PortAllocatorBase : IIntervalPortAssigner {

        [NotNull]
        protected readonly HierarchicalLayoutContext LayoutContext;

        [NotNull]
        protected readonly HierarchicalSelfLoopRouter SelfLoopSupport;
        
        protected abstract void AllocateBatch([NotNull] Node node, [NotNull] O7DV side, [NotNull] List<X7TI> batch, [NotNull] NumberLineInterval interval, bool p4);

        protected PortAllocatorBase([NotNull] HierarchicalLayoutContext layoutContext, [NotNull] HierarchicalSelfLoopRouter selfLoopSupport) {
            LayoutContext = layoutContext;
            SelfLoopSupport = selfLoopSupport;
        }
        
        public virtual void AssignPorts([NotNull] o7v1 portDistribution, [NotNull] NumberLineInterval interval) {
            DistributePorts(portDistribution, interval);
        }
        
        /// <summary>
        /// Example with interval 0 to 100: two dynamic candidates followed by a fixed one at 40
        /// with thickness 10 give a batch over 0 to 35, and the next run starts at 45. With
        /// reserveWidth false, the thickness is ignored.
        /// </summary>
        protected void DistributePorts([NotNull] o7v1 portDistribution, [NotNull] NumberLineInterval interval, bool reserveWidth = true) {
            List<X7TI> batch = new List<X7TI>();
            double start = interval.Start;
            bool startFixed = interval.r7tT();
            foreach (var candidate in portDistribution.Chunks) {
                if (candidate.IsFixed()) { // Do I have a fixed port (-candidate)?
                    var halfWidth = reserveWidth ? candidate.GetThickness() / 2 : 0;
                    if (batch.Count > 0) {
                        double end = System.Math.Min(candidate.GetFixedWidth().Value - halfWidth, interval.End);
                        // If half the thickness pushes the end below start, the end falls back to
                        // the fixed position, kept within the interval and never below start. For
                        // example, a fixed position of 3 with thickness 10 and start 0 gives end
                        // 3.
                        if (end < start) {
                            end = System.Math.Max(System.Math.Min(candidate.GetFixedWidth().Value, interval.End), start);
                        }
                        
                        var subInterval = new NumberLineInterval(start, end, startFixed, true);
                        AllocateBatch(portDistribution.OwnerNode, portDistribution.Side, batch, subInterval, portDistribution.GetFlag());
                        batch.Clear();
                    }
                    start = System.Math.Max(candidate.GetFixedWidth().Value + halfWidth, start);
                    if (start > interval.End) {
                        start = System.Math.Min(System.Math.Max(candidate.GetFixedWidth().Value, start), interval.End);
                    }
                    // After any fixed candidate, the following sub-interval is created with a
                    // fixed start.
                    startFixed = true;
                } else { // I'm just a dynamic port candidate
                    batch.Add(candidate);
                }
            }
            if (batch.Count > 0) {
                // The last run ends at the interval's own end and passes H7tH of the interval,
                // where inner runs pass true.
                var lastInterval = new NumberLineInterval(start, interval.End, startFixed, interval.H7tH());
                AllocateBatch(portDistribution.OwnerNode, portDistribution.Side, batch, lastInterval, portDistribution.GetFlag());
            }
        }
        
        protected void ApplyPortOffset([NotNull] Node node, [NotNull] O7DV nodeSide, bool flag, [NotNull] Edge edge, double position) {
            var offset = nodeSide.GetOffset(position, flag);
            // For edges where m791 returns true, a self-loop port is registered on the node side
            // instead of an edge offset. Otherwise, the edge end that touches node is updated.
            if (SelfLoopSupport.m791(edge)) {
                SelfLoopSupport.AddSelfLoopPort(node, nodeSide.Side(), offset);
            } else if (edge.Source == node) {
                edge.SourcePortOffset = offset;
            } else {
                edge.TargetPortOffset = offset;
            }
        }
    }
}
