internal sealed class CircuitReportBuilder2
{
    /// <summary>
    /// Takes no arguments and sets no state.
    /// </summary>
    public CircuitReportBuilder2()
    {
    }
}
