/*
 * Data class for a stored block: its serialized definition, name, images, optional bounding
 * coordinates and compression flag. The constructor sets the coordinates to 0, marks the block as
 * not compressed and gives each of the three DeviceTable collections an empty list.
 */
using System;
using System.Collections.Generic;

namespace jalnenex.workingdb
{
    public class DefaultBlockDefinition
    {
        /// <summary>
        /// Starting values are 0 rather than null, although the coordinate and IsCompressed
        /// properties are nullable.
        /// </summary>
        public DefaultBlockDefinition()
        {
            this.MinX = 0.0M;
            this.MinY = 0.0M;
            this.MaxX = 0.0M;
            this.MaxY = 0.0M;
            this.IsCompressed = false;
            this.DeviceTables_BlockId = new List<DeviceTable>();
            this.DeviceTables_RiserBlockId = new List<DeviceTable>();
            this.DeviceTables_PtpBlockId = new List<DeviceTable>();
        }
    
        public System.Guid BlockId { get; set; }
        public byte[] BlockDefinition { get; set; }
        public string BlockName { get; set; }
        public byte[] BlockImage { get; set; }
        public Nullable<decimal> MinX { get; set; }
        public Nullable<decimal> MinY { get; set; }
        public Nullable<decimal> MaxX { get; set; }
        public Nullable<decimal> MaxY { get; set; }
        public byte[] BlockImageL { get; set; }
        public Nullable<bool> IsCompressed { get; set; }
    
        /// <summary>
        /// Three separate DeviceTable collections, one per relationship; starting them as empty
        /// lists lets callers add items without null checks.
        /// </summary>
        public virtual IList<DeviceTable> DeviceTables_BlockId { get; set; }
        public virtual IList<DeviceTable> DeviceTables_RiserBlockId { get; set; }
        public virtual IList<DeviceTable> DeviceTables_PtpBlockId { get; set; }
    }
}
