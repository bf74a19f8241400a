/*
 * Pairs a circuit with one of its devices in a single flat row, carrying the circuit's origin,
 * parent, level and path strings alongside the device's drawing, sequence, connection type and
 * part details. Every property is nullable, so an absent value in any column reads as null.
 */
using System;

namespace jalnenex.workingdb
{
    public class VwCircuitdevicehierarchies
    {
        public Guid? CircuitId { get; set; }

        public string? CircuitName { get; set; }

        public Guid? CircuitOriginDrawingId { get; set; }

        public string? CircuitOriginEntityHandle { get; set; }

        public Guid? CircuitOriginDeviceId { get; set; }

        public string? CircuitOriginPartNo { get; set; }

        public string? CircuitOriginDescription { get; set; }

        public Guid? ParentCircuitId { get; set; }

        public string? ParentCircuitName { get; set; }

        public int? CircuitLevel { get; set; }

        public string? CircuitPath { get; set; }

        public string? DevicePath { get; set; }

        public Guid? CircuitDeviceId { get; set; }

        public Guid? DeviceDrawingId { get; set; }

        public string? DeviceEntityHandle { get; set; }

        public int? DeviceSequence { get; set; }

        public bool? DeviceIsOrigin { get; set; }

        public bool? DeviceIsEol { get; set; }

        public Guid? ConnectionTypeId { get; set; }

        public string? ConnectionTypeName { get; set; }

        public Guid? DeviceId { get; set; }

        public string? DevicePartNo { get; set; }

        public string? DeviceDescription { get; set; }

        public bool? DeviceAllowsPassthrough { get; set; }

        public int? DeviceAddressQuantity { get; set; }

        /// <summary>
        /// This flag is an int? while DeviceAllowsPassthrough above is a bool?, so code testing it
        /// compares against a number, not true.
        /// </summary>
        public int? IsPassthroughDevice { get; set; }

        public Guid? OutputCircuitId { get; set; }

        public string? OutputCircuitName { get; set; }

        /// <summary>
        /// Both display strings arrive ready-made with the row, and nothing in this class builds
        /// them from the path or name fields.
        /// </summary>
        public string? DeviceHierarchyDisplay { get; set; }

        public string? CircuitHierarchyDisplay { get; set; }
    }
}
