namespace W3 {
    using System;
    using zaldaNia.Layout;
    using zaldaNia.Layout.Graph;
    using zaldaNia.Layout.Organic;
    using zaldaNia.Utils;

    ///<summary>
    ///	This class encapsulates some internal state during an execution of 
    ///	{@link zaldaNia.Layout.Organic.OrganicLayout OrganicLayout}.
    ///	</summary>
    internal sealed class OrganicLayoutState {
        private int nodeCount;
        private int lowEnergyNodeCount;
        private readonly rgKi meanCenter;
        private readonly rgKi coordinateSums;
        private readonly rgKi squaredCoordinateSums;
        private double totalCharge;
        private double squaredChargeSum;
        private IMapper<Node, OrganicNodeInfo> nodeData;
        private IMapper<Edge, OrganicEdgeInfo> edgeData;
        private LayoutGraph layoutGraph;
        private double balance;

        ///<summary> 
        ///	Constructs a new instance using the graph information of the layout graph and
        ///	the initial node coordinates of the given graph.
        ///	</summary>
        public OrganicLayoutState(LayoutGraph graph) {
            meanCenter = new rgKi();
            coordinateSums = new rgKi();
            squaredCoordinateSums = new rgKi();
            SetGraph(graph);
            nodeData = graph.CreateNodeDataMap<OrganicNodeInfo>();
            edgeData = graph.CreateEdgeDataMap<OrganicEdgeInfo>();
            Initialize();
        }

        /// <summary>
        /// Each OrganicNodeInfo constructor calls wyAi, which adds the node's initial center to the shared
        /// coordinate sums. That is why those sums exist before any node is moved.
        /// </summary>
        private void CreateNodeData(LayoutGraph graph) {
            foreach (Node node in graph.Nodes) {
                nodeData[node] = CreateNodeInfo(node);
            }

            // Every node info starts with charge 0.9, so the totals are seeded to match: the sum
            // is 0.9 per node and the sum of squares 0.81 per node. Both must be changed together
            // with the field default in OrganicNodeInfo.
            totalCharge = nodeCount * 0.9;
            squaredChargeSum = 0.81 * nodeCount;
            // Initialize set the low energy count to the node count before this runs, so the
            // balance starts at 0.9 whenever the graph has nodes.
            ogvF();
        }

        ///<summary>
        ///	Gets the number of low energy nodes.
        ///	</summary>
        public int zgv6() {
            return lowEnergyNodeCount;
        }

        ///<summary>
        ///	Sets the number of low energy nodes.
        ///	</summary>
        public void WgvB(int count) {
            lowEnergyNodeCount = count;
            // The balance depends on this count, so it has to be recomputed whenever the count
            // changes.
            ogvF();
        }

        /// <summary>
        /// This must run after CreateNodeData, because each edge info looks up its source and
        /// target node infos while it is being constructed.
        /// </summary>
        private void CreateEdgeData(LayoutGraph graph) {
            foreach (Edge edge in graph.Edges) {
                edgeData[edge] = CreateEdgeInfo(edge);
            }
        }

        private OrganicEdgeInfo CreateEdgeInfo(Edge edge) {
            return new OrganicEdgeInfo(this, edge);
        }

        /// <summary>
        /// Rebuilds the node count, the low energy count and the charge totals from scratch, which
        /// removes any drift from the incremental updates. A node counts as low energy when it has
        /// no info or its speed is below 1.0.
        /// </summary>
        internal void IgvV() {
            nodeCount = GetLayoutGraph().Nodes.Count;
            lowEnergyNodeCount = 0;
            totalCharge = 0.0;
            squaredChargeSum = 0.0;

            foreach (Node node in GetLayoutGraph().Nodes) {
                OrganicNodeInfo info = nodeData[node];

                if (info == null || info.GetSpeed() < 1.0) {
                    lowEnergyNodeCount++;
                }

                // A node without info counts with the default charge 0.9, so the totals stay
                // consistent with freshly created infos.
                double charge = (info == null) ? 0.9 : info.GetCharge();
                totalCharge += charge;
                squaredChargeSum += charge * charge;
            }

            ogvF();
        }

        private OrganicNodeInfo CreateNodeInfo(Node node) {
            return new OrganicNodeInfo(this, node);
        }

        ///<summary>
        ///	Returns a statistic of the node charges.
        ///	</summary>
        public double Mgv4() {
            // Uses the live node count of the graph rather than the cached nodeCount, so the two
            // may differ until IgvV runs.
            return MathUtil.StandardDeviation(GetLayoutGraph().Nodes.Count, totalCharge, squaredChargeSum);
        }

