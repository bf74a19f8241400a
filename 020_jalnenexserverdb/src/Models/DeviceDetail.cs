/*
 * Holds one file attached to a device: its name, title, extension and raw bytes, keyed by
 * DetailId.
 */
using System;

namespace jalnenex.serverdb.Models
{
    public class DeviceDetail
    {
        /// <summary>
        /// Nullable, so a detail need not reference any device.
        /// </summary>
        public Guid? DeviceId { get; set; }

        public Guid DetailId { get; set; }

        public string FileName { get; set; }

        public string Title { get; set; }

        public byte[] FileBytes { get; set; }

        public string FileExtension { get; set; }

        public virtual DeviceTable Device { get; set; }
    }
}
