using System;
using System.Collections.Generic;

namespace jalnenex.workingdb
{
	public class ProductLine
	{
		/// <summary>
		/// This is the id of the product line. 
		/// </summary>
		public Guid ProductLineGuid { get; set; }
		/// <summary>
		/// Nullable int alongside the Guid key; rows may lack it.
		/// </summary>
		public int? ProductLineId { get; set; }
		/// <summary>
		/// This is here to allow the user to name the product line the way the want it.
		/// </summary>
		public string ProductLineName { get; set; }
		public virtual IList<DeviceTable> DeviceTables { get; set; }
		public ProductLine()
		{
			// Starts empty so callers can add devices without a null check.
			DeviceTables = new List<DeviceTable>();
		}
	}
}
