using System.Linq;
using AlriMex.Assistant.Contract;

namespace zalrora.UI
{
    /// <summary>
    /// One agent mutation shown in the DISPLAY as a card with Apply and
    /// Discard buttons: the state machine. Apply moves the card to Applying
    /// and waits for the outcome; Discard merely settles the card. A card
    /// that is still Pending can be expired with a reason.
    /// </summary>
    public sealed class PreviewCard
    {
        private readonly string id;
        private readonly string tool;
        private readonly string summary;
        private readonly string drawingName;
        private readonly string turnKey;
        /// <summary>
        /// Every card starts Pending; only BeginApply, Discard and Expire may leave Pending, and
        /// only Complete may leave Applying.
        /// </summary>
        private PreviewCardState state = PreviewCardState.Pending;
        /// <summary>
        /// Null until CommitNote records a delivered note, so a card that is new but already
        /// settled still differs from Told and gets reported once.
        /// </summary>
        private PreviewCardState? told;

        public PreviewCard(string id, string tool, string summary,
            string drawingName, string turnKey)
        {
            this.id = id;
            this.tool = tool;
            this.summary = summary;
            this.drawingName = drawingName;
            this.turnKey = turnKey;
        }

        /// <summary>
        /// Creates a display card from one agent offer.
        /// </summary>
        public PreviewCard(PreviewOffer offer)
            : this(offer.Id, offer.Tool, offer.Summary, offer.DrawingName, offer.TurnKey)
        {
        }

        public string Id { get { return id; } }
        public string Tool { get { return tool; } }
        public string Summary { get { return summary; } }

        /// <summary>
        /// The target drawing's name.
        /// </summary>
        public string DrawingName { get { return drawingName; } }
        public string TurnKey { get { return turnKey; } }
        public PreviewCardState State { get { return state; } }

        /// <summary>
        /// Why an Expired card expired; set together with the Expired state.
        /// </summary>
        public PreviewExpiry Expiry { get; private set; } = PreviewExpiry.None;

        /// <summary>
        /// The outcome text reported when the card settled.
        /// </summary>
        public string Text { get; private set; }

        /// <summary>
        /// Why Apply was refused while the card stays Pending (the open
        /// drawing was the wrong one).
        /// </summary>
        public string Message { get; private set; }

        /// <summary>The state last reported to the agent.</summary>
        internal PreviewCardState? Told { get { return told; } set { told = value; } }

        /// <summary>Pending => Applying; called when the resume turn starts.
        /// </summary>
        public bool BeginApply()
        {
            // Refusing anything but Pending makes a second Apply click, or an Apply after Discard
            // or Expire, a no-op that returns false.
            if (State != PreviewCardState.Pending)
            {
                return false;
            }
            else
            {
                state = PreviewCardState.Applying;
                // Clears a WrongDrawing message left from an earlier attempt so it does not show
                // again after a retry settles.
                Message = null;

                return true;
            }
        }

        /// <summary>
        /// Applying => the outcome's state. A WrongDrawing outcome is
        /// recoverable - back to Pending with the message (the user switches
        /// the drawing and retries).
        /// </summary>
        public bool Complete(PreviewOutcome outcome)
        {
            // An outcome that arrives after the card has left Applying, for example a duplicate,
            // is ignored and leaves state, Text and Expiry untouched.
            if (State != PreviewCardState.Applying)
            {
                return false;
            }
            else
            {
                switch (outcome.Kind)
                {
                    case PreviewOutcomeKind.Applied:
                        state = PreviewCardState.Applied;
                        Text = outcome.Text;

                        break;

                    case PreviewOutcomeKind.Failed:
                        state = PreviewCardState.Failed;
                        Text = outcome.Text;

                        break;

                    case PreviewOutcomeKind.Unknown:
                        state = PreviewCardState.Unknown;
                        Text = outcome.Text;

                        break;

                    case PreviewOutcomeKind.Stopped:
                        state = PreviewCardState.Stopped;
                        Text = outcome.Text;

                        break;

                    // The expiring kinds set Expiry together with the Expired state, so
                    // ExpiredText and NoteReason always see a reason that matches.
                    case PreviewOutcomeKind.DrawingChanged:
                        state = PreviewCardState.Expired;
                        Expiry = PreviewExpiry.DrawingChanged;
                        Text = outcome.Text;

                        break;

                    case PreviewOutcomeKind.Gone:
                        state = PreviewCardState.Expired;
                        Expiry = PreviewExpiry.Gone;
                        Text = outcome.Text;

                        break;

                    case PreviewOutcomeKind.TooOld:
                        state = PreviewCardState.Expired;
                        Expiry = PreviewExpiry.TooOld;
                        Text = outcome.Text;

                        break;

                    // The only outcome that does not settle the card: it returns to Pending with
                    // Text unchanged, so Apply can be tried again.
                    case PreviewOutcomeKind.WrongDrawing:
                        state = PreviewCardState.Pending;
                        Message = outcome.Text;

                        break;

                    // An unrecognised kind leaves the card in Applying, so AnyApplying stays true
                    // until a later Complete call settles it.
                    default:
                        return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Pending => Discarded. False on any other state (a second Click, the
        /// mirror of BeginApply).
        /// </summary>
        public bool Discard()
        {
            if (State != PreviewCardState.Pending)
            {
                return false;
            }
            else
            {
                state = PreviewCardState.Discarded;
                Message = null;

                return true;
            }
        }

        /// <summary>
        /// Pending => Expired with the given reason; any other state stays.
        /// </summary>
        public bool Expire(PreviewExpiry reason)
        {
            // Settled and Applying cards keep their state, so the bulk expiries in PreviewCardSet
            // pass over them and report only the cards that really changed.
            if (State != PreviewCardState.Pending)
            {
                return false;
            }
            else
            {
                state = PreviewCardState.Expired;
                Expiry = reason;
                Message = null;

                return true;
            }
        }

        /// <summary>
        /// True for every state other than Pending and Applying.
        /// </summary>
        public bool IsSettled
        {
            get
            {
                // The local copy shadows the field, so both checks read the same value.
                PreviewCardState state = State;

                return state != PreviewCardState.Pending
                    && state != PreviewCardState.Applying;
            }
        }
    }
}
