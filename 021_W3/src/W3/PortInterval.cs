// PortInterval is the other version's name of the port interval NumberLineInterval (start, end and the two
// excluded-end flags); GridPortSupport and GridAssigner use it under this name.
global using PortInterval = W3.NumberLineInterval;
