/*
 * Registers and unregisters IPartitionCellListener instances, with each listener argument
 * annotated NotNull.
 */
namespace W3
{
    internal interface IListenablePartition
    {
        void AddListener([zaldaNia.Annotations.NotNull] IPartitionCellListener listener);
        void RemoveListener([zaldaNia.Annotations.NotNull] IPartitionCellListener listener);
    }
}
