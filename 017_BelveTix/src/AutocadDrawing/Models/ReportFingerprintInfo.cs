/*
 * A serializable record of a generated report: its type, circuit ids, worksheet hash, generation
 * time, query options as JSON text, and a device count per circuit id.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Metadata.Ecma335;
using System.Security.Principal;

namespace BelveTix.AutocadDrawing.Models
{
    [Serializable]
    public class ReportFingerprintInfo
    {

        public ReportFingerprintInfo()
        {

        }

        public string ReportType { get; set; }
        /// <summary>
        /// Starts as an empty list and the dictionary below as an empty dictionary, so callers can
        /// add without a null check unless something assigns null.
        /// </summary>
        public List<Guid> CircuitIds { get; set; } = new List<Guid>();
        public int WorksheetHashCode { get; set; }
        public DateTime GeneratedAt { get; set; }
        public string QueryOptionsJson { get; set; }
        public Dictionary<Guid, int> DeviceCountPerCircuit { get; set; } = new Dictionary<Guid, int>();
    }
}
