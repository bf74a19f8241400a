/*
 * Record keyed by DrawingId and EntityHandle, carrying an optional previous key, an estimate, an
 * order and a done flag; equality and hashing use only the key.
 */
namespace jalnenex.workingdb
{
    public class NodeMap
    {
        public Guid DrawingId { get; set; }
        public string EntityHandle { get; set; }
        public decimal Estimate { get; set; }
        public Guid? PreviousDrawingId { get; set; }
        public string? PreviousEntityHandle { get; set; }
        public int? NodeOrder { get; set; }
        public bool Done { get; set; }

        public override bool Equals(object? obj)
        {
            if (obj is not NodeMap other) return false;
            if (!object.Equals(DrawingId, other.DrawingId)) return false;
            if (!object.Equals(EntityHandle, other.EntityHandle)) return false;
            return true;
        }

        public override int GetHashCode()
        {
            // Combine DrawingId and EntityHandle in a stable way
            return (91 + DrawingId.GetHashCode()) * 7 + EntityHandle.GetHashCode();
        }
    }
}
