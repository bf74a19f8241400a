/*
 * A serializable bag of per-entity flags, coordinate and area lists, device type ids, orientation
 * and label text, tied to a source handle and drawing id.
 */
using BelveTix.AutocadDrawing.Services;
using System;
using System.Collections.Generic;

namespace BelveTix.AutocadDrawing.Models
{
    [Serializable]
    public class XRecordEntityInfo
    {
# nullable disable






        public XRecordEntityInfo()
        {
        }

        public bool ShowCoverage { get; set; }
        public bool HasUnconnectedDeviceTypes { get; set; }
        /// <summary>
        /// These lists are not initialized and start as null, unlike the collections in
        /// ReportFingerprintInfo. Readers must check for null before enumerating.
        /// </summary>
        public List<double> AreaList { get; set; }
        public List<double> CaxList { get; set; }
        public List<double> CayList { get; set; }
        public List<Guid> DeviceTypeIds { get; set; }
        public bool HasNoAssignedDeviceTypes { get; set; }
        public int BlockOrientation { get; set; }
        public bool IsCeilingMount { get; set; }
        public string OriginalHandle { get; set; }
        public Guid OriginalDrawingId { get; set; }
        public string FormattedDeviceLabel { get; set; }
    }
}
