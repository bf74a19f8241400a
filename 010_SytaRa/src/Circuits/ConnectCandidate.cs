namespace SytaRa.Circuits
{
    /// <summary>
    /// One row in the connect picker list. The user chooses a device type; the
    /// actual part connected is the optional assembly configuration chosen below it.
    /// </summary>
    public sealed class ConnectCandidate
    {
        /// <summary>Device Type identity selected by the user.</summary>
        public Guid DeviceTypeId { get; init; }

        /// <summary>Device Limit id used when materializing this Type.</summary>
        public Guid? LimitId { get; init; }

        /// <summary>Type id used when materializing this Type.</summary>
        public Guid? TypeId { get; init; }

        /// <summary>Optional assembly configuration id representing the actual part connected.</summary>
        public Guid? AssemblyConfigurationId { get; init; }

        /// <summary>The row's card name (e.g. "SIGA-SD" or "SIGA-I").</summary>
        public string CardName { get; init; } = string.Empty;

        /// <summary>The row's part-number-like value.</summary>
        public string PartNo { get; init; } = string.Empty;

        /// <summary>The catalog grouping (e.g. electronics, detectors, EBI).</summary>
        public string SelectionGroup { get; init; } = string.Empty;

        /// <summary>Human-readable device description for the row.</summary>
        public string Description { get; init; } = string.Empty;

        /// <summary>Required alarm current for this device type (mA). Lets the connect
        /// engine tell a same-type device apart from one of a different type.</summary>
        public decimal ReqdAlarmCurrent { get; init; }

        /// <summary>True for SIGA-II and SIGA-II Short candidates (flags the common-type card).</summary>
        public bool IsCommonType { get; init; }

        /// <summary>
        /// True when this device is already used on another circuit in the project.
        /// A candidate in use is shown but cannot be selected (one device, one
        /// circuit card). When false the row is freely selectable.
        /// </summary>
        public bool InUse { get; init; }

        /// <summary>
        /// The display name of the circuit that already uses this device (e.g.
        /// "SC-1"); empty when <see cref="InUse"/> is false.
        /// </summary>
        public string InUseBy { get; init; } = string.Empty;

        /// <summary>The FireCAD type name for the candidate (e.g. "Addressable Device Connect").</summary>
        public string TypeName { get; init; } = string.Empty;

        /// <summary>False when <see cref="InUse"/> — used to disable the row.</summary>
        public bool IsSelectable => !InUse;

        /// <summary>True when the device is in use elsewhere, so connecting it needs the user's acknowledgment.</summary>
        public bool RequiresAcknowledgment => InUse;

        /// <summary>
        /// The single line shown for this candidate, with any in-use circuit
        /// appended as a suffix, e.g. "[CARD] DESC (SELECTIONGROUP) (In use by SC-1)".
        /// Empty segments are omitted.
        /// </summary>
        public string DisplayName
        {
            // Example: CardName "SIGA-SD", Description "Smoke", SelectionGroup "detectors",
            // InUseBy "SC-1" gives "[SIGA-SD] Smoke (detectors) (In use by SC-1)".
            get
            {
                // Blank segments become empty so no stray brackets or parentheses appear.
                string right = string.IsNullOrWhiteSpace(CardName) ? string.Empty : ($" [{CardName}] ");
                string noNumbers = string.IsNullOrWhiteSpace(Description) ? string.Empty : Description;
                string group = string.IsNullOrWhiteSpace(SelectionGroup) ? string.Empty : $" ({SelectionGroup})";
                // An in-use row with no circuit name still shows a generic suffix.
                string inUse = InUse
                    ? string.IsNullOrWhiteSpace(InUseBy)
                        ? " (In use)"
                        : $" (In use by {InUseBy})"
                    : string.Empty;

                // Trim drops the leading space of the card segment and the trailing space left
                // when later segments are empty.
                return (right + noNumbers + group + inUse).Trim();
            }
        }
    }
}
