using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Annotations;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Geometry;
using zaldaNia.Utils;

namespace W3
{
    /// <summary>A structure that allows to create ontology of predicates.</summary>
    /// <typeparam name="TSubject">Type of the subject node.</typeparam>
    /// <typeparam name="TPredicate">Type of the interconnecting predicate node.</typeparam>
    class PredicateOntology<TSubject, TPredicate> where TSubject : class where TPredicate : class
    {
        /// <summary>
        /// The layout graph is built so that every relation is subject node -&gt; predicate node
        /// -&gt; object node, and every edge is tagged with its predicate.
        /// </summary>
        readonly LayoutGraph graph;
        /// <summary>
        /// Stands in as the sole object of relations created without objects, so those predicate
        /// nodes still have one outgoing edge to a shared node.
        /// </summary>
        readonly Node dummyNode;
        readonly Myk<TSubject, Node> subjectNodes = new Myk<TSubject, Node>();
        readonly Myk<TPredicate, Node> predicateNodes = new Myk<TPredicate, Node>();
        /// <summary>
        /// Kept in creation order alongside the map so enumeration and copying visit predicates in
        /// a stable order.
        /// </summary>
        readonly List<Node> predicateNodeList = new List<Node>();
        /// <summary>
        /// Subject nodes stay listed even after all their edges are removed; only QGA removes
        /// entries, and only for predicates.
        /// </summary>
        readonly List<Node> subjectNodeList = new List<Node>();

        public PredicateOntology()
        {
            graph = LayoutGraph.CreateStructureGraph();
            dummyNode = graph.CreateNode();
        }

        internal bool DoH()
        {
            // True when at least one predicate has both a subject and an object (or the dummy),
            // which means a full relation exists.
            return predicateNodeList.Any((Func<Node, bool>) (node => node.InDegree >= 1 && node.OutDegree >= 1));
        }

        /// <summary>Searches for predicates that connect <paramref name="from" /> node to <paramref name="to" /> node value</summary>
        /// <returns>list of predicates</returns>
        public IEnumerable<TPredicate> foK(TSubject from, TSubject to)
        {
            Node node = subjectNodes[from];
            Node target = subjectNodes[to];
            // Each out edge of a subject ends at a predicate node; the predicate counts only if
            // that predicate node also has an edge to the target subject.
            return node.OutEdges.Where(e => e.Tag is TPredicate && ConnectsTo(e, target)).Select(e => (TPredicate) e.Tag);
        }

        /// <summary>
        /// Finds all pairs of type (predicate, ICollection&lt;object&gt;), where the predicate is an outgoing one from node
        /// <paramref name="from" />.
        /// </summary>
        [NotNull]
        public IEnumerable<Tuple<TPredicate, ICollection<TSubject>>> yo9(TSubject from)
        {
            Node node = subjectNodes[from];
            // Tuples whose target collection is null are dropped, so predicates whose only object
            // is the dummy node are excluded here but kept by kot.
            return null == node ? Enumerable.Empty<Tuple<TPredicate, ICollection<TSubject>>>() : node.OutEdges.Select(CreatePredicateTuple).Where((Func<Tuple<TPredicate, ICollection<TSubject>>, bool>) (tuple => tuple.Item2 != null)); 
        }

        /// <summary>
        /// Finds all pairs of type (predicate, ICollection&lt;object&gt;), where the predicate is an outgoing one from node
        /// <paramref name="from" />.
        /// </summary>
        [NotNull]
        public IEnumerable<Tuple<TPredicate, ICollection<TSubject>>> kot(TSubject from)
        {
            Node node = subjectNodes[from];
            return null == node ? Enumerable.Empty<Tuple<TPredicate, ICollection<TSubject>>>() : node.OutEdges.Select(CreateOutgoingTuple);
        }

        /// <summary>Searches for predicates that connect <paramref name="from" /> node to dummy node</summary>
        /// <returns>list of predicates</returns>
        public IEnumerable<TPredicate> jok(TSubject from)
        {
            Node node = subjectNodes[from];
            return node.OutEdges.Where(e => e.Tag is TPredicate && ConnectsTo(e, dummyNode)).Select(e => (TPredicate) e.Tag);
        }

