/*
 * Defines the reopen Plan and the outcomes of binding an engine. The plan holds the palette Guid,
 * an optional text id, whether that id is kept, an optional banner and whether the server holds
 * the history.
 */
using AlriMex.Assistant.Contract;
using SytaRa.Assistant.History;

namespace zalrora.UI;

public static partial class AssistantReopenLogic
{
    public sealed class Plan(Guid paletteId, string? textId, bool keepsOwnId, string? banner, bool serverHoldsHistory = false)
    {
        public Guid PaletteId { get; } = paletteId;

        public string? TextId { get; } = textId;

        public bool KeepsOwnId { get; } = keepsOwnId;

        public string? Banner { get; } = banner;

        public bool ServerHoldsHistory { get; } = serverHoldsHistory;

        /// <summary>
        /// When the plan does not keep its own id, the text id is ignored and the server id comes
        /// from the palette Guid.
        /// </summary>
        public string ServerId => AssistantReopenLogic.ServerId(PaletteId, KeepsOwnId ? TextId : null);
    }

    public enum EngineBind
    {
        Unsupported,

        Bound,

        BoundReopened,

        BoundReopenedUnsupported
    }
}
