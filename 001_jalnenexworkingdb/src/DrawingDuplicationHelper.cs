/*
 * Copies every row that belongs to one drawing into another drawing, inside one database
 * transaction. The copy runs in a fixed order, table by table, and each table's rows are saved
 * before the next table's rows refer to them. Dictionaries created in DuplicateDrawing map each
 * source ID to its new ID; one step fills a map and later steps read it. Device type and assembly
 * configuration references are first copied with their source IDs and re-pointed in a last pass.
 * Any exception rolls back the work and is returned as a failed ValidationResult instead of being
 * thrown.
 */
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace jalnenex.workingdb;

public static class DrawingDuplicationHelper
{
    /// <summary>
    ///     Duplicates all entities from one drawing to another with new IDs.
    /// </summary>
    public static ValidationResult DuplicateDrawing(WorkingDbModel dc, Guid sourceDrawingId, Guid destDrawingId)
    {
        // Guard checks run before any transaction is opened or change tracking is touched, so a
        // rejected call leaves the context unchanged.
        if (sourceDrawingId == Guid.Empty)
            return ValidationResult.Fail("Source drawing ID is not set");

        if (destDrawingId == Guid.Empty)
            return ValidationResult.Fail("Destination DB ID is not set");

        if (sourceDrawingId == destDrawingId)
            return ValidationResult.Fail("Source and destination DB IDs are the same");

        // The source drawing must have at least one row in EntitiesTables, or the call fails here.
        if (!dc.EntitiesTables.Any(x => x.DrawingId == sourceDrawingId))
            return ValidationResult.Fail("Drawing must be empty");

        // When the caller already holds a transaction, the copy joins it and leaves commit and
        // rollback to the caller; otherwise it opens and owns its own.
        var existingTransaction = dc.Database.CurrentTransaction;
        var transaction = existingTransaction ?? dc.Database.BeginTransaction();
        var prevAutoDetect = dc.ChangeTracker.AutoDetectChangesEnabled;
        // Automatic change detection is off for the whole copy. Added entities are still inserted,
        // but edits to tracked entities are only saved after an explicit DetectChanges, as in
        // UpdateDeviceDeviceTypeIds.
        dc.ChangeTracker.AutoDetectChangesEnabled = false;
        try
        {
            // Each map is keyed by a source row's ID and holds the new ID given to its copy.
            // labelMap holds segment IDs, and segmentLabelMap holds the new label ID for each
            // segment, or null when the segment has no label.
            var labelMap = new Dictionary<Guid, Guid>();
            var segmentLabelMap = new Dictionary<Guid, Guid?>();
            var assemblyConfigMap = new Dictionary<Guid, Guid>();
            var deviceTypeMap = new Dictionary<Guid, Guid>();
            var circuitMap = new Dictionary<Guid, Guid>();
            var circuitLimitMap = new Dictionary<Guid, Guid>();
            var circuitDeviceMap = new Dictionary<Guid, Guid>();

            /* Step 1: Entities Table */
            CopyEntitiesTable(dc, sourceDrawingId, destDrawingId);

            /* Step 2: Entity Properties Table */
            CopyEntityProperties(dc, sourceDrawingId, destDrawingId);

            /* Step 3: Segment IDs, Label IDs, and Label Table*/
            CopyLabelsAndSegments(dc, sourceDrawingId, destDrawingId, labelMap, segmentLabelMap);

            /* Step 4: Segment Types */
            CopySegmentTypes(dc, sourceDrawingId, destDrawingId, labelMap);

            /* Step 5: New device type IDs */
            CopyDeviceTypes(dc, sourceDrawingId, destDrawingId, deviceTypeMap);

            /* Step 6: Circuit Table and Previous Segments Table */
            CopyCircuitsAndLimitsAndDevices(dc, sourceDrawingId, destDrawingId, labelMap, deviceTypeMap, circuitMap,
                circuitLimitMap, circuitDeviceMap, assemblyConfigMap);

            /* Step 7: SegmentCircuits */
            CopySegmentCircuits(dc, sourceDrawingId, destDrawingId, labelMap, circuitMap);

            /* Step 8: Update Device Types */
            UpdateDeviceDeviceTypeIds(dc, destDrawingId, deviceTypeMap, assemblyConfigMap);

            // Commit happens only after all eight steps succeed, so the destination drawing never
            // keeps part of a copy made under its own transaction.
            if (existingTransaction == null)
                transaction.Commit();
            return ValidationResult.Ok();
        }
        catch (Exception ex)
        {
            // An exception from any step lands here. Under a caller's transaction nothing is
            // rolled back, and the rows already saved stay pending in that transaction.
            if (existingTransaction == null)
                transaction.Rollback();
            Log.Error(ex, "Failed to duplicate drawing {SourceDrawingId} to {DestDrawingId}", sourceDrawingId,
                destDrawingId);
            return ValidationResult.Fail(ex);
        }
        finally
        {
            // Restores the caller's change-tracking setting on success and on failure alike.
            dc.ChangeTracker.AutoDetectChangesEnabled = prevAutoDetect;
        }
    }

