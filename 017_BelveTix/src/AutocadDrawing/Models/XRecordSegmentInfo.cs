/*
 * A serializable record pairing two entity handles with a source handle and drawing id.
 */
using System;
using System.Reflection.Metadata.Ecma335;

namespace BelveTix.AutocadDrawing.Models
{
    [Serializable]
    public class XRecordSegmentInfo
    {
        public XRecordSegmentInfo()
        {
        }

        public string EntityHandle1 { get; set; }
        public string EntityHandle2 { get; set; }
        public string OriginalHandle { get; set; }
        public Guid OriginalDrawingId { get; set; }
    }
}
