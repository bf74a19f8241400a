namespace zaldaNia.Layout
{
    abstract class ContractionDescriptor
    {
        internal int FirstMarkerIndex = 0;
        internal int SecondMarkerIndex = 1;
        bool _ignoreNodesWithoutEdgeComparison;

        public abstract void Contract(
            zaldaNia.Layout.Graph.Node node, 
            Contour first, 
            Contour second, 
            Contour[] markers, 
            ContractionContext context);

        public abstract void AssignSize(
            zaldaNia.Layout.Graph.Node node, 
            zaldaNia.Geometry.SizeD size, 
            ContractionContext context);

        public abstract ContractionType GetContractionType();
        

        /// <summary>
        /// The node is left unsorted only when it has no edge comparison and
        /// IgnoreNodesWithoutEdgeComparison is true; otherwise the sorter runs with comp.
        /// </summary>
        protected void SortEdges(ContractionContext context, zaldaNia.Layout.Graph.Node node, System.Comparison<zaldaNia.Layout.Graph.Edge> comp)
        {
            var complist = context.EdgeComparisons;
            if ((complist == null || complist[node] == null) && IgnoreNodesWithoutEdgeComparison)
            {
                // don't change anything if no comparison for this node is set & we don't want equal edges to be fixed.
                return;
            }

            context.EdgeSorter.Sort(node, null, comp);
        }

        /// <summary>
        /// Senkt die Werte der ersten Kontur ab Position <paramref name="i"/> auf
        /// <paramref name="minExtrusion"/> und die Werte der zweiten Kontur ab Position
        /// <paramref name="minExtrusion"/> auf <paramref name="i"/>, solange sie größer sind.
        /// Die geänderten Positionen werden dabei in markers[FirstMarkerIndex] bzw.
        /// markers[SecondMarkerIndex] mit dem Kontraktionstyp markiert.
        /// </summary>
        public virtual void ReduceContours(int minExtrusion, int i, Contour first, Contour second, Contour[] markers)
        {
            // Lowers first from index i while its values exceed minExtrusion, and lowers second
            // from index minExtrusion while its values exceed i; each changed index is marked with
            // the contraction type.
            for (int k = i; k < first.Size() && (minExtrusion < first.Get(k)); ++k)
            {
                markers[this.FirstMarkerIndex].Set(k, (int)this.GetContractionType());
                first.Set(k, System.Math.Min(minExtrusion, first.Get(k)));
            }
            // Uses minExtrusion as the start index into second and i as the cap, which mirrors the
            // first loop with the roles of the two values swapped.
            for (int j = minExtrusion; j < second.Size() && (i < second.Get(j)); ++j)
            {
                markers[SecondMarkerIndex].Set(j, (int)this.GetContractionType());
                second.Set(j, System.Math.Min(i, second.Get(j)));
            }
        }

        public bool IgnoreNodesWithoutEdgeComparison
        {
            get { return this._ignoreNodesWithoutEdgeComparison; }
            set { this._ignoreNodesWithoutEdgeComparison = value; }
        }
    }
}
