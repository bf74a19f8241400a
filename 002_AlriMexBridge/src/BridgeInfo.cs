namespace AlriMex.Bridge;

/// <summary>
/// The bridge as an MCP server names itself; hosts also find the bridge's tool assembly by it.
/// </summary>
public static class BridgeInfo
{
    public const string Name = "alrimex-bridge";
    public const string Version = "0.3.1";
}
