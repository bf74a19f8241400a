using Autodesk.AutoCAD.DatabaseServices;

namespace CircuitTools
{
	/// <summary>
	/// Gives a newly placed block reference the attributes its block definition declares.
	/// </summary>
	internal static class BlockReferenceSetup
	{
		/// <summary>
		/// Adds one attribute reference for each non-constant attribute definition of the block,
		/// placed by the reference's transform and holding the definition's default text.
		/// </summary>
		internal static void ApplyBlockAttributes(ref BlockTableRecord blockDefinition, Transaction tr, ref BlockReference blockReference)
		{
			foreach (ObjectId id in blockDefinition)
			{
				if (tr.GetObject(id, OpenMode.ForRead) is not AttributeDefinition definition || definition.Constant)
					continue;
				var attribute = new AttributeReference();
				attribute.SetAttributeFromBlock(definition, blockReference.BlockTransform);
				blockReference.AttributeCollection.AppendAttribute(attribute);
				tr.AddNewlyCreatedDBObject(attribute, true);
			}
		}

		/// <summary>
		/// Gives a newly placed block reference the device data its block definition carries (the
		/// device it was loaded for), so later runs can match the reference with ReadDeviceData.
		/// </summary>
		internal static void SetDeviceId(ref BlockTableRecord blockDefinition, Transaction tr, ref BlockReference blockReference)
		{
			if (PatternCache.TryGetDeviceId(PatternCache.ReadDeviceData(blockDefinition, tr), out System.Guid deviceId))
				PatternCache.WriteDeviceData(blockReference, tr, deviceId);
		}
	}
}
