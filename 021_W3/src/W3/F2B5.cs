namespace W3
{
    internal interface F2B5
    {
        /// <summary>
        /// The owner-changed object is passed with both the old and the new J267 location.
        /// </summary>
        void vNiU(OrthogonalRepresentation ownerChangedObject, J267 oldLocation, J267 newLocation);
    }
}