        ///<summary>
        ///	Returns a statistic of the node x-coordinates.
        ///	</summary>
        public double WgUd() {
            return MathUtil.StandardDeviation(GetLayoutGraph().Nodes.Count, coordinateSums.OgKH(), squaredCoordinateSums.OgKH());
        }

        ///<summary>
        ///	Returns a statistic of the node y-coordinates.
        ///	</summary>
        public double fgU2() {
            return MathUtil.StandardDeviation(GetLayoutGraph().Nodes.Count, coordinateSums.EgKa(), squaredCoordinateSums.EgKa());
        }

        ///<summary>
        ///	Returns a statistic of the node z-coordinates.
        ///	</summary>
        public double lgU7() {
            return MathUtil.StandardDeviation(GetLayoutGraph().Nodes.Count, coordinateSums.BgKt(), squaredCoordinateSums.BgKt());
        }

        /// <summary>
        /// Balance is the total charge divided by the number of low energy nodes, and 0.0 when
        /// there are none, so the division never sees zero. For example, 10 nodes with charge 0.9
        /// and 4 low energy nodes give 9.0 / 4 = 2.25.
        /// </summary>
        internal void ogvF() {
            SetBalance((lowEnergyNodeCount > 0) ? totalCharge / lowEnergyNodeCount : 0.0);
        }

        ///<summary>
        ///	Gets the mean center of the nodes.
        ///	</summary>
        ///<returns>
        ///	The shared vector holding the mean center.
        ///	</returns>
        public rgKi BgU5() {
            // The same vector instance is overwritten and returned on every call. Callers that
            // need to keep a value must copy it before the next call.
            meanCenter.YgKK(KgUN());
            meanCenter.XgK9(agUm());
            meanCenter.HgKq(QgUE());

            return meanCenter;
        }

        ///<summary>
        ///	Returns the X coordinate of the mean center of the nodes.
        ///	</summary>
        public double KgUN() {
            // An empty graph yields the origin instead of dividing by zero.
            if (nodeCount <= 0) {
                return 0.0;
            }

            return coordinateSums.OgKH() / nodeCount;
        }

        ///<summary>
        ///	Returns the Y coordinate of the mean center of the nodes.
        ///	</summary>
        public double agUm() {
            if (nodeCount <= 0) {
                return 0.0;
            }

            return coordinateSums.EgKa() / nodeCount;
        }

        ///<summary>
        ///	Returns the Z coordinate of the mean center of the nodes.
        ///	</summary>
        public double QgUE() {
            if (nodeCount <= 0) {
                return 0.0;
            }

            return coordinateSums.BgKt() / nodeCount;
        }

        public OrganicNodeInfo Egvf(Node node) {
            return nodeData[node];
        }

        /// <summary>
        /// Order matters here. nodeCount is needed by CreateNodeData for the charge totals, and
        /// node infos must exist before edge infos look them up.
        /// </summary>
        private void Initialize() {
            nodeCount = GetLayoutGraph().Nodes.Count;
            lowEnergyNodeCount = nodeCount;
            CreateNodeData(GetLayoutGraph());
            CreateEdgeData(GetLayoutGraph());
        }

        /// <summary>
        /// Writes the computed centers back to the layout as top-left corners. The half width and
        /// height of the current layout are subtracted first, and only then is the size replaced by
        /// the info's size.
        /// </summary>
        public void BgvI() {
            IMapper<Node, double> zCoordinates = GetLayoutGraph().Context.GetItemData<double>(OrganicLayout.ZCoordinateResultDataKey);

            foreach (Node node in GetLayoutGraph().Nodes) {
                OrganicNodeInfo info = Egvf(node);
                NodeLayout layout = node.Layout;
                layout.SetLocation(info.GetCenterX() - (layout.Width / 2.0), info.GetCenterY() - (layout.Height / 2.0));
                layout.SetSize(info.Width, info.Height);

                // A z-coordinate is stored only when a z-coordinate mapper has been registered in
                // the graph context.
                if (zCoordinates != null) {
                    zCoordinates[node] = info.GetCenterZ();
                }
            }
        }

        ///<summary>
        ///	Gets the layout graph.
        ///	</summary>
        ///<returns>
        ///	the layout graph.
        ///	</returns>
        public LayoutGraph GetLayoutGraph() {
            return layoutGraph;
        }

        ///<summary>
        ///	Sets the layout graph.
        ///	</summary>
        private void SetGraph(LayoutGraph graph) {
            layoutGraph = graph;
        }

