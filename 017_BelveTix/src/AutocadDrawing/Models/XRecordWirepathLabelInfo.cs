/*
 * A serializable record tying a wirepath label's text to its source handle, drawing id and the
 * handle of the segment it labels.
 */
using System;
using System.Reflection.Metadata.Ecma335;
using System.Security.Principal;

namespace BelveTix.AutocadDrawing.Models
{
    [Serializable]
    public class XRecordWirepathLabelInfo
    {
        private string _label;





        public XRecordWirepathLabelInfo()
        {
        }

        public string OriginalHandle { get; set; }
        public Guid OriginalDrawingId { get; set; }
        public string OriginalSegmentHandle { get; set; }
        public string FormattedWirepathLabel { get; set; }
    }
}
