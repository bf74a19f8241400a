// g7U3 is the other version's name of EdgeLabelGroup (the labels of one edge end arranged beside its
// node, registered with HierarchicalEdgeLabelHandler); its callers are joined to it here.
global using g7U3 = W3.EdgeLabelGroup;
