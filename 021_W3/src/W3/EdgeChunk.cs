// EdgeChunk is the other version's name of PortChunk (_.cs: a run of ports on one node side);
// GridAssigner's batches hold it under this name.
global using EdgeChunk = W3.PortChunk;