        /// <summary>Check is the node with <paramref name="item" /> data is in this structure.</summary>
        public bool RoV(TSubject item)
        {
            var node = subjectNodes[item];
            // A subject that had all its edges removed still has a node, so degree is checked
            // rather than mere presence.
            return node != null && (node.OutDegree > 0 || node.InDegree > 0);
        }

        bool ConnectsTo(Edge a, Node b)
        {
            // Looks two steps ahead: edge a leads to a predicate node, and b must be one of that
            // predicate's targets.
            return a.Target.OutEdges.Any(e => e.Target == b);
        }

        /// <summary>Returns the incoming and outgoing collections for the node, given by predicate node</summary>
        public Tuple<ICollection<TSubject>, ICollection<TSubject>> bof(TPredicate predicate)
        {
            return GetConnections(predicateNodes[predicate]);
        }

        Tuple<ICollection<TSubject>, ICollection<TSubject>> GetConnections(Node a)
        {
            return new Tuple<ICollection<TSubject>, ICollection<TSubject>>(GetSources(a), GetTargets(a));
        }

        ICollection<TSubject> GetSources(Node a)
        {
            return a.InEdges.Select((Func<Edge, TSubject>) (edge => (TSubject) edge.Source.Tag)).ToList();
        }

        ICollection<TSubject> GetTargets(Node a)
        {
            // A predicate whose only target is the dummy node reports null instead of a list
            // holding the dummy, which would have a predicate tag rather than a subject.
            if (a.OutDegree == 1 && a.FirstOutEdge.Target == dummyNode)
            {
                return null;
            }

            return a.OutEdges.Select((Func<Edge, TSubject>) (edge => (TSubject) edge.Target.Tag)).ToList();
        }

        /// <summary>Enumerates the pairs of connecting collections for given predicate</summary>
        public IEnumerable<Tuple<ICollection<TSubject>, ICollection<TSubject>>> Ho6<TFilter>() where TFilter : TPredicate
        {
            // Only predicates whose runtime type is TFilter are included, so subclasses of TFilter
            // also match.
            return predicateNodeList.Where((Func<Node, bool>) (node => node.Tag is TFilter)).Select(GetConnections);
        }

        /// <summary>Creates 1X1 predicate edge.</summary>
        /// <param name="subject">The subject of the relation.</param>
        /// <param name="predicate">The predicate of the relation.</param>
        /// <param name="obj">The object of the relation.</param>
        public void coC([NotNull] TSubject subject, [NotNull] TPredicate predicate, [NotNull] TSubject obj)
        {
            xG2(new[] {subject}, predicate, new[] {obj});
        }

        /// <summary>Creates <c>NX1</c> connection by given predicate.</summary>
        /// <param name="subjects">The subject of the relation.</param>
        /// <param name="predicate">The predicate of the relation.</param>
        /// <param name="obj">The object of the relation.</param>
        public void Uo4([NotNull] IEnumerable<TSubject> subjects, [NotNull] TPredicate predicate, [NotNull] TSubject obj)
        {
            xG2(subjects, predicate, new[] {obj});
        }

        /// <summary>Creates <c>1XN</c> connection by given predicate.</summary>
        /// <param name="subject">The subject of the relation.</param>
        /// <param name="predicate">The predicate of the relation.</param>
        /// <param name="objects">The objects of the relation.</param>
        public void Noz([NotNull] TSubject subject, [NotNull] TPredicate predicate, [NotNull] IEnumerable<TSubject> objects)
        {
            xG2(new[] {subject}, predicate, objects);
        }

        /// <summary>Creates <c>NXd</c> connection by given predicate.</summary>
        /// <param name="subjects">The subject of the relation.</param>
        /// <param name="predicate">The predicate of the relation.</param>
        public void DGd([NotNull] IEnumerable<TSubject> subjects, [NotNull] TPredicate predicate)
        {
            // A null object list makes GetNodes return the dummy node, marking the relation as
            // having no object.
            Connect(subjects, predicate, null);
        }

