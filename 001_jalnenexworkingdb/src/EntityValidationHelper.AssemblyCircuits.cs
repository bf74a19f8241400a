using Microsoft.EntityFrameworkCore;

namespace jalnenex.workingdb
{
    public static partial class EntityValidationHelper
    {
        /// <summary>
        /// Validation rows of the label and tag types, which neither insert adds and no later step
        /// reads, are removed once the inserts have run.
        /// </summary>
        private const string NoAssemblyCleanupSql = @"
            DELETE FROM jalnenex.EntityValidationTable
            WHERE EntityType IN ('DEVICE_LABEL', 'CABLE_LABEL', 'DEVICE_TAG');";

        /// <summary>
        /// Refreshes the segments that SEGMENT validation rows name with the rows' device,
        /// position, extents, rotation and scale: the columns the segment insert takes from them.
        /// </summary>
        private const string UpdateExistingSegmentsSql = @"
            UPDATE s
            SET s.DeviceId = v.DeviceId, s.LocX = v.LocX, s.LocY = v.LocY,
                s.MinX = v.MinX, s.MinY = v.MinY, s.MaxX = v.MaxX, s.MaxY = v.MaxY,
                s.BlockRotation = v.BlockRotation, s.BlockScale = v.BlockScale
            FROM jalnenex.SegmentTable s
            JOIN jalnenex.EntityValidationTable v ON s.DrawingId = v.DrawingId AND s.EntityHandle = v.EntityHandle
            WHERE v.EntityType = 'SEGMENT';";

        /// <summary>
        /// The device rows: cleared last, after the PART and SEGMENT rows, as the drawing
        /// validation clears its device rows last.
        /// </summary>
        private const string RemainingValidationEntityType = "DEVICE";

        /// <summary>
        /// Creates one circuit for each assembly configuration and each circuit template in the
        /// template group of its sub-part device, as InsertedCircuits does for PART entities. A
        /// circuit already present for the same configuration and template is not created again.
        /// </summary>
        private static void InsertedAssemblyCircuits(WorkingDbModel dc)
        {
            var existingCircuitKeys = dc.Circuits
                .Where(c => c.AssemblyConfigurationId != null && c.CircuitTemplateId != null)
                .Select(c => new { AssemblyConfigurationId = c.AssemblyConfigurationId!.Value, CircuitTemplateId = c.CircuitTemplateId!.Value })
                .ToHashSet();

            var newCircuits = dc.AssemblyConfigurations
                .Join(dc.CircuitTemplateDevices, ac => ac.SubPartDeviceId, ctd => ctd.DeviceId, (ac, ctd) => new { Configuration = ac, TemplateDevice = ctd })
                .Join(dc.CircuitTemplates, x => x.TemplateDevice.CircuitTemplateGroupId, ct => ct.CircuitTemplateGroupId,
                    (x, ct) => new { x.Configuration, Template = ct })
                .ToList()
                .Where(x => !existingCircuitKeys.Contains(new { x.Configuration.AssemblyConfigurationId, x.Template.CircuitTemplateId }))
                .Select(x => CreateCircuitFromTemplate(x.Template, x.Configuration.DrawingId, x.Configuration.EntityHandle, x.Configuration.AssemblyConfigurationId))
                .ToList();

            if (newCircuits.Any())
            {
                dc.Circuits.AddRange(newCircuits);
                dc.SaveChanges();
            }
        }
    }
}
