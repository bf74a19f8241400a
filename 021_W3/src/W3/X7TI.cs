// X7TI is the other version's name of PortChunk (PortDistribution.cs: a run of ports on one node side, with the
// same factories); its callers are joined to it here.
global using X7TI = W3.PortChunk;