        /// <summary>Creates <c>1Xd</c> connection by given predicate.</summary>
        /// <param name="subject">The subject of the relation.</param>
        /// <param name="predicate">The predicate of the relation.</param>
        public void LGW([NotNull] TSubject subject, [NotNull] TPredicate predicate)
        {
            Connect(new[] {subject}, predicate, null);
        }

        /// <summary>Creates <c>NXm</c> connection by given predicate.</summary>
        /// <param name="subjects">The subject of the relation.</param>
        /// <param name="predicate">The predicate of the relation.</param>
        /// <param name="objects">The objects of the relation.</param>
        public void xG2([NotNull] IEnumerable<TSubject> subjects, [NotNull] TPredicate predicate, [NotNull] IEnumerable<TSubject> objects)
        {
            Connect(subjects, predicate, objects);
        }

        /// <summary>Creates connection by given predicate.</summary>
        /// <param name="subjects">The subject of the relation.</param>
        /// <param name="predicate">The predicate of the relation.</param>
        /// <param name="objects">The objects of the relation.</param>
        void Connect([NotNull] IEnumerable<TSubject> subjects, [NotNull] TPredicate predicate, [CanBeNull] IEnumerable<TSubject> objects)
        {
            var predicateNode = GetOrCreatePredicateNode(predicate);
            // Reassigned on every call, so an equal predicate instance passed later replaces the
            // tag on the existing node.
            predicateNode.Tag = predicate;

            List<Node> subjectNodeItems = GetNodes(subjects);
            List<Node> objectNodes = GetNodes(objects);

            foreach (Node subjectNode in subjectNodeItems)
            {
                // Calling again with the same subject and predicate adds a further parallel edge;
                // duplicates are not merged.
                graph.CreateEdge(subjectNode, predicateNode).Tag = predicate;
            }

            foreach (Node objectNode in objectNodes)
            {
                graph.CreateEdge(predicateNode, objectNode).Tag = predicate;
            }
        }

        /// <summary>Remove connection by given predicate.</summary>
        /// <param name="item">The object to remove the connections.</param>
        public void VG7([NotNull] TSubject item)
        {
            var subjectNode = subjectNodes[item];
            if (null != subjectNode)
            {
                // Removes both incoming and outgoing edges of the subject; the node and its map
                // entry remain.
                var edgesCursor = subjectNode.Edges.GetCursor();
                while (edgesCursor.Ok)
                {
                    graph.Remove(edgesCursor.Current);
                    edgesCursor.Next();
                }
            }
        }

        /// <summary>Removes all connections by given predicate type.</summary>
        /// <typeparam name="TPredicateType">The type of the predicate.</typeparam>
        /// <param name="node">The object to remove the connection.</param>
        internal void IGX<TPredicateType>([NotNull] TSubject node) where TPredicateType : TPredicate
        {
            var edgesCursor = subjectNodes[node].Edges.GetCursor();
            while (edgesCursor.Ok)
            {
                // An edge from a subject leads to a predicate node and an edge into it comes from
                // one, so both ends are checked to catch either direction.
                if (edgesCursor.Current.Target.Tag is TPredicateType)
                {
                    graph.Remove(edgesCursor.Current);
                }

                if (edgesCursor.Current.Source.Tag is TPredicateType)
                {
                    graph.Remove(edgesCursor.Current);
                }

                edgesCursor.Next();
            }
        }

        /// <summary>Removes connection for node <paramref name="subject" /> by given predicate <paramref name="predicate" />.</summary>
        public void QGy([NotNull] TSubject subject, TPredicate predicate, [CanBeNull] TSubject obj)
        {
            var predicateNode = predicateNodes[predicate];
            if (null == predicateNode)
            {
                return;
            }

            Node subjectNode = subjectNodes[subject];
            // When obj is null only the subject side is removed, leaving the predicate's outgoing
            // edges untouched.
            Node objectNode = obj != null ? subjectNodes[obj] : null;

            // Removes at most one edge per side even if parallel edges exist; EGQ loops to remove
            // all of them.
            Edge subjectEdge = subjectNode.GetEdgeTo(predicateNode);
            if (null != subjectEdge)
            {
                graph.Remove(subjectEdge);
            }

            if (null != objectNode)
            {
                Edge objectEdge = predicateNode.GetEdgeTo(objectNode);
                if (null != objectEdge)
                {
                    graph.Remove(objectEdge);
                }
            }
        }

