// J7wK is the other version's name of PortAlignmentCoordinator (the port alignment support of the
// hierarchical port assigner); its callers are joined to it here.
global using J7wK = zaldaNia.Layout.Hierarchical.Sequence.Planar.PortAlignmentCoordinator;
