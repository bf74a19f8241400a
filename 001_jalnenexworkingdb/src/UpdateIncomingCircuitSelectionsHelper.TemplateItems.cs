/*
 * Builds TmpDeviceTemplateItems rows for a set of drawing entities, one row per device and
 * device-type template that applies to it. Phase 1 takes the devices placed directly on the
 * entities, and phase 2 takes the sub-part devices of their assembly configurations. Both turn
 * their rows into the same five-value tuple and pass it to AddTemplateItems, which reads part
 * numbers, templates and existing device types, builds the items and saves them. Each phase saves
 * its own batch. Calling both adds the phase 1 rows first, and neither phase removes rows added
 * earlier.
 */
using Microsoft.EntityFrameworkCore;

namespace jalnenex.workingdb
{
    public static partial class UpdateIncomingCircuitSelectionsHelper
    {
        /// <summary>
        /// Template items of the incoming devices placed on their own: one item for each
        /// device-type template of each template group that lists the entity's device. An item is
        /// selected when the entity already has a device type made from that template.
        /// </summary>
        private static void IncomingCircuitPhase1(WorkingDbModel dc, HashSet<(Guid DrawingId, string EntityHandle)> entities,
            Dictionary<Guid, string> limitTypeNames, Dictionary<Guid, string> voltageTypeNames)
        {
            // The whole table is read before filtering, so the lookup in the tuple set runs in
            // memory and not in the database query. Devices placed on their own carry null
            // assembly ids.
            var devices = dc.EntitiesTables.AsNoTracking().ToList()
                .Where(e => entities.Contains((e.DrawingId, e.EntityHandle)))
                .Select(e => (e.DrawingId, e.EntityHandle, DeviceId: e.DeviceId, AssemblyConfigurationId: (Guid?)null, AssemblyDeviceId: (Guid?)null))
                .ToList();
            AddTemplateItems(dc, devices, limitTypeNames, voltageTypeNames);
        }

        /// <summary>
        /// Template items of the parts of the incoming assemblies, keyed by their assembly
        /// configuration; selected under the same rule as in phase 1.
        /// </summary>
        private static void IncomingCircuitPhase2(WorkingDbModel dc, HashSet<(Guid DrawingId, string EntityHandle)> entities,
            Dictionary<Guid, string> limitTypeNames, Dictionary<Guid, string> voltageTypeNames)
        {
            // Each assembly configuration row of a matching entity becomes one entry. The sub-part
            // is the device, and the configuration and assembly device are kept so items can be
            // told apart per configuration.
            var parts = dc.AssemblyConfigurations.AsNoTracking().ToList()
                .Where(a => entities.Contains((a.DrawingId, a.EntityHandle)))
                .Select(a => (a.DrawingId, a.EntityHandle, DeviceId: a.SubPartDeviceId, AssemblyConfigurationId: (Guid?)a.AssemblyConfigurationId, AssemblyDeviceId: (Guid?)a.AssemblyDeviceId))
                .ToList();
            AddTemplateItems(dc, parts, limitTypeNames, voltageTypeNames);
        }

