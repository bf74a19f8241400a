// BasicAssigner is the other version's name of PortAllocatorBase (W3.tgze.cs: spreads a node
// side's port chunks over an interval); GridAssigner derives from it through this name.
global using BasicAssigner = W3.PortAllocatorBase;
