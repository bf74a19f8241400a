/*
 * Holds an input node label's id; the copy constructor reuses another record's id, so both resolve
 * to one label.
 */
namespace zaldaNia.Layout.Multipage {
    internal sealed class MultiPageNodeLabelInfo {
        private readonly object labelId;
        internal MultiPageNodeLabelInfo(object labelId) {
            this.labelId = labelId;
        }
        internal MultiPageNodeLabelInfo(MultiPageNodeLabelInfo other) : this(other.GetLabelId()) {
        }
        internal object GetLabelId() { return labelId; }
    }
}
