namespace W3
{
    internal interface F2B5
    {
        /// <summary>
        /// The owner-changed object is passed with both the old and the new AxisSegments location.
        /// </summary>
        void vNiU(OrthogonalRepresentation ownerChangedObject, AxisSegments oldLocation, AxisSegments newLocation);
    }
}
