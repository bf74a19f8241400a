// The namespaces that files name in their usings (zaldaNia.Algorithms and its Util and Geometry parts); no type of them is called yet.
namespace zaldaNia.Algorithms { }
namespace zaldaNia.Algorithms.Util { }
namespace zaldaNia.Algorithms.Geometry { }
