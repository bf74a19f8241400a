// Namespace that callers import; it holds no types of its own.
namespace zaldaNia.Layout.Orthogonal.Router
{
}
