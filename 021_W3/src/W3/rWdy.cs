// rWdy is the other version's name of ComponentTerminals (a series-parallel component's kind and
// its two terminal nodes); its callers are joined to it here.
global using rWdy = W3.ComponentTerminals;
