/*
 * Data class holding one stored file's name, title, extension and raw bytes, with a nullable
 * DeviceId and a DeviceTable navigation.
 */
using System;

namespace jalnenex.workingdb
{
    public class DeviceDetail
    {
        public System.Guid DetailId { get; set; }
        public Nullable<System.Guid> DeviceId { get; set; }
        public string FileName { get; set; }
        public string Title { get; set; }
        public byte[] FileBytes { get; set; }
        public string FileExtension { get; set; }
    
        public virtual DeviceTable DeviceTable { get; set; }
    }
}
