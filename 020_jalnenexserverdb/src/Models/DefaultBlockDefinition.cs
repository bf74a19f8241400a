/*
 * Holds one stored block: a name, its definition and images as raw bytes, optional extent bounds
 * and a compression flag, with three separate sets of linked DeviceTable rows.
 */
using System;
using System.Collections.Generic;

namespace jalnenex.serverdb.Models
{
    public class DefaultBlockDefinition
    {
        public Guid BlockId { get; set; }

        public byte[] BlockDefinition { get; set; }

        public string BlockName { get; set; }

        public byte[] BlockImage { get; set; }

        /// <summary>
        /// The four bounds are nullable, so a block may carry no extent at all.
        /// </summary>
        public decimal? MinX { get; set; }

        public decimal? MinY { get; set; }

        public decimal? MaxX { get; set; }

        public decimal? MaxY { get; set; }

        public byte[] BlockImageL { get; set; }

        public bool? IsCompressed { get; set; }

        /// <summary>
        /// Each DeviceTable collection starts as an empty list, so new instances can be added to
        /// without a null check.
        /// </summary>
        public virtual ICollection<DeviceTable> DeviceTableBlocks { get; set; } = new List<DeviceTable>();

        public virtual ICollection<DeviceTable> DeviceTablePtpBlocks { get; set; } = new List<DeviceTable>();

        public virtual ICollection<DeviceTable> DeviceTableRiserBlocks { get; set; } = new List<DeviceTable>();
    }
}
