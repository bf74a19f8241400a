/*
 * Plain data holders for a device placed in a drawing, keyed by drawing id plus entity handle,
 * with helpers that turn stored fields into display text; EntityInfo ties such a drawing entity to
 * its device id.
 */
using jalnenex.workingdb;
using SytaRa;


namespace BelveTix.Data.Interfaces
{
    public class DeviceLocationInfo
    {
        public Guid DrawingId { get; set; }
        public string EntityHandle { get; set; } = string.Empty;
        public string? PartNo { get; set; }
        public string? DeviceLabel { get; set; }
        public string? DefaultLayer { get; set; }
        public string? Description { get; set; }
        public decimal LocX { get; set; }
        public decimal LocY { get; set; }
        public string? LocationDescription { get; set; }
        public bool IsAddressable { get; set; }

        public string GetDisplayLabel()
        {
            // Falls back from label to layer to description; a label "DYN:FACP\n1" shows as "FACP
            // 1" because the prefix is stripped and line breaks become spaces.
            if (!string.IsNullOrWhiteSpace(DeviceLabel)) return DeviceLabel.Replace("DYN:", string.Empty).Replace('\n', ' ');
            if (!string.IsNullOrWhiteSpace(DefaultLayer)) return DefaultLayer;
            if (!string.IsNullOrWhiteSpace(Description)) return Description;
            return "Unknown Device";
        }

        /// <summary>
        /// Keeps up to two decimals and drops trailing zeros, so LocX 12.50 and LocY 3 give "(12.5,
        /// 3)".
        /// </summary>
        public string GetCoordinatesDisplay() => $"({LocX:0.##}, {LocY:0.##})";

        public bool HasMissingLocation => string.IsNullOrWhiteSpace(LocationDescription);
    }



    public class EntityInfo
    {
        public Guid DrawingId { get; set; }
        public string EntityHandle { get; set; } = string.Empty;
        public Guid DeviceId { get; set; }


    }
}
