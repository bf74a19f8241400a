/*
 * Defines the JSON shape of the IxtaTo payload as a three-level tree of panels, circuits and
 * devices, with each property bound to a lowercase JSON name through System.Text.Json attributes;
 * GetPanelsInfo walks that tree to total its nodes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SytaRa
{
    /// <summary>
    /// Root of the IxtaTo payload: panels with their circuits and devices
    /// </summary>
    public class IpBomFile
    {
        [System.Text.Json.Serialization.JsonPropertyName("panels")]
        public List<IpPanel> Panels { get; set; }
        
        /// <summary>
        /// Returns the counts (PanelCount, CircuitCount, DeviceCount)
        /// </summary>
        public PanelsInfo GetPanelsInfo()
        {
            var panelCount = Panels.Count;
            
            // Devices are summed per circuit and then per panel. None of the lists is checked, so
            // a null Panels, Circuits or Devices list throws rather than counting as zero.
            var deviceCount = Panels
                .Sum(p => p.Circuits.Sum(c => c.Devices.Count));
            
            var circuitCount = Panels
                .Sum(p => p.Circuits.Count);
            
            // Devices are counted first, but the arguments go in panel, circuit, device order. For
            // example, two panels whose circuits hold 3 and 2 devices and 4 devices give (2, 3,
            // 9).
            return new PanelsInfo(panelCount, circuitCount, deviceCount);
        }
    }

    public class IpCircuit
    {
        [System.Text.Json.Serialization.JsonPropertyName("circuitname")]
        public string CircuitName { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("devices")]
        public List<IpDevice> Devices { get; set; }
    }

    public class IpDevice
    {
        /// <summary>
        /// Id is a Guid, so the JSON value must parse as a Guid when the payload is read back.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("id")]
        public Guid Id { get; set; }
        
        [System.Text.Json.Serialization.JsonPropertyName("partno")]
        public string PartNo { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("category")]
        public string Category { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("manufacturer")]
        public string Manufacturer { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("address")]
        public string Address { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("zone")]
        public string Zone { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("location")]
        public string Location { get; set; }
    }

    public class IpPanel
    {
        [System.Text.Json.Serialization.JsonPropertyName("panelname")]
        public string PanelName { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("circuits")]
        public List<IpCircuit> Circuits { get; set; }
    }
}
