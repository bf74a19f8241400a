/*
 * Mutable data row for one panel device, keyed by a Guid Id; every text property starts null until
 * assigned.
 */
using System;

namespace SytaRa
{
	public class PanelDeviceRow
	{
		public System.Guid Id { get; set; }
		public string Panel { get; set; }
		public string CircuitName { get; set; }
		public string PartNumber { get; set; }
		public string ManufacturerName { get; set; }
		public string Address { get; set; }
		public string Zone { get; set; }
		public string Location { get; set; }
		public string Category { get; set; }
	}
}