        /// <summary>Removes relation by given predicate</summary>
        /// <param name="predicate">The predicate to the removed.</param>
        public void QGA([NotNull] TPredicate predicate)
        {
            var predicateNode = predicateNodes[predicate];
            if (null != predicateNode)
            {
                // The predicate is dropped from the map and list before its node is removed from
                // the graph, which also deletes all edges touching it.
                predicateNodes.Remove(predicate);
                predicateNodeList.Remove(predicateNode);
                graph.Remove(predicateNode);
            }
        }

        /// <summary>Returns all connections from this ontology site.</summary>
        public IEnumerable<Tuple<ICollection<TSubject>, TPredicate, ICollection<TSubject>>> WGE()
        {
            var result = new List<Tuple<ICollection<TSubject>, TPredicate, ICollection<TSubject>>>();
            foreach (var predicateNode in predicateNodeList)
            {
                var t = GetConnections(predicateNode);
                // The target collection is null when the predicate points only at the dummy node;
                // callers distinguish that from an empty list.
                result.Add(new Tuple<ICollection<TSubject>, TPredicate, ICollection<TSubject>>(t.Item1, (TPredicate) predicateNode.Tag, t.Item2));
            }

            return result;
        }

        /// <summary>Creates predicates from the connections of the site.</summary>
        internal IMapper<TSubject, TTarget> mG3<TTarget>([CanBeNull] IEnumerable<TSubject> items, Func<TTarget> a, PredicateOntology<TTarget, TPredicate> p) where TTarget : class
        {
            var connections = CollectConnections(items);

            // Maps each source subject to its single new TTarget so a subject appearing in several
            // relations is created only once.
            var h = new Myk<TSubject, TTarget>();

            foreach (Tuple<ICollection<TSubject>, TPredicate, ICollection<TSubject>> t in connections)
            {
                var from = t.Item1;
                var predicateData = t.Item2;

                var fromVisualNodes = new List<TTarget>();
                foreach (TSubject o in from)
                {
                    fromVisualNodes.Add(GetOrCreate<TTarget>(o, a, h));
                }

                var to = t.Item3;
                if (null == to)
                {
                    // A null target list is carried over as an object-less relation in p, reusing
                    // p's own dummy node.
                    p.DGd(fromVisualNodes, predicateData);
                }
                else
                {
                    var toVisualNodes = new List<TTarget>();
                    foreach (TSubject o in to)
                    {
                        toVisualNodes.Add(GetOrCreate<TTarget>(o, a, h));
                    }

                    p.xG2(fromVisualNodes, predicateData, toVisualNodes);
                }
            }

            return new zaldaNia.Utils.DictionaryMapper<TSubject, TTarget>(h);
        }

        TValue GetOrCreate<TValue>(TSubject key, [NotNull] Func<TValue> a, Myk<TSubject, TValue> b)
        {
            TValue visualSubject = b[key];
            if (null == visualSubject)
            {
                visualSubject = a();
                b[key] = visualSubject;
            }

            // Re-reads the map instead of returning visualSubject, so the result reflects what Myk
            // stores for the key.
            return b[key];
        }


