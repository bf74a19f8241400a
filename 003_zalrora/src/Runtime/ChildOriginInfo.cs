/*
 * A plain data holder with settable DrawingId Guid, EntityHandle, BlockImage bytes, PanelName and
 * PartNo, and no logic.
 */
using System;

namespace zalrora.Runtime
{
    public class ChildOriginInfo
    {
        public Guid DrawingId { get; set; }
        public string EntityHandle { get; set; }
        public byte[] BlockImage { get; set; }
        public string PanelName { get; set; }
        public string PartNo { get; set; }
    }
}