        ///<summary>
        ///	Gets the balance, the total charge per low energy node.
        ///	</summary>
        public double EgUu() {
            return balance;
        }

        ///<summary>
        ///	Sets the balance.
        ///	</summary>
        private void SetBalance(double value) {
            balance = value;
        }

        public OrganicEdgeInfo dgvZ(Edge edge) {
            return edgeData[edge];
        }

        /// <summary>
        /// Releases the data maps. This instance is unusable afterwards, and it may only be
        /// disposed against the same graph it was created for.
        /// </summary>
        public void Ggvs(LayoutGraph lg) {
            if (!ReferenceEquals(lg, GetLayoutGraph())) {
                throw new InvalidOperationException();
            }

            lg.DisposeDataMap<OrganicNodeInfo>(nodeData);
            nodeData = null;
            lg.DisposeDataMap<OrganicEdgeInfo>(edgeData);
            edgeData = null;
            SetGraph(null);
        }

        public sealed class OrganicEdgeInfo {
            private readonly OrganicNodeInfo source;
            private readonly OrganicNodeInfo target;
            private double idealLength = 50.0;

            internal OrganicEdgeInfo(OrganicLayoutState state, Edge edge) {
                source = state.Egvf(edge.Source);
                target = state.Egvf(edge.Target);
            }

            ///<summary>
            ///	Gets the ideal edge length.
            ///	</summary>
            ///<returns>
            ///	The ideal edge length.
            ///	</returns>
            public double vyAR() {
                return idealLength;
            }

            ///<summary>
            ///	Sets the ideal edge length
            ///	</summary>
            public void JyAe(double length) {
                idealLength = length;
            }

            ///<summary>
            ///	Gets the natural edge length.
            ///	</summary>
            ///<returns>
            ///	The natural edge length.
            ///	</returns>
            public double tyAx() {
                // The natural length is the sum of both node radii and the ideal length. For
                // example, radii 10 and 15 with the default ideal length 50 give 75.
                return source.lyEO() + target.lyEO() + vyAR();
            }
        }

        public sealed class OrganicNodeInfo {
            private readonly rgKi center;
            /// <summary>
            /// State uses bit 1 for folded and bit 2 for group. Values 4 and 5 are whole-state
            /// markers that replace both bits.
            /// </summary>
            private short state;
            private OrganicLayoutState.OrganicNodeInfo parent;
            private double height;
            private double width;
            private readonly rgKi force;
            private readonly Node node;
            private double speed;
            private double radius;
            private double overlapRadius;
            private readonly OrganicLayoutState owner;
            private double charge = 0.9;

            internal OrganicNodeInfo(OrganicLayoutState owner, Node node) {
                this.owner = owner;
                center = new rgKi();
                force = new rgKi();
                this.node = node;
                wyAi();
            }

            ///<summary>
            ///	Returns whether or not this node is part of a group.
            ///	</summary>
            ///<returns>
            ///	Whether or not this node has a parent.
            ///	</returns>
            public bool HasParent() {
                return GetParent() != null;
            }

            ///<summary>
            ///	Returns whether or not this node represents a group node.
            ///	</summary>
            ///<returns>
            ///	True if this node is a group node.
            ///	</returns>
            public bool IsGroupNode() {
                // True when the group bit is set, whether or not the node is folded. Like the
                // folded check, the whole-state markers 4 and 5 do not count.
                return state == 2 || state == 3;
            }

            ///<summary>
            ///	Sets whether or not this node represents a group node.
            ///	</summary>
            public void SetGroupNode(bool isGroup) {
                if (isGroup) {
                    state |= 2;
                } else {
                    state &= unchecked((short) ~2);
                }
            }

            ///<summary>
            ///	Gets the parent node of this node if there is a parent.
            ///	</summary>
            ///<returns>
            ///	The parent of this node or <code>null</code> if there is no parent defined.
            ///	</returns>
            public OrganicLayoutState.OrganicNodeInfo GetParent() {
                return parent;
            }

            ///<summary>
            ///	Sets the parent node. Passing <code>null</code> causes this node to be at the "top level". 
            ///	This node is not set as a child of the specified parent node implicitly.
            ///	</summary>
            public void SetParent(OrganicLayoutState.OrganicNodeInfo newParent) {
                parent = newParent;
            }

            ///<summary>
            ///	Returns whether or not this node is currently folded.
            ///	</summary>
            ///<returns>
            ///	True if this node is folded.
            ///	</returns>
            public bool IsFolded() {
                // Compares the whole value rather than masking bit 1, so state 5 is not reported
                // as folded even though bit 1 is set.
                return state == 1 || state == 3;
            }

