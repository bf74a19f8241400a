// SelfLoopSupport is the other version's name of H7ao (the hierarchical self-loop support that
// keeps the ports the allocators give self-loops); GridAssigner takes it under this name.
global using SelfLoopSupport = W3.H7ao;