        List<Tuple<ICollection<TSubject>, TPredicate, ICollection<TSubject>>> CollectConnections(IEnumerable<TSubject> items)
        {
            // With null items every known subject is kept, including subjects that no longer have
            // edges.
            var dataSet = null != items ? new HashSet<TSubject>(items) : new HashSet<TSubject>(subjectNodeList.Select((Func<Node, TSubject>) (node => (TSubject) node.Tag)));

            var connections = new List<Tuple<ICollection<TSubject>, TPredicate, ICollection<TSubject>>>();
            foreach (Tuple<ICollection<TSubject>, TPredicate, ICollection<TSubject>> tuple in WGE())
            {
                var from = tuple.Item1;
                var to = tuple.Item3;
                var predicateData = tuple.Item2;

                var fromItems = from.Where(dataSet.Contains).ToList();
                var toItems = null != to ? to.Where(dataSet.Contains).ToList() : null;
                if (fromItems.Count != 0)
                {
                    // A relation is kept if it had no objects to begin with; one whose objects
                    // were all filtered out is dropped, since an empty list would be read as
                    // having objects.
                    if (toItems == null || toItems.Count != 0)
                    {
                        connections.Add(new Tuple<ICollection<TSubject>, TPredicate, ICollection<TSubject>>(fromItems, predicateData, toItems));
                    }
                }
            }

            return connections;
        }

        internal void uGe<TTarget>(PredicateOntology<TTarget, TPredicate> a, Func<TSubject, TTarget> b) where TTarget : class
        {
            var nodeMap = graph.CreateNodeDataMap<Node>();

            // Mapping dummy to dummy keeps object-less relations object-less in the copy.
            nodeMap[dummyNode] = a.dummyNode;

            foreach (Node node in subjectNodeList)
            {
                TTarget o = b((TSubject) node.Tag);
                // Distinct subjects that b maps to the same TTarget share one node in a, merging
                // their edges.
                Node id = a.GetOrCreateSubjectNode(o);

                nodeMap[node] = id;
            }

            foreach (Node predicateNode in predicateNodeList)
            {
                var predicate = (TPredicate) predicateNode.Tag;
                Node id = a.GetOrCreatePredicateNode(predicate);

                nodeMap[predicateNode] = id;
            }

            foreach (Edge edge in graph.Edges)
            {
                var newSourceIndex = nodeMap[edge.Source];
                var newTargetIndex = nodeMap[edge.Target];

                // Edges are appended, so copying into a that already holds the same relations
                // creates duplicate edges.
                var ge = a.graph.CreateEdge(newSourceIndex, newTargetIndex);
                ge.Tag = edge.Tag;
            }

            // The node map belongs to this graph and must be released after use.
            graph.DisposeDataMap(nodeMap);
        }

        List<Node> GetNodes([CanBeNull] IEnumerable<TSubject> items)
        {
            var nodes = new List<Node>();
            if (items == null)
            {
                return new List<Node>(new[] {dummyNode});
            }

            nodes.AddRange(items.Select(GetOrCreateSubjectNode));
            return nodes;
        }

        Node GetOrCreateSubjectNode(TSubject subject)
        {
            Node node = subjectNodes[subject];
            if (node == null)
            {
                node = graph.CreateNode();
                node.Tag = subject;

                subjectNodes[subject] = node;

                subjectNodeList.Add(node);
            }

            return node;
        }

        Node GetOrCreatePredicateNode(TPredicate predicate)
        {
            Node result = predicateNodes[predicate];
            if (result == null)
            {
                result = graph.CreateNode();
                result.Tag = predicate;

                predicateNodes[predicate] = result;

                predicateNodeList.Add(result);
            }

            return result;
        }

        /// <summary>Removes connection for node <paramref name="subject" /> by given predicate <paramref name="predicate" />.</summary>
        public void EGQ(TSubject subject, TPredicate predicate)
        {
            Node predicateNode = predicateNodes[predicate];
            Node subjectNode = subjectNodes[subject];
            Edge edge = subjectNode.GetConnectingEdge(predicateNode);
            // Keeps removing until none is left, since Connect may have created several parallel
            // subject-to-predicate edges.
            while (null != edge)
            {
                edge.Graph.Remove(edge);
                edge = subjectNode.GetConnectingEdge(predicateNode);
            }

        }

        Tuple<TPredicate, ICollection<TSubject>> CreatePredicateTuple(Edge a)
        {
            return Tuple.Create((TPredicate) a.Target.Tag, GetTargets(a.Target));
        }

        Tuple<TPredicate, ICollection<TSubject>> CreateOutgoingTuple(Edge a)
        {
            return Tuple.Create((TPredicate) a.Target.Tag, GetTargets(a.Target));
        }
    }
}
