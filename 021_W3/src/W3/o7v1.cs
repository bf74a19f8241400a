// o7v1 is the other version's name of PortDistribution (PortDistribution.cs: the port chunks of one node side);
// its callers are joined to it here.
global using o7v1 = W3.PortDistribution;
