/// <summary>
/// Stands for a hidden-string table of the commands (its texts are not decoded): each constant is a
/// placeholder made from its own name. They are constants because the commands switch on them.
/// </summary>
internal static class ln
{
    public const string STR_55 = "STR_55";
    public const string STR_349 = "STR_349";
    public const string STR_403 = "STR_403";
    public const string STR_406 = "STR_406";
    public const string STR_416 = "STR_416";
    public const string STR_421 = "STR_421";
    public const string STR_422 = "STR_422";
    public const string STR_469 = "STR_469";
    public const string STR_503 = "STR_503";
    public const string STR_511 = "STR_511";
    public const string STR_520 = "STR_520";
    public const string STR_524 = "STR_524";
    public const string STR_525 = "STR_525";
    public const string STR_527 = "STR_527";
    public const string STR_581 = "STR_581";
    public const string STR_585 = "STR_585";
    public const string STR_586 = "STR_586";
    public const string STR_587 = "STR_587";
    public const string STR_588 = "STR_588";
    public const string STR_589 = "STR_589";
    public const string STR_591 = "STR_591";
    public const string STR_592 = "STR_592";
    public const string STR_593 = "STR_593";
    public const string STR_594 = "STR_594";
    public const string STR_595 = "STR_595";
    public const string STR_596 = "STR_596";
    public const string STR_597 = "STR_597";
    public const string STR_598 = "STR_598";
    public const string STR_599 = "STR_599";
    public const string STR_600 = "STR_600";
    public const string STR_601 = "STR_601";
}
