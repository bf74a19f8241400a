/*
 * A serializable link between a drawing entity's handle and drawing, and the circuit-device,
 * device, circuit and optional panel identifiers.
 */
using System;
using System.Reflection.Metadata.Ecma335;

namespace BelveTix.AutocadDrawing.Models
{
    [Serializable]
    public class RiserDeviceXData
    {
        private string _deviceType;
        



        public RiserDeviceXData()
        {
        }

        public Guid CircuitDeviceId { get; set; }
        public Guid DeviceId { get; set; }
        public Guid CircuitId { get; set; }
        /// <summary>
        /// Nullable, unlike the other ids, so a record can carry no panel. Unset Guid properties
        /// hold Guid.Empty instead.
        /// </summary>
        public Guid? PanelId { get; set; }
        public string OriginalHandle { get; set; }
        public Guid OriginalDrawingId { get; set; }
        public DateTime CreatedAt { get; set; }
    }
}