        /// <summary>
        /// Each entry gets its own items with fresh ids, so a duplicate entry in devices produces
        /// duplicate items.
        /// </summary>
        private static void AddTemplateItems(WorkingDbModel dc,
            List<(Guid DrawingId, string EntityHandle, Guid DeviceId, Guid? AssemblyConfigurationId, Guid? AssemblyDeviceId)> devices,
            Dictionary<Guid, string> limitTypeNames, Dictionary<Guid, string> voltageTypeNames)
        {
            if (devices.Count == 0)
                return;

            // Assembly device ids join the set only so their part numbers can fill AssemblyPartNo.
            // The template lookup below is read by DeviceId alone.
            var deviceIds = devices.Select(d => d.DeviceId).Concat(devices.Where(d => d.AssemblyDeviceId != null).Select(d => d.AssemblyDeviceId!.Value)).ToHashSet();
            // A device id missing from DeviceTables leaves PartNo or AssemblyPartNo null through
            // GetValueOrDefault.
            var partNumbers = dc.DeviceTables.AsNoTracking().Where(d => deviceIds.Contains(d.DeviceId)).ToDictionary(d => d.DeviceId, d => d.PartNo);
            // This join runs in the database. Each link from a group to a device is paired with
            // every template of that group, so a device listed in a group with three templates
            // gets three entries. A template whose group id is null joins nothing. The lookup
            // returns an empty sequence for a device without templates, so the loop below simply
            // skips it.
            var templatesByDevice = (from gd in dc.DeviceTypeTemplateDevices.AsNoTracking()
                                     join g in dc.DeviceTypeTemplateGroups.AsNoTracking() on gd.DeviceTypeTemplateGroupId equals g.DeviceTypeTemplateGroupId
                                     join t in dc.DeviceTypeTemplates.AsNoTracking() on (Guid?)g.DeviceTypeTemplateGroupId equals t.DeviceTypeTemplateGroupId
                                     where deviceIds.Contains(gd.DeviceId)
                                     select new { gd.DeviceId, Group = g, Template = t })
                .ToList()
                .ToLookup(x => x.DeviceId);
            // Every template-made device type in the database is read, not only those of the
            // incoming entities. Anonymous types with the same member names, types and order
            // compare by value. That is why the key built for IsSelected casts to Guid? so that it
            // matches these members.
            var existing = dc.DeviceTypes.AsNoTracking()
                .Where(dt => dt.DeviceTypeTemplateId != null)
                .Select(dt => new { dt.DrawingId, dt.EntityHandle, dt.AssemblyConfigurationId, dt.DeviceTypeTemplateId })
                .ToList()
                .ToHashSet();

            var items = new List<TmpDeviceTemplateItem>();
            foreach (var device in devices)
            {
                foreach (var x in templatesByDevice[device.DeviceId])
                {
                    // Limit and voltage names come from the dictionaries passed in. A null
                    // template id, or an id not in the dictionary, passes null instead of
                    // throwing.
                    var attributes = BuildAttributeDescription(
                        x.Template.TypeId != null && limitTypeNames.TryGetValue(x.Template.TypeId.Value, out var limit) ? limit : null,
                        x.Template.VoltageTypeGuid != null && voltageTypeNames.TryGetValue(x.Template.VoltageTypeGuid.Value, out var voltage) ? voltage : null,
                        x.Template.ReqWatts, x.Template.ReqdAlarmCurrent, null, null, null, x.Template.Voltage, null);
                    // IsSelected is true when a device type already exists for the same drawing,
                    // entity handle, configuration (always null in phase 1) and template.
                    // DisplayName is the bare template name when the attribute text is null or
                    // empty.
                    items.Add(new TmpDeviceTemplateItem
                    {
                        TemplateItemId = Guid.NewGuid(),
                        DeviceId = device.DeviceId,
                        DrawingId = device.DrawingId,
                        EntityHandle = device.EntityHandle,
                        AssemblyConfigurationId = device.AssemblyConfigurationId,
                        AssemblyDeviceId = device.AssemblyDeviceId,
                        PartNo = partNumbers.GetValueOrDefault(device.DeviceId),
                        AssemblyPartNo = device.AssemblyDeviceId != null ? partNumbers.GetValueOrDefault(device.AssemblyDeviceId.Value) : null,
                        TemplateName = x.Group.TemplateName,
                        SelectionGroup = x.Group.SelectionGroup,
                        SingleSelectionOnly = x.Group.SingleSelectionOnly,
                        DeviceTypeTemplateGroupId = x.Group.DeviceTypeTemplateGroupId,
                        DeviceTypeTemplateId = x.Template.DeviceTypeTemplateId,
                        Description = x.Template.Description,
                        Candelas = x.Template.Candelas,
                        ReqWatts = x.Template.ReqWatts,
                        ReqdAlarmCurrent = x.Template.ReqdAlarmCurrent,
                        DisplayName = string.IsNullOrEmpty(attributes) ? x.Template.Name : $"{x.Template.Name} ({attributes})",
                        IsSelected = existing.Contains(new { DrawingId = (Guid?)device.DrawingId, device.EntityHandle, device.AssemblyConfigurationId, DeviceTypeTemplateId = (Guid?)x.Template.DeviceTypeTemplateId }),
                    });
                }
            }

            // When no device has any template, the save is skipped.
            if (items.Any())
            {
                // SaveChanges also writes any other changes the caller has left pending on dc.
                dc.TmpDeviceTemplateItems.AddRange(items);
                dc.SaveChanges();
            }
        }
    }
}