    /// <summary>
    /// Copies entity rows whose handle does not yet exist in the destination, so running it again
    /// adds nothing twice.
    /// </summary>
    static void CopyEntitiesTable(WorkingDbModel dc, Guid sourceDrawingId, Guid destDrawingId)
    {
        // Collects the destination's handles in memory; the source query below tests each source
        // handle against this set.
        var existingHandles = dc.EntitiesTables
            .AsNoTracking()
            .Where(e => e.DrawingId == destDrawingId)
            .Select(e => e.EntityHandle)
            .ToHashSet();

        // The source rows are materialized with ToList first, so the cloning below runs in memory
        // and not as part of the database query.
        var newEntities = dc.EntitiesTables
            .AsNoTracking()
            .Where(e => e.DrawingId == sourceDrawingId && !existingHandles.Contains(e.EntityHandle))
            .ToList()
            .Select(e =>
            {
                // Every mapped column of the source row is copied; only the drawing changes.
                var copy = (EntitiesTable)dc.Entry(e).CurrentValues.ToObject();
                copy.DrawingId = destDrawingId;
                return copy;
            })
            .ToList();
        // SaveChanges is skipped when every source handle already exists in the destination.
        if (newEntities.Any())
        {
            dc.EntitiesTables.AddRange(newEntities);
            dc.SaveChanges();
        }
    }

    /// <summary>
    /// Copies property rows under new IDs, skipping any pair of handle and property name already in
    /// the destination, and renames "label" values so that they do not collide.
    /// </summary>
    static void CopyEntityProperties(WorkingDbModel dc, Guid sourceDrawingId, Guid destDrawingId)
    {
        // Anonymous types compare by value, so the set matches on the handle and name pair, not on
        // object identity.
        var existingHandlesAndPropNames = dc.EntityPropertiesTables
            .AsNoTracking()
            .Where(ep => ep.DrawingId == destDrawingId)
            .Select(ep => new { ep.EntityHandle, ep.EntityPropertyName })
            .ToHashSet();

        // Only the destination filter is applied after loading, because the anonymous-type set
        // lookup runs in memory.
        var sourceEntityPropertiesList = dc.EntityPropertiesTables
            .AsNoTracking()
            .Where(ep => ep.DrawingId == sourceDrawingId)
            .ToList()
            .Where(ep => !existingHandlesAndPropNames.Contains(new
                { ep.EntityHandle, ep.EntityPropertyName }))
            .ToList();

        // The label values are gathered from every drawing, not only the destination. Each new
        // label is added to this list, so later labels in the same loop count it as taken.
        var existingHandles = dc.EntityPropertiesTables
            .Where(ep => ep.EntityPropertyName.ToLower() == "label")
            .Select(x => x.EntityPropertyValue)
            .ToList();

        var newEntityPropertiesList = new List<EntityPropertiesTable>();
        foreach (var entityProperties in sourceEntityPropertiesList)
        {
            var value = entityProperties.EntityPropertyValue;
            // The name is matched without regard to case, the same way as the ToLower filter
            // above.
            if (entityProperties.EntityPropertyName.Equals("label", StringComparison.OrdinalIgnoreCase))
            {
                // Example: a source label "SMK2" with "SMK1" and "SMK7" already present becomes
                // "SMK8", and "SMK8" then joins the list.
                value = CreateUniqueLabel(entityProperties.EntityPropertyValue, existingHandles);
                existingHandles.Add(value);
            }

            // Only the ID, drawing and (possibly renumbered) value differ from the source
            // property.
            var newEntityProperties = new EntityPropertiesTable
            {
                EntityPropertyId = Guid.NewGuid(),
                EntityPropertyName = entityProperties.EntityPropertyName,
                EntityPropertyValue = value,
                IsAttribute = entityProperties.IsAttribute,
                DrawingId = destDrawingId,
                EntityHandle = entityProperties.EntityHandle,
                LabelOrder = entityProperties.LabelOrder
            };
            newEntityPropertiesList.Add(newEntityProperties);
        }

        if (newEntityPropertiesList.Any())
        {
            dc.EntityPropertiesTables.AddRange(newEntityPropertiesList);
            dc.SaveChanges();
        }
    }

