namespace W3
{
    internal interface IListenablePartition
    {
        /// <summary>
        /// The first method takes a listener and the second takes one to undo it; both are
        /// annotated as not null.
        /// </summary>
        void ENGD([zaldaNia.Annotations.NotNull] IPartitionCellListener listener);
        void hNGj([zaldaNia.Annotations.NotNull] IPartitionCellListener listener);
    }
}
