namespace W3
{
				/// <summary>
				/// The signature matches ICompactionStrategy.vNiU but the method has a different name.
				/// </summary>
				internal interface F2By
    {
        void kNDd(OrthogonalRepresentation ownerChangedObject, AxisSegments oldLocation, AxisSegments newLocation);
    }
}
