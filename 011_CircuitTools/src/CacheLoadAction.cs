/// <summary>
/// Four choices numbered 0 to 3; explicit values keep each number fixed if members are reordered.
/// </summary>
internal enum CacheLoadAction
{
    Nothing = 0,
    Load = 1,
    Reload = 2,
    LeaveAlone = 3,
}
