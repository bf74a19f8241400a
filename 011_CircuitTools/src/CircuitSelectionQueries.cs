internal sealed class CircuitSelectionQueries
{
}
