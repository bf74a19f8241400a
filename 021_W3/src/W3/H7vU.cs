// H7vU is the other version's name of SidePortDistribution (PortDistribution.cs: the port distribution of one node
// side, built from its edges and interval); its callers are joined to it here.
global using H7vU = W3.SidePortDistribution;
