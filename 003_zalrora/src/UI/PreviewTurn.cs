using System;

namespace zalrora.UI
{
    /// <summary>
    /// An in-flight PREVIEW turn for a destructive command — the tool that goes
    /// with a <see cref="PreviewOffer"/>. It holds the routing key of the
    /// candidate the turn settled on and the callback that turns the preview's
    /// result into the Apply/Cancel offer.
    /// </summary>
    public sealed class PreviewTurn
    {
        /// <summary>Preview-family routing key of the candidate the turn settled on.</summary>
        public string Key { get; }

        /// <summary>
        /// Turns the preview's result into the Apply/Cancel offer shown to the user.
        /// </summary>
        public Action<PreviewOffer> Offer { get; }

        /// <summary>
        /// How to preview each offered command for the riser-elevation recount;
        /// null when the tool has no such preview.
        /// </summary>
        public Action<RiserPreviewOffer>? RiserPreview { get; init; }

        /// <summary>
        /// Key and Offer are fixed here; RiserPreview can only be set in an initializer and stays
        /// null otherwise.
        /// </summary>
        public PreviewTurn(string key, Action<PreviewOffer> offer)
        {
            Key = key;
            Offer = offer;
        }
    }
}
