// tgze is the other version's name of PortAllocatorBase (PortAllocatorBase.cs: spreads a node side's port
// chunks over an interval); its callers are joined to it here.
global using tgze = W3.PortAllocatorBase;
