/*
 * Collects per-node organic scope settings and group node policies. In Apply it turns them into
 * mappers loaded under the OrganicLayout scope and group-policy keys. The getters create their
 * collections on first read, so merely reading a property changes what Apply sees.
 */
using zaldaNia.Utils;

namespace zaldaNia.Layout.Organic
{
    public sealed class OrganicScopeData<TNode> where TNode : class
    {
        private ItemMapping<TNode, GroupNodeHandlingPolicy> groupNodeHandlingPolicies;

        private ItemMapping<TNode, OrganicScope?> scopeModes;

        private ItemCollection<TNode> nodes;

        [zaldaNia.Annotations.NotNull]
        public ItemMapping<TNode, GroupNodeHandlingPolicy> GroupNodeHandlingPolicies
        {
            get
            {
                return groupNodeHandlingPolicies ?? (groupNodeHandlingPolicies = new ItemMapping<TNode, GroupNodeHandlingPolicy>(GroupNodeHandlingPolicy.Free));
            }
            set
            {
                groupNodeHandlingPolicies = value;
            }
        }

        [zaldaNia.Annotations.NotNull]
        public ItemMapping<TNode, OrganicScope?> ScopeModes
        {
            get
            {
                return scopeModes ?? (scopeModes = new ItemMapping<TNode, OrganicScope?>(default(OrganicScope?)));
            }
            set
            {
                scopeModes = value;
            }
        }

        [zaldaNia.Annotations.NotNull]
        public ItemCollection<TNode> Nodes
        {
            get
            {
                return nodes ?? (nodes = new ItemCollection<TNode>());
            }
            set
            {
                nodes = value;
            }
        }

        public OrganicScopeData()
        {
        }

        internal void Apply<TEdge, TNodeLabel, TEdgeLabel>(zaldaNia.Layout.GraphAdapterImp246Generic<TNode, TEdge, TNodeLabel, TEdgeLabel> layoutData)
            where TEdge : class where TNodeLabel : class where TEdgeLabel : class
        {
            // Each mapping is null when its property was never read or assigned.
            IMapper<TNode, bool> selectedNodes = nodes?.CreateMapping();
            IMapper<TNode, OrganicScope?> scopes = scopeModes?.CreateMapping();
            // With neither set, every node is Affected.
            if (selectedNodes == null && scopes == null)
            {
                LayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel>.LoadData<OrganicScope>(layoutData, OrganicLayout.ScopeDataKey,
                    Mappers.FromConstant<TNode, OrganicScope>(OrganicScope.Affected));
            }
            else
            {
                // For each node an explicit ScopeModes value wins. Otherwise membership in Nodes
                // gives Affected, and every other node gives Fixed, which includes all nodes when
                // Nodes was never set.
                IMapper<TNode, OrganicScope> scopeMapper = Mappers.FromDelegate<TNode, OrganicScope>(node =>
                {
                    OrganicScope? scope = scopes?[node];
                    if (scope.HasValue)
                    {
                        return scope.Value;
                    }

                    if (!(selectedNodes?[node] ?? false))
                    {
                        return OrganicScope.Fixed;
                    }

                    return OrganicScope.Affected;
                }, null);
                LayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel>.LoadData<OrganicScope>(layoutData, OrganicLayout.ScopeDataKey, scopeMapper);
            }

            // When GroupNodeHandlingPolicies was never read or assigned, null is passed here
            // instead of a mapping that defaults to Free.
            LayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel>.LoadData<GroupNodeHandlingPolicy>(layoutData,
                OrganicLayout.GroupNodeHandlingPolicyDataKey, groupNodeHandlingPolicies?.CreateMapping());
        }
    }
}
