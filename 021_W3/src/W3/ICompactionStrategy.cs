namespace W3
{
    internal interface ICompactionStrategy
    {
        /// <summary>
        /// The owner-changed object is passed with both the old and the new AxisSegments location.
        /// </summary>
        void vNiU(OrthogonalRepresentation ownerChangedObject, AxisSegments oldLocation, AxisSegments newLocation);
    }
}