            ///<summary>
            ///	Sets whether or not this node is currently folded.
            ///	</summary>
            public void SetFolded(bool folded) {
                if (folded) {
                    state |= 1;
                } else {
                    state &= unchecked((short) ~1);
                }
            }

            public bool yyA0() {
                return state == 4;
            }

            public bool KyAZ() {
                return state == 5;
            }

            /// <summary>
            /// Overwrites the folded and group bits entirely.
            /// </summary>
            public void YyAG() {
                state = 5;
            }

            public void CyAQ() {
                state = 4;
            }

            /// <summary>
            /// Seeds size, radius and center from the node's current layout, with z at 0. The
            /// center change is applied through the shared sums, so calling this again keeps the
            /// sums consistent.
            /// </summary>
            public void wyAi() {
                NodeLayout layout = GetNode().Layout;
                wyAS(layout.Width, layout.Height);
                wyAU(layout.X + layout.Width / 2.0, layout.Y + layout.Height / 2.0, 0.0);
            }

            public void wyAS(double newWidth, double newHeight) {
                Width = newWidth;
                Height = newHeight;
                UpdateRadius();
            }

            private void UpdateRadius() {
                // The radius is the mean of the half width and half height. For example, a 40 x 20
                // node gets radius (40 + 20) / 4 = 15.
                ryEr((Width + Height) / 4.0);
            }

            public void yyAj() {
                UpdateRadius();
            }

            /// <summary>
            /// Applies the difference between the old and new value to the running sum and to the
            /// sum of squares. This keeps the owner's totals exact without iterating over all
            /// nodes.
            /// </summary>
            private void UpdateXSums(double oldValue, double newValue) {
                owner.coordinateSums.YgKK(owner.coordinateSums.OgKH() - oldValue + newValue);
                owner.squaredCoordinateSums.YgKK(owner.squaredCoordinateSums.OgKH() + (newValue * newValue - oldValue * oldValue));
            }

            private void UpdateYSums(double oldValue, double newValue) {
                owner.coordinateSums.XgK9(owner.coordinateSums.EgKa() - oldValue + newValue);
                owner.squaredCoordinateSums.XgK9(owner.squaredCoordinateSums.EgKa() + (newValue * newValue - oldValue * oldValue));
            }

            private void UpdateZSums(double oldValue, double newValue) {
                owner.coordinateSums.HgKq(owner.coordinateSums.BgKt() - oldValue + newValue);
                owner.squaredCoordinateSums.HgKq(owner.squaredCoordinateSums.BgKt() + (newValue * newValue - oldValue * oldValue));
            }

            public void wyAU(double x, double y, double z) {
                // Each sum update must read the old coordinate before the setter overwrites it.
                // Swapping the two lines would add a zero delta.
                UpdateXSums(center.OgKH(), /*to*/ x);
                center.YgKK(x);
                UpdateYSums(center.EgKa(), /*to*/ y);
                center.XgK9(y);
                UpdateZSums(center.BgKt(), /*to*/ z);
                center.HgKq(z);
            }

            ///<summary>
            ///	Gets the center coordinates of this node.
            ///	</summary>
            ///<returns>
            ///	The center coordinates of this node.
            ///	</returns>
            public rgKi qyA6() {
                return center;
            }

            ///<summary>
            ///	Sets the center coordinates of this node.
            ///	</summary>
            public void SetCenter(rgKi position) {
                wyAU(position.OgKH(), position.EgKa(), position.BgKt());
            }

            ///<summary>
            ///	Sets the center x-coordinate of this node.
            ///	</summary>
            public void SetCenterX(double x) {
                UpdateXSums(center.OgKH(), /*to*/ x);
                center.YgKK(x);
            }

            ///<summary>
            ///	Sets the center y-coordinate of this node.
            ///	</summary>
            public void SetCenterY(double y) {
                UpdateYSums(center.EgKa(), /*to*/ y);
                center.XgK9(y);
            }

            ///<summary>
            ///	Sets the center z-coordinate of this node.
            ///	</summary>
            public void SetCenterZ(double z) {
                UpdateZSums(center.BgKt(), /*to*/ z);
                center.HgKq(z);
            }

            ///<summary>
            ///	Returns the center x-coordinate of this node.
            ///	</summary>
            ///<returns>
            ///	x-coordinate of the center of this node.
            ///	</returns>
            public double GetCenterX() {
                return center.OgKH();
            }

