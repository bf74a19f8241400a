namespace zaldaNia.Layout.Labeling
{
    /// <summary>
    /// The label variable a candidate belongs to; the variable sets itself as owner of each
    /// candidate it is given.
    /// </summary>
    public partial class LabelCandidate
    {
        private W3.LabelVariable owner;

        internal void SetOwner(W3.LabelVariable value)
        {
            owner = value;
        }

        internal W3.LabelVariable GetOwner()
        {
            return owner;
        }

        /// <summary>Whether the candidate belongs to an edge label.</summary>
        internal bool Yg0R()
        {
            return owner is W3.EdgeLabelVariable;
        }

        /// <summary>Whether the candidate belongs to a node label.</summary>
        internal bool Yg0M()
        {
            return owner is W3.NodeLabelVariable;
        }
    }
}
