// Namespace that callers import; it holds no types of its own.
namespace W3.YWA8
{
}
