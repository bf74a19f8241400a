using System;

namespace CircuitTools.WPF_Controls
{
    internal partial class PalleteHelper
    {
        /// <summary>
        /// BusyChanged of the assistant chat page while a pre-check refresh is queued: once the
        /// turn has settled the handler unhooks itself, clears the queue flag and runs the refresh.
        /// </summary>
        private static void OnAssistantBusyChangedForRescan(object sender, EventArgs e)
            {
            var control = sender as zalrora.UI.AssistantChatControl ?? AssistantControl;
            if (control == null || control.IsBusy)
                return;

            control.BusyChanged -= OnAssistantBusyChangedForRescan;
            _precheckRefreshQueued = false;
            Serilog.Log.Information("Design Pre-check refresh: assistant turn settled, refreshing");
            Apply(PrecheckRefreshAction.Now);
            }
    }

    /// <summary>What the pre-check page does after a save.</summary>
    internal static class PrecheckRefreshPolicy
    {
        /// <summary>
        /// Refreshes only when the project asks for it and the palette shows the pre-check page;
        /// a busy chat defers the refresh until its turn settles.
        /// </summary>
        internal static PrecheckRefreshAction RefreshActionAfterSave(bool refreshOnSave, bool paletteVisible, bool precheckActive, bool chatBusy)
        {
            if (!refreshOnSave || !paletteVisible || !precheckActive)
                return PrecheckRefreshAction.None;
            return chatBusy ? PrecheckRefreshAction.AfterTurn : PrecheckRefreshAction.Now;
        }
    }
}
