/// <summary>
/// Has no state; constructing it does nothing.
/// </summary>
internal sealed class SheetReports
{
    public SheetReports()
    {
    }
}