            ///<summary>
            ///	Returns the center y-coordinate of this node.
            ///	</summary>
            ///<returns>
            ///	the y-center of this node
            ///	</returns>
            public double GetCenterY() {
                return center.EgKa();
            }

            ///<summary>
            ///	Returns the center z-coordinate of this node.
            ///	</summary>
            ///<returns>
            ///	the z-center of this node
            ///	</returns>
            public double GetCenterZ() {
                return center.BgKt();
            }

            ///<summary>
            ///	Returns the height of this node.
            ///	</summary>
            ///<returns>
            ///	the height of this node
            ///	</returns>
            public double Height {
                get {
                    return height;
                }

                private set {
                    height = value;
                }
            }

            ///<summary>
            ///	Returns the width of this node.
            ///	</summary>
            ///<returns>
            ///	the width of this node
            ///	</returns>
            public double Width {
                get {
                    return width;
                }

                private set {
                    width = value;
                }
            }

            ///<summary>
            ///	Gets the charge of this node.
            ///	</summary>
            public double GetCharge() {
                return charge;
            }

            ///<summary>
            ///	Sets the charge of this node.
            ///	</summary>
            public void SetCharge(double newCharge) {
                // Goes through the delta update so that the owner's totals and balance follow
                // every charge change.
                UpdateChargeSums(charge, newCharge);
                charge = newCharge;
            }

            private void UpdateChargeSums(double oldValue, double newValue) {
                owner.totalCharge += newValue - oldValue;
                owner.squaredChargeSum += (newValue * newValue) - (oldValue * oldValue);
                owner.ogvF();
            }

            public void gyAH() {
                GetForce().NgKS();
            }

            ///<summary>
            ///	Gets the force acting on this node.
            ///	</summary>
            ///<returns>
            ///	The force acting on this node.
            ///	</returns>
            public rgKi GetForce() {
                return force;
            }

            public void JyAK(rgKi additionalForce) {
                GetForce().ggKw(additionalForce);
            }

            public void QyAb(rgKi offset) {
                wyAU(center.OgKH() + offset.OgKH(), center.EgKa() + offset.EgKa(), center.BgKt() + offset.BgKt());
            }

            ///<summary>
            ///	Gets the node.
            ///	</summary>
            ///<returns>
            ///	The node.
            ///	</returns>
            public Node GetNode() {
                return node;
            }

            ///<summary>
            ///	Returns the current scalar speed of this node.
            ///	</summary>
            ///<returns>
            ///	The current scalar speed of this node.
            ///	</returns>
            public double GetSpeed() {
                return speed;
            }

            ///<summary>
            ///	Sets the current scalar speed of this node.
            ///	</summary>
            public void SetSpeed(double newSpeed) {
                speed = newSpeed;
            }

            ///<summary>
            ///	Returns the radius of this node.
            ///	</summary>
            ///<returns>
            ///	the radius of this node
            ///	</returns>
            public double lyEO() {
                return radius;
            }

            ///<summary>
            ///	Sets the radius of this node.
            ///	</summary>
            public void ryEr(double newRadius) {
                radius = newRadius;
            }

            ///<summary>
            ///	Returns the artificial radius that is used when overlaps occur
            ///	</summary>
            public double GetOverlapRadius() {
                return overlapRadius;
            }

            ///<summary>
            ///	Sets the artificial radius that is used when overlaps occur
            ///	</summary>
            public void SetOverlapRadius(double newRadius) {
                overlapRadius = newRadius;
            }

            ///<summary>
            ///	Returns the minimum x-coordinate value of this node.
            ///	</summary>
            ///<returns>
            ///	x-coordinate of the left-hand edge of this node.
            ///	</returns>
            public double GetLeft() {
                return GetCenterX() - (Width / 2.0);
            }

            ///<summary>
            ///	Returns the maximum x-coordinate value of this node.
            ///	</summary>
            ///<returns>
            ///	x-coordinate of the right-hand edge of this node.
            ///	</returns>
            public double GetRight() {
                return GetCenterX() + (Width / 2.0);
            }

            ///<summary>
            ///	Returns the minimum y-coordinate value of this node.
            ///	</summary>
            ///<returns>
            ///	y-coordinate of the upper edge of this node.
            ///	</returns>
            public double GetTop() {
                return GetCenterY() - (Height / 2.0);
            }

            ///<summary>
            ///	Returns the maximum y-coordinate value of this node.
            ///	</summary>
            ///<returns>
            ///	y-coordinate of the lower edge of this node.
            ///	</returns>
            public double GetBottom() {
                return GetCenterY() + (Height / 2.0);
            }
        }
    }
}