    /// <summary>
    /// Builds a label with the source's text prefix and one more than the highest number already
    /// used after that prefix. A null or empty input is returned as it is.
    /// </summary>
    static string CreateUniqueLabel(string input, List<string> existingStrings)
    {
        if (string.IsNullOrEmpty(input))
            return input;
        // Example: "Door12" strips to "Door". If the existing list has "DOOR3" and "door10", the
        // max is 10 and the result is "Door11". With no numbered match, the result is "Door1".
        var stripped = StripTrailingNumber(input);
        var maxNumber = GetMaxNumberForPrefix(existingStrings, stripped);
        var result = string.Concat(stripped, maxNumber + 1);
        return result;
    }

    /// <summary>
    /// Removes only the run of digits at the end. A string with no trailing digits comes back
    /// unchanged, and an all-digit string such as "42" becomes "".
    /// </summary>
    static string StripTrailingNumber(string s)
    {
        if (string.IsNullOrEmpty(s))
            return s;
        // The lazy first group gives all trailing digits to the second group. "A1B23" splits into
        // "A1B" and "23", not "A1B2" and "3".
        var match = System.Text.RegularExpressions.Regex.Match(s, @"^(.*?)(\d+)$");
        return !match.Success ? s : match.Groups[1].Value;
    }

    /// <summary>
    /// Returns the largest integer that exactly fills the rest of a string after a case-insensitive
    /// prefix match, or 0 when none parses. "SMK3" counts for prefix "SMK", but "SMK3a" and plain
    /// "SMK" do not.
    /// </summary>
    static int GetMaxNumberForPrefix(List<string> strings, string prefix)
    {
        var max = 0;
        foreach (var str in strings)
            if (str != null && str.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                if (int.TryParse(str.Substring(prefix.Length), out var num) && num > max)
                    max = num;
        return max;
    }

    /// <summary>
    /// Gives every source segment a new ID and copies at most its first label. The filled labelMap
    /// is what Steps 4, 6 and 7 use to re-point segment references.
    /// </summary>
    static void CopyLabelsAndSegments(
        WorkingDbModel dc,
        Guid oldDrawingId,
        Guid newDrawingId,
        Dictionary<Guid, Guid> labelMap,
        Dictionary<Guid, Guid?> segmentLabelMap)
    {
        var sourceSegments = dc.SegmentTables
            .Include(s => s.LabelTables)
            .Where(s => s.DrawingId == oldDrawingId)
            .ToList();

        // All IDs are assigned before any row is built, so both loops below read the same new IDs.
        foreach (var sourceSegment in sourceSegments)
        {
            var newId = Guid.NewGuid();
            labelMap[sourceSegment.SegmentId] = newId;
            // Only the first label of a segment gets a new ID. A segment without labels maps to
            // null, and no label is created for it.
            segmentLabelMap[sourceSegment.SegmentId] =
                sourceSegment.LabelTables.FirstOrDefault() == null ? null : Guid.NewGuid();
        }

        // New segments keep only the handle from the source; all other columns are left at their
        // defaults.
        var sourceSegmentsList = sourceSegments.Select(it => new SegmentTable
        {
            SegmentId = labelMap[it.SegmentId],
            DrawingId = newDrawingId,
            EntityHandle = it.EntityHandle
        }).ToList();
        // Segments are saved before labels, so the new segment rows exist when labels carrying
        // their SegmentId are inserted.
        if (sourceSegmentsList.Any())
        {
            dc.SegmentTables.AddRange(sourceSegmentsList);
            dc.SaveChanges();
        }

        var newLabels = new List<LabelTable>();

        foreach (var sourceSegment in sourceSegments)
        {
            var sourceLabel = sourceSegment.LabelTables.FirstOrDefault();
            if (sourceLabel != null)
            {
                // This entry is never null when a label was found, because the first loop set it
                // from the same FirstOrDefault test.
                var labelId = segmentLabelMap[sourceSegment.SegmentId];
                if (labelId.HasValue)
                    newLabels.Add(new LabelTable
                    {
                        LabelId = labelId.Value,
                        DrawingId = newDrawingId,
                        EntityHandle = sourceLabel.EntityHandle,
                        IsMissing = sourceLabel.IsMissing,
                        IsErased = sourceLabel.IsErased,
                        SegmentId = labelMap[sourceSegment.SegmentId]
                    });
            }
        }

        if (newLabels.Any())
        {
            dc.LabelTables.AddRange(newLabels);
            dc.SaveChanges();
        }
    }

    /// <summary>
    /// Copies device types under new IDs and records old to new IDs in deviceTypeMap. CircuitDevice
    /// rows read this map in Step 8.
    /// </summary>
    static void CopyDeviceTypes(
        WorkingDbModel dc,
        Guid oldDrawingId,
        Guid newDrawingId,
        Dictionary<Guid, Guid> deviceTypeMap)
    {
        var deviceTypes = dc.DeviceTypes
            .Where(dt => dt.DrawingId == oldDrawingId)
            .ToList();

        // The map is filled before cloning so that each clone takes its new ID from it.
        foreach (var deviceType in deviceTypes) deviceTypeMap[deviceType.DeviceTypeId] = Guid.NewGuid();

        var newDeviceTypes = deviceTypes.Select(it =>
        {
            // Every mapped column of the source row is copied under the new id and drawing; the
            // assembly configuration is re-pointed later by UpdateDeviceDeviceTypeIds.
            var copy = (DeviceType)dc.Entry(it).CurrentValues.ToObject();
            copy.DeviceTypeId = deviceTypeMap[it.DeviceTypeId];
            copy.DrawingId = newDrawingId;
            return copy;
        }).ToList();
        if (newDeviceTypes.Any())
        {
            dc.DeviceTypes.AddRange(newDeviceTypes);
            dc.SaveChanges();
        }
    }

    /// <summary>
    /// Copies circuits one at a time, each with its assembly configuration, limits, devices and
    /// previous-segment links, saving after each layer so that later rows can refer to earlier
    /// ones.
    /// </summary>
    static void CopyCircuitsAndLimitsAndDevices(
        WorkingDbModel dc,
        Guid oldDrawingId,
        Guid newDrawingId,
        Dictionary<Guid, Guid> labelMap,
        Dictionary<Guid, Guid> deviceTypeMap,
        Dictionary<Guid, Guid> circuitMap,
        Dictionary<Guid, Guid> circuitLimitMap,
        Dictionary<Guid, Guid> circuitDeviceMap,
        Dictionary<Guid, Guid> assemblyConfigMap)
    {
        // Limits, devices and their previous-segment rows are loaded with their circuits in one
        // query, so the loops below read the graph in memory.
        var sourceCircuits = dc.Circuits
            .Include(c => c.CircuitLimits)
            .Include(c => c.CircuitDevices)
            .ThenInclude(cd => cd.PreviousSegmentsTables)
            .Where(c => c.DrawingId == oldDrawingId)
            .ToList();

        foreach (var sourceCircuit in sourceCircuits)
        {
            var newCircuitId = Guid.NewGuid();
            circuitMap[sourceCircuit.CircuitId] = newCircuitId;

            Guid? newAssemblyConfigId = null;

            // A circuit with no assembly configuration keeps a null one.
            if (sourceCircuit.AssemblyConfigurationId is { } acId)
            {
                // The map entry is recorded before the source row is loaded. Circuits that share a
                // configuration therefore share one copy, created only at its first use.
                if (!assemblyConfigMap.TryGetValue(acId, out var existing))
                {
                    newAssemblyConfigId = Guid.NewGuid();
                    assemblyConfigMap[acId] = newAssemblyConfigId.Value;

                    // The configuration is looked up by ID alone, without a drawing filter.
                    var source = dc.AssemblyConfigurations
                        .FirstOrDefault(ac => ac.AssemblyConfigurationId == acId);

                    if (source != null)
                    {
                        var newAssemblyConfig = new AssemblyConfiguration
                        {
                            AssemblyConfigurationId = newAssemblyConfigId.Value,
                            AssemblyDeviceId = source.AssemblyDeviceId,
                            SubPartDeviceId = source.SubPartDeviceId,
                            DrawingId = newDrawingId,
                            EntityHandle = source.EntityHandle,
                            NodeName = source.NodeName
                        };

                        dc.AssemblyConfigurations.Add(newAssemblyConfig);
                        dc.SaveChanges(); // Ensure exists before reference
                    }
                }
                else
                {
                    newAssemblyConfigId = existing;
                }
            }
            // Every column is copied explicitly except the ID, drawing and assembly configuration,
            // which are remapped.
            var newCircuit = new Circuit
            {
                CircuitId = newCircuitId,
                CircuitName = sourceCircuit.CircuitName,
                CircuitLabel = sourceCircuit.CircuitLabel,
                CableId = sourceCircuit.CableId,
                CircuitLimit = sourceCircuit.CircuitLimit,
                ClassId = sourceCircuit.ClassId,
                CurrentLimit = sourceCircuit.CurrentLimit,
                Voltage = sourceCircuit.Voltage,
                Watts = sourceCircuit.Watts,
                GenerateCircuitReport = sourceCircuit.GenerateCircuitReport,
                Panel = sourceCircuit.Panel,
                Building = sourceCircuit.Building,
                ReportOrder = sourceCircuit.ReportOrder,
                IncludeInDeviceScheduleReport = sourceCircuit.IncludeInDeviceScheduleReport,
                IncludeInDecibelLossReport = sourceCircuit.IncludeInDecibelLossReport,
                TTapWirefill = sourceCircuit.TTapWirefill,
                MaxCircuitLength = sourceCircuit.MaxCircuitLength,
                MinVoltage = sourceCircuit.MinVoltage,
                CurrentThreshhold = sourceCircuit.CurrentThreshhold,
                WattThreshhold = sourceCircuit.WattThreshhold,
                LockAddresses = sourceCircuit.LockAddresses,
                ShowEOL = sourceCircuit.ShowEOL,
                EOLValueString = sourceCircuit.EOLValueString,
                CircuitTemplateId = sourceCircuit.CircuitTemplateId,
                DrawingId = newDrawingId,
                EntityHandle = sourceCircuit.EntityHandle,
                AssemblyConfigurationId = newAssemblyConfigId,
                ClassGuid = sourceCircuit.ClassGuid,
                IsHidden = sourceCircuit.IsHidden,
                IsLocked = sourceCircuit.IsLocked,
                UseSubPointAddressing = sourceCircuit.UseSubPointAddressing,
                DefaultLayer = sourceCircuit.DefaultLayer,
                DefaultColorIndex = sourceCircuit.DefaultColorIndex,
                UsePowerLimitedCurrent = sourceCircuit.UsePowerLimitedCurrent,
                PowerLimitedCurrent = sourceCircuit.PowerLimitedCurrent,
                PowerLimitedStandbyCurrent = sourceCircuit.PowerLimitedStandbyCurrent,
                UsePowerLimitedStandbyCurrent = sourceCircuit.UsePowerLimitedStandbyCurrent,
                BatteryStandbyMultiplier = sourceCircuit.BatteryStandbyMultiplier,
                BatteryAlarmMultiplier = sourceCircuit.BatteryAlarmMultiplier,
                WarnVoltage = sourceCircuit.WarnVoltage
            };
            dc.Circuits.Add(newCircuit);
            // The circuit is saved before its limits and devices are added, because they carry its
            // new CircuitId.
            dc.SaveChanges();

            // 6. Circuit Limit Table (source struktur: bez EntityHandle)
            foreach (var sourceLimit in sourceCircuit.CircuitLimits)
            {
                // The limit map is kept across circuits, but a device only looks up limits that
                // were listed under its own circuit.
                var newLimitId = Guid.NewGuid();
                circuitLimitMap[sourceLimit.LimitId] = newLimitId;
                var newLimit = new CircuitLimit
                {
                    LimitId = newLimitId,
                    CircuitId = newCircuitId,
                    TypeId = sourceLimit.TypeId,
                    QuantityLimit = sourceLimit.QuantityLimit,
                    QuantityThreshhold = sourceLimit.QuantityThreshhold,
                    LimitTemplateId = sourceLimit.LimitTemplateId,
                    AddressStartOverride = sourceLimit.AddressStartOverride,
                    IsHidden = sourceLimit.IsHidden,
                    IsLocked = sourceLimit.IsLocked,
                    UnitLoadLimit = sourceLimit.UnitLoadLimit
                };
                dc.CircuitLimits.Add(newLimit);
            }

            // Limits must exist before devices that point to them through LimitId.
            dc.SaveChanges(); // Ensure CircuitLimits exist before references

            // 7. Circuit Device Table (Pass 1: map all CircuitDevice IDs)

            foreach (var sourceDevice in sourceCircuit.CircuitDevices)
                circuitDeviceMap[sourceDevice.CircuitDeviceId] = Guid.NewGuid();

            // All device IDs of this circuit are mapped before this pass, so a branch link to a
            // device later in the list still resolves.
            foreach (var sourceDevice in sourceCircuit.CircuitDevices)
            {
                var newDeviceId = circuitDeviceMap[sourceDevice.CircuitDeviceId];

                // DeviceTypeId is remapped at the end

                Guid? newLimitId = null;
                // A limit ID that cannot be mapped becomes null instead of pointing back into the
                // source drawing.
                if (sourceDevice.LimitId != null && circuitLimitMap.TryGetValue(sourceDevice.LimitId.Value, out var l))
                    newLimitId = l;

                Guid? newBranchCircuitDeviceId = null;
                // Branch links resolve against devices of this circuit and of circuits copied
                // earlier. A link to a device of a circuit not yet copied ends up null.
                if (sourceDevice.BranchCircuitDeviceId != null &&
                    circuitDeviceMap.TryGetValue(sourceDevice.BranchCircuitDeviceId.Value, out var b))
                    newBranchCircuitDeviceId = b;

                // DeviceTypeId still holds the source device type here; Step 8 replaces it through
                // deviceTypeMap.
                var newDevice = new CircuitDevice
                {
                    CircuitDeviceId = newDeviceId,
                    DrawingId = newDrawingId,
                    EntityHandle = sourceDevice.EntityHandle,
                    DeviceTypeId = sourceDevice.DeviceTypeId,
                    Sequence = sourceDevice.Sequence,
                    IsOrigin = sourceDevice.IsOrigin,
                    IsEol = sourceDevice.IsEol,
                    CircuitId = newCircuitId,
                    LimitId = newLimitId,
                    TypeId = sourceDevice.TypeId,
                    DeviceId = sourceDevice.DeviceId,
                    MasterSequence = sourceDevice.MasterSequence,
                    OverrideLength = sourceDevice.OverrideLength,
                    PrevLength = sourceDevice.PrevLength,
                    OverideAddress = sourceDevice.OverideAddress,
                    Address = sourceDevice.Address,
                    BranchNo = sourceDevice.BranchNo,
                    BranchCircuitDeviceId = newBranchCircuitDeviceId, // ← New mapping
                    BranchNoLocked = sourceDevice.BranchNoLocked
                };
                dc.CircuitDevices.Add(newDevice);
            }

            // Devices are saved before PreviousSegmentsTable rows, which refer to them through
            // CircuitDeviceId.
            dc.SaveChanges(); // Ensure CircuitDevices exist before references

            // 8. Circuit Device Table (Pass 2: set up PreviousSegments refs)
            foreach (var sourceDevice in sourceCircuit.CircuitDevices)
            {
                var newDeviceId = circuitDeviceMap[sourceDevice.CircuitDeviceId];

                // Previous-segment rows whose segment was not copied in Step 3 are dropped.
                foreach (var psegsrc in sourceDevice.PreviousSegmentsTables)
                    if (labelMap.TryGetValue(psegsrc.SegmentId, out var psegid))
                    {
                        var newPrevSeg = new PreviousSegmentsTable
                        {
                            Id = Guid.NewGuid(),
                            CircuitDeviceId = newDeviceId,
                            SegmentId = psegid,
                            IsVirtual = psegsrc.IsVirtual,
                            CircuitId = newCircuitId
                        };
                        dc.PreviousSegmentsTables.Add(newPrevSeg);
                    }
            }

            // One save per circuit, so a failure here stops the copy with the earlier circuits
            // already written inside the transaction.
            dc.SaveChanges(); // Commit PreviousSegmentsTable and all devices for this circuit
        }
    }

    /// <summary>
    /// Runs last because it needs both the device types from Step 5 and the assembly configurations
    /// created in Step 6.
    /// </summary>
    static void UpdateDeviceDeviceTypeIds(
        WorkingDbModel dc,
        Guid destDrawingId,
        Dictionary<Guid, Guid> deviceTypeMap,
        Dictionary<Guid, Guid> assemblyConfigMap)
    {
        // Update AssemblyConfigurationId in DeviceTypes
        foreach (var deviceType in dc.DeviceTypes.Where(d =>
                     d.DrawingId == destDrawingId && d.AssemblyConfigurationId != null).ToList())
            if (assemblyConfigMap.TryGetValue(deviceType.AssemblyConfigurationId!.Value, out var newId))
                deviceType.AssemblyConfigurationId = newId;

        // With automatic detection disabled, this call is what makes the edits to the loaded
        // DeviceType entities visible to SaveChanges.
        dc.ChangeTracker.DetectChanges();
        dc.SaveChanges();

        // Device types whose source ID is not in the map keep their current value.
        foreach (var device in dc.CircuitDevices.Where(d =>
                     d.DrawingId == destDrawingId && d.DeviceTypeId != null).ToList())
            if (deviceTypeMap.TryGetValue(device.DeviceTypeId!.Value, out var newId))
                device.DeviceTypeId = newId;

        // A second explicit detection is needed for the CircuitDevice edits made after the
        // previous save.
        dc.ChangeTracker.DetectChanges();
        dc.SaveChanges();
    }

    /// <summary>
    /// Copies segment types only when their segment was copied in Step 3; those with a null or
    /// unmapped SegmentId are skipped.
    /// </summary>
    static void CopySegmentTypes(
        WorkingDbModel dc,
        Guid oldDrawingId,
        Guid newDrawingId,
        Dictionary<Guid, Guid> labelMap)
    {
        var sourceSegmentTypes = dc.SegmentTypes.Where(st => st.DrawingId == oldDrawingId).ToList();
        var newSegmentTypesList = new List<SegmentType>();
        foreach (var st in sourceSegmentTypes)
            if (st.SegmentId != null && labelMap.TryGetValue(st.SegmentId.Value, out var newSegId))
                newSegmentTypesList.Add(new SegmentType
                {
                    SegmentTypeId = Guid.NewGuid(),
                    DrawingId = newDrawingId,
                    EntityHandle = st.EntityHandle,
                    AllowedTypeId = st.AllowedTypeId,
                    SegmentId = newSegId
                });
        if (newSegmentTypesList.Any())
        {
            dc.SegmentTypes.AddRange(newSegmentTypesList);
            dc.SaveChanges();
        }
    }

    /// <summary>
    /// Copies segment-to-circuit rows for copied segments and points each one at the new circuit.
    /// </summary>
    static void CopySegmentCircuits(
        WorkingDbModel dc,
        Guid oldDrawingId,
        Guid newDrawingId,
        Dictionary<Guid, Guid> labelMap,
        Dictionary<Guid, Guid> circuitMap)
    {
        var sourceSegmentCircuits = dc.SegmentCircuits.Where(sc => sc.DrawingId == oldDrawingId).ToList();
        var newSegmentCircuitsList = new List<SegmentCircuits>();
        foreach (var sc in sourceSegmentCircuits)
            if (sc.SegmentId != null && labelMap.TryGetValue(sc.SegmentId.Value, out var newSegId))
            {
                // An allowed circuit that is null or was not copied in Step 6 becomes null; the
                // row is still copied.
                Guid? newCircuitId = null;
                if (sc.AllowedCircuitId != null && circuitMap.TryGetValue(sc.AllowedCircuitId.Value, out var cId))
                    newCircuitId = cId;
                newSegmentCircuitsList.Add(new SegmentCircuits
                {
                    SegmentCircuitId = Guid.NewGuid(),
                    DrawingId = newDrawingId,
                    EntityHandle = sc.EntityHandle,
                    AllowedCircuitId = newCircuitId,
                    SegmentId = newSegId
                });
            }

        // No save is made when no source row had a mapped segment.
        if (newSegmentCircuitsList.Any())
        {
            dc.SegmentCircuits.AddRange(newSegmentCircuitsList);
            dc.SaveChanges();
        }
    }
}
