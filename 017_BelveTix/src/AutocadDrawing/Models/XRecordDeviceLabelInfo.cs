/*
 * A serializable record tying a device label's text, block scale and alignment point to a source
 * entity handle and drawing id.
 */
using System;
using System.Reflection.Metadata.Ecma335;
using System.Security.Principal;

namespace BelveTix.AutocadDrawing.Models
{
    [Serializable]
    public class XRecordDeviceLabelInfo
    {
        private string _label;





        public XRecordDeviceLabelInfo()
        {
        }

        public string OriginalHandle { get; set; }
        public Guid OriginalDrawingId { get; set; }
        public string FormattedDeviceLabel { get; set; }
        public double BlockScale { get; set; }
        /// <summary>
        /// The alignment point is kept as three plain doubles, so the class holds only primitive
        /// and Guid values.
        /// </summary>
        public double AlignmentPointX { get; set; }
        public double AlignmentPointY { get; set; }
        public double AlignmentPointZ { get; set; }


    }
}
