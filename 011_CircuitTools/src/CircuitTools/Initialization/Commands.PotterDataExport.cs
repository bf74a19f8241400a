/*
 * Builds panel export data for one manufacturer's panel entities and saves it as indented JSON to
 * a file the user picks. The command loads the working database into one tracked context and
 * builds lookups from its Local collections. It then assigns loop circuits found on that
 * manufacturer's entities without a panel model to a target (drawing, handle) through the local
 * function resolveSourceEntries. Next, for each panel entity, it walks the panel's own circuits
 * plus the circuits assigned to it, adding one loop per circuit and one point per usable device.
 * Problems are collected in several lists and shown in a Yes/No prompt before saving.
 */
using Autodesk.AutoCAD.Runtime;
using Exception = System.Exception;
using Microsoft.EntityFrameworkCore;
using AlriMex.EntityCache.Core;
using SytaRa.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows;
using zalrora.Helpers;
using CircuitTools.Logging;
using CircuitTools.Project;
using jalnenex.projectdb;
using jalnenex.workingdb;

namespace CircuitTools.Initialization
{
    public partial class Commands
    {
        [CommandMethod("atexport_potter_data", CommandFlags.UsePickSet)]
        [LogCommand]
        public void atexport_potter_data()
        {
            if (!EnsureLicensed()) return;

            // Nothing runs, and no message is shown, when no local project file is open.
            if (ProjectHelper.LocalProjectFilePath != null)
            {
                // The context lives until the end of this block, and the local function
                // resolveSourceEntries is only called inside it, so every Local read happens on an
                // open context.
                using var context = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(AlriMex.Infrastructure.Database.PathHelper.DefaultWorkingDatabaseName));

                // Nothing is saved through this context, so automatic change detection is turned
                // off.
                context.ChangeTracker.AutoDetectChangesEnabled = false;

                //load the data into the memory
                context.EntitiesTables.Load();
                // Loading the related tables tracks their rows, so the navigation properties read
                // below are filled from memory: DeviceTable, CircuitTemplate, Circuits,
                // CircuitPairs and EntityPropertiesTables.
                context.DeviceTables.Load();
                context.Manufacturers.Load();
                context.CircuitDevices.Load();
                context.Circuits.Load();
                context.CircuitTemplates.Load();
                context.EntityPropertiesTables.Load();
                context.PnlLoopTypeEnums.Load();
                context.LimitTypes.Load();

                //create a list to store the panels
                var panelList = new List<zalrora.PanelUI.Panel>();

                //create a list of errors
                var missingEntities = new List<string>();
                // Each list collects comma-joined text lines for the warning dialog, and any
                // non-empty list makes the save depend on a Yes answer.
                var missingSlcs = new List<string>();
                var missingDevice = new List<string>();
                var missingPointType = new List<string>();

                var missingFunctionPoint = new List<string>();
                var missingPnlModel = new List<string>();
                var missingCircuitDevice = new List<string>();

                // mappedPanelModels records renamed panel models, and missingInstructionStep
                // records loops exported under an entity chosen by resolveSourceEntries; both are
                // reported like the error lists.
                var mappedPanelModels = new List<string>();
                var missingInstructionStep = new List<string>();

                // Panel models in this set are exported without a report. A model ending in M
                // whose base name is in the set is exported under the base name. Any other model
                // is exported unchanged but reported. Matching ignores case.
                var modelsNotExported = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                {
                    "CAB-SVE-001", "CAB-SVE-002", "CAB-SVF-001", "CAB-SVF-002",
                    "SV5001-FF-01", "SV5002-FF-01", "SVC-001", "SVC-002"
                };

                // projectCache may be null, and every use below is null-conditional, falling back
                // to the raw device table or to no address.
                var projectCache = ServiceLocator.GetService<ProjectCache>();

                // Only entities whose device table carries this manufacturer's GUID are considered
                // below. The name match ignores case and the first match wins.
                var kamihira = context.Manufacturers.Local.FirstOrDefault(d => d.ManufacturerName.Equals("KAMIHIRA", StringComparison.OrdinalIgnoreCase))?.ManufacturerGuid;

                // Without the manufacturer there is nothing to export, so the user is warned and
                // the command stops.
                if (kamihira is null)
                {
                    WindowHelper.ShowMessageBox(JALNENEXMessageHelper.KAMIHIRA_MANUFACTURER_NOT_FOUND, JALNENEXPanelHelper.EXPORT_PANEL_DATA, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK);
                    return;
                }

                // Several rows with the same (DrawingId, EntityHandle) keep only the first, so
                // ToDictionary never sees a duplicate key.
                var entitiesByDrawing = context.EntitiesTables.Local
                    .GroupBy(d => (d.DrawingId, d.EntityHandle))
                    .ToDictionary(g => g.Key, g => g.First());

                // Limit type ids flagged IsAllowed; resolveSourceEntries uses them to pick which
                // device decides whether a circuit is placed under a non-circuit device.
                var allowedLimitTypes = context.LimitTypes.Local
                    .Where(lt => lt.IsAllowed)
                    .Select(lt => lt.TypeId)
                    .ToHashSet();

                // Devices with an empty CircuitId belong to no circuit. They are grouped by the
                // entity they sit on so resolveSourceEntries can find them.
                var nonSlcDevicesByDrawingAndEntity = context.CircuitDevices.Local
                    .Where(cd => cd.CircuitId == Guid.Empty)
                    .GroupBy(cd => (cd.DrawingId, cd.EntityHandle))
                    .ToDictionary(g => g.Key, g => g.ToList());

                // Circuit lookup by id, keeping the first of any duplicates, used by
                // resolveSourceEntries to follow circuit pairs.
                var circuitsById = context.Circuits.Local
                    .GroupBy(c => c.CircuitId)
                    .ToDictionary(g => g.Key, g => g.First());


                // Maps a target (drawing, handle) to the loop circuits that are exported under
                // that entity, each paired with the entity the circuit was found on.
                var slcDevicesByCircuit = new Dictionary<(Guid DrawingId, string EntityHandle), List<(Circuit Circuit, EntitiesTable Entity)>>();

                foreach (var c in context.Circuits.Local)
                {
                    // Only loop circuits sitting on a manufacturer device without a panel model
                    // are assigned here. Circuits on panel entities are reached later through
                    // entity1.Circuits.
                    if (c.CircuitTemplate?.PnlLoopTypeId is 1 or 2 // Slc or RS485
                        && c.DrawingId != null
                        && c.EntityHandle != null
                        && entitiesByDrawing.TryGetValue((c.DrawingId.Value, c.EntityHandle), out var entity)
                        && entity.DeviceTable is { } e && e.ManufacturerGuid == kamihira && e.PnlModel is null)
                    {
                        // Returns the entity that should carry this circuit's loop, or null when
                        // none can be resolved.
                        var exportTuple = resolveSourceEntries(c);

                        // The unbraced if covers only the Add below, and the blank line does not
                        // change that; unresolved circuits are reported by name or id with the
                        // part number or handle.
                        if (exportTuple is null)

                            missingDevice.Add($"{(string.IsNullOrWhiteSpace(c.CircuitName) ? c.CircuitId.ToString() : c.CircuitName)}, entity_handle: {entity.DeviceTable?.PartNo ?? entity.EntityHandle}");
                        else
                        {

                            // Creates the list on the first circuit for a target, so later
                            // circuits for the same target append to it.
                            if (!slcDevicesByCircuit.ContainsKey(exportTuple.Value))
                            {
                                slcDevicesByCircuit[exportTuple.Value] = new List<(Circuit, EntitiesTable)>();
                            }

                            slcDevicesByCircuit[exportTuple.Value].Add((c, entity));

                        }
                    }

                }

                // Counts every panel entity visited and is used only in fallback names, so the
                // third panel without a name becomes "TBA 3".
                int entityNo = 0;

                //loop through each entities from the table
                foreach (var entity1 in context.EntitiesTables.Local.Where(ed => ed.DeviceTable is { } e && e.ManufacturerGuid == kamihira && e.PnlModel is not null))
                {

                    // Incremented before the name check, so numbering follows the order of the
                    // Local collection, including panels that have names.
                    entityNo++;

                    // m keeps the stored model for the mapping report, while panelModel may be
                    // shortened below.
                    var m = entity1.DeviceTable.PnlModel;

                    var panelModel = m;

                    //if in the modelsNotExported
                    if (!modelsNotExported.Contains(panelModel) && panelModel.EndsWith("M", StringComparison.OrdinalIgnoreCase) && modelsNotExported.Contains(panelModel[..^1]))
                    {
                        panelModel = panelModel[..^1];

                        mappedPanelModels.Add($"{entity1.EntityHandle},{m},{panelModel}");
                    }
                    else if (!modelsNotExported.Contains(panelModel))
                    {
                        missingPnlModel.Add($"{entity1.EntityHandle},{panelModel}");
                    }

                    // Slc starts empty, so a panel with no usable circuits is still exported with
                    // an empty loop list.
                    var panel = new zalrora.PanelUI.Panel()
                    {
                        PanelModel = panelModel,
                        Slc = new()
                    };

                    // The first "panel_name" property wins, compared without case; its value is
                    // trimmed before use.
                    var panelNameFromEntityPropertyTable = entity1.EntityPropertiesTables.FirstOrDefault(d => d.EntityPropertyName.Equals("panel_name", StringComparison.OrdinalIgnoreCase))?.EntityPropertyValue;

                    if (string.IsNullOrWhiteSpace(panelNameFromEntityPropertyTable))
                    {
                        // Blank or missing names get a numbered placeholder and are reported with
                        // the entity handle.
                        panel.PanelName = $"TBA {entityNo}";

                        missingEntities.Add($"{entity1.EntityHandle},{panel.PanelName}");

                    }
                    else
                    {
                        panel.PanelName = panelNameFromEntityPropertyTable.Trim();
                    }


                    // The panel's own circuits come first, and the circuits assigned through
                    // slcDevicesByCircuit are appended after them.
                    IEnumerable<Circuit> allCircuits = entity1.Circuits.AsEnumerable();

                    // Stays null when no circuits were assigned to this panel, which makes the
                    // instruction check below false.
                    HashSet<Guid>? matchedSlcInstruction = null;

                    if (slcDevicesByCircuit.TryGetValue((entity1.DrawingId, entity1.EntityHandle), out var slcInstructionCircuits))
                    {
                        // Ids of the assigned circuits, so the loop below can tell them apart from
                        // the panel's own circuits.
                        matchedSlcInstruction = slcInstructionCircuits.Select(sc => sc.Item1.CircuitId).ToHashSet();

                        // Assigned circuits are ordered by the part number of the entity they were
                        // found on, ignoring case, then by circuit id, giving a stable export
                        // order.
                        allCircuits = allCircuits.Concat(slcInstructionCircuits.OrderBy(o => o.Item2.DeviceTable?.PartNo, StringComparer.OrdinalIgnoreCase).ThenBy(t => t.Item1.CircuitId)
                           .Select(s => s.Item1));
                    }


                    // Only loops of type 2 use and advance this counter; type 1 loops always get
                    // 255. For types 2, 1, 2 the addresses are 1, 255, 2.
                    int newAddress = 1;

                    //foreach in entity slc
                    foreach (var entitySlc in allCircuits)
                    {
                        // Circuits without a template are reported and skipped. Circuits whose
                        // template has any other loop type are skipped by the next check without a
                        // report.
                        if (entitySlc.CircuitTemplate is null)
                        {
                            var cName = string.IsNullOrWhiteSpace(entitySlc.CircuitName) ? entitySlc.CircuitId.ToString() : entitySlc.CircuitName;

                            missingSlcs.Add($"{panel.PanelName},{cName}");
                            continue;
                        }

                        if (entitySlc.CircuitTemplate.PnlLoopTypeId is 1 or 2)
                        {
                            var slc = new zalrora.PanelUI.Slc()
                            {
                                Address = entitySlc.CircuitTemplate.PnlLoopTypeId is 1 ? 255 : newAddress,
                                Points = new(),
                            };


                            // Unnamed loops get "TBA" plus their address, for example "TBA 255",
                            // and are reported.
                            if (!string.IsNullOrWhiteSpace(entitySlc.CircuitName))
                            {
                                slc.Name = entitySlc.CircuitName.Trim();
                            }
                            else
                            {
                                slc.Name = $"TBA {slc.Address}";
                                missingCircuitDevice.Add($"{panel.PanelName},{slc.Address},{slc.Name}");
                            }



                            // Assigned circuits are reported so the user can confirm that they go
                            // into wiring instructions.
                            if (slcDevicesByCircuit.ContainsKey((entity1.DrawingId, entity1.EntityHandle)) && matchedSlcInstruction?.Contains(entitySlc.CircuitId) is true)
                            {
                                // First cannot fail here, because matchedSlcInstruction was built
                                // from this same list. Item2 is the entity the circuit was found
                                // on.
                                var circuitInstruction = slcDevicesByCircuit[(entity1.DrawingId, entity1.EntityHandle)].First(w => w.Item1.CircuitId == entitySlc.CircuitId).Item2;

                                missingInstructionStep.Add($"{panel.PanelName},{slc.Name},{circuitInstruction.DeviceTable?.PartNo ?? circuitInstruction.EntityHandle}");
                            }

                            // Points follow MasterSequence order. The whole Local collection is
                            // scanned once per loop circuit.
                            foreach (var circuitDevice in context.CircuitDevices.Local.Where(cb => cb.CircuitId == entitySlc.CircuitId).OrderBy(d => d.MasterSequence))
                            {
                                // Devices without a device table are skipped without a report.
                                if (circuitDevice.DeviceTable is null)
                                    continue;

                                // The cache may supply a different effective table for the device
                                // type; otherwise the device's own table is used.
                                var deviceTable = projectCache?.ResolveEffectiveDeviceTable(circuitDevice.DeviceTypeId, circuitDevice.DeviceTable) ?? circuitDevice.DeviceTable;
                                //check if pnl_point_type_id is exist

                                if (deviceTable.PnlPointTypeId is null)
                                {
                                    var deviceTypeId = circuitDevice.DeviceTypeId;
                                    Guid? assemblyConfigurationId = deviceTypeId is null ? null : projectCache?.DeviceTypes.Get(deviceTypeId.Value)?.Entity?.AssemblyConfigurationId;

                                    // A missing point type is reported unless the device type has
                                    // no assembly configuration while the entity has at least one
                                    // in the cache. With no cache, the count is null, the
                                    // comparison is false, and the device is reported. Either way
                                    // the device gets no point.
                                    if (!(assemblyConfigurationId is null && projectCache?.GetAssemblyConfigurationsByEntity(circuitDevice.DrawingId, circuitDevice.EntityHandle)?.Count > 0))
                                        missingPointType.Add($"{panel.PanelName},{slc.Name},{circuitDevice.EntityHandle},{deviceTable.PartNo}");
                                }
                                else if (deviceTable.PnlFunctionTypeId is null)
                                    missingFunctionPoint.Add($"{panel.PanelName},{slc.Name},{circuitDevice.EntityHandle},{deviceTable.PartNo}");
                                else
                                {
                                    //resolve the new device address for the sequencer
                                    int? newDeviceAddress = projectCache?.AddressSequencer.GetDeviceAddress(circuitDevice.CircuitDeviceId)?.Address;

                                    //grab the panel name from the entity object
                                    var devicePanelName = circuitDevice.EntitiesTable?.EntityPropertiesTables.FirstOrDefault(w=>w.EntityPropertyName.Equals(JALNENEXPanelHelper.PANEL_NAME, StringComparison.OrdinalIgnoreCase))?.EntityPropertyValue;

                                    // Example: no panel-name property, no sequencer address and
                                    // MasterSequence 7 give Name "TBA 7" and Address 0.
                                    var devicePoint = new zalrora.PanelUI.Point()
                                    {
                                        //pnl_name from entityPropertyTable
                                        Name = !string.IsNullOrWhiteSpace(devicePanelName) ? devicePanelName.Trim() : $"TBA {newDeviceAddress ?? circuitDevice.MasterSequence}",

                                        //reference from project
                                        Address = newDeviceAddress ?? 0,

                                        //reference from project
                                        Type = deviceTable.PnlPointTypeId.Value,

                                        //reference from project
                                        Function = deviceTable.PnlFunctionTypeId.Value,

                                        Points = new()
                                    };

                                    // The point is added even when its address could not be
                                    // resolved and is 0.
                                    slc.Points.Add(devicePoint);

                                    // Sub-points are built only when the sequencer supplied an
                                    // address.
                                    if (newDeviceAddress.HasValue)
                                    {
                                        // Sub-addresses start at PnlSubAddressStart, or 0, and
                                        // grow by one for each sub-point added. With start 1, Sub1
                                        // and Sub3 set and Sub2 null, Sub1 gets 1 and Sub3 gets 2.
                                        int newSubAdress = deviceTable.PnlSubAddressStart ?? 0;

                                        //pnl_point_type_id_sub1
                                        AddPanelPoint(deviceTable.PnlPointTypeIdSub1, deviceTable.PnlFunctionTypeIdSub1);

                                        //pnl_point_type_id_sub2
                                        AddPanelPoint(deviceTable.PnlPointTypeIdSub2, deviceTable.PnlFunctionTypeIdSub2);

                                        //pnl_point_type_id_sub3
                                        AddPanelPoint(deviceTable.PnlPointTypeIdSub3, deviceTable.PnlFunctionTypeIdSub3);

                                        //pnl_point_type_id_sub4
                                        AddPanelPoint(deviceTable.PnlPointTypeIdSub4, deviceTable.PnlFunctionTypeIdSub4);


                                        // Captures devicePoint and newSubAdress, so the Sub1 to
                                        // Sub4 call order above sets the sub-addresses.
                                        void AddPanelPoint(int? subPoint, int? subFunction)
                                        {

                                            // Built before knowing whether it is kept; a null type
                                            // or function becomes 0.
                                            var devicePointName = new zalrora.PanelUI.Point()
                                            {

                                                //pnl_point_type_id_sub1
                                                Type = subPoint ?? 0,

                                                //pnl_function_type_id_sub1
                                                Function = subFunction ?? 0,

                                                Address = newSubAdress
                                            };

                                            // Only a set point type adds the sub-point and uses up
                                            // an address.
                                            if (subPoint != null)
                                            {
                                                devicePoint.Points.Add(devicePointName);

                                                newSubAdress = newSubAdress + 1;
                                            }

                                            // The sub-point is already in the list when its type
                                            // is set, so a type with no function leaves an entry
                                            // with Address 0 and Name null, while its address
                                            // number is still used up.
                                            if (subPoint == null || subFunction == null)
                                            {
                                                devicePointName.Address = 0;

                                                devicePointName.Name = null;
                                            }
                                        }

                                    }

                                }
                            }

                            // Advanced after the loop is built, so the next type 2 loop gets the
                            // next number.
                            if (entitySlc.CircuitTemplate.PnlLoopTypeId is 2)
                            {
                                newAddress += 1;
                            }

                            // The loop is added after its points, even when no device produced a
                            // point.
                            panel.Slc.Add(slc);

                        }
                    }

                    // Every visited panel entity is exported, whatever its loops held.
                    panelList.Add(panel);

                }

                // Only the report, the dialog and the file write run inside this try; errors there
                // are logged and shown.
                try
                {

                    // No manufacturer panel entities were found, so there is nothing to save.
                    if (!panelList.Any())
                    {
                        WindowHelper.ShowMessageBox(JALNENEXMessageHelper.NO_DATA_FOUND_IN_DRAWING, JALNENEXPanelHelper.EXPORT_PANEL_DATA, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK);
                        return;
                    }

                    // A mapped model alone is enough to raise the prompt.
                    if (missingEntities.Any() || missingSlcs.Any() || missingDevice.Any() || missingPointType.Any() || missingFunctionPoint.Any() || missingPnlModel.Any() || missingCircuitDevice.Any() || mappedPanelModels.Any() || missingInstructionStep.Any())
                    {
                        // Each section lists at most 20 entries and then a count of the rest, so
                        // 25 entries show 20 lines and "+5 more...".
                        var builder = new StringBuilder("Issues found during the export process:");

                        builder.AppendLine();

                        builder.AppendLine();

                        if (missingInstructionStep.Any())
                        {
                            builder.AppendLine($"{missingInstructionStep.Count} slc/circuit/instruction mapping found and exporting into 'slc_wiring_instructions' (verify if this is intended):");

                            foreach (var des in missingInstructionStep.Take(20))
                                builder.AppendLine($"  - {des}");

                            if (missingInstructionStep.Count > 20)
                                builder.AppendLine($"    +{missingInstructionStep.Count - 20} more...");

                            builder.AppendLine();
                        }

                        if (missingDevice.Any())
                        {
                            builder.AppendLine($"{missingDevice.Count} devices no device table (OK to skip):");

                            foreach (var des in missingDevice.Take(20))
                                builder.AppendLine($"  - {des}");

                            if (missingDevice.Count > 20) builder.AppendLine($"    +{missingDevice.Count - 20} more...");

                            builder.AppendLine();
                        }

                        if (mappedPanelModels.Any())
                        {
                            builder.AppendLine($"{mappedPanelModels.Count} panel models mapped to their base model:");

                            foreach (var des in mappedPanelModels.Take(20))
                                builder.AppendLine($"  - {des}");

                            if (mappedPanelModels.Count > 20) builder.AppendLine($"    +{mappedPanelModels.Count - 20} more...");

                            builder.AppendLine();
                        }

                        if (missingPnlModel.Any())
                        {
                            builder.AppendLine($"{missingPnlModel.Count} panels are missing the panel model (OK to skip):");

                            foreach (var des in missingPnlModel.Take(20))
                                builder.AppendLine($"  - {des}");

                            if (missingPnlModel.Count > 20)
                                builder.AppendLine($"    +{missingPnlModel.Count - 20} more...");

                            builder.AppendLine();
                        }

                        if (missingEntities.Any())
                        {
                            builder.AppendLine($"{missingEntities.Count} panels with no name (using TBA naming):");

                            foreach (var des in missingEntities.Take(20))
                                builder.AppendLine($"  - {des}");

                            if (missingEntities.Count > 20) builder.AppendLine($"    +{missingEntities.Count - 20} more...");

                            builder.AppendLine();
                        }

                        if (missingCircuitDevice.Any())
                        {
                            builder.AppendLine($"{missingCircuitDevice.Count} slcs with no circuit name (using TBA naming):");

                            foreach (var des in missingCircuitDevice.Take(20))
                                builder.AppendLine($"  - {des}");

                            if (missingCircuitDevice.Count > 20) builder.AppendLine($"    +{missingCircuitDevice.Count - 20} more...");

                            builder.AppendLine();
                        }

                        if (missingPointType.Any())
                        {
                            builder.AppendLine($"{missingPointType.Count} devices with no point type:");

                            foreach (var des in missingPointType.Take(20))
                                builder.AppendLine($"  - {des}");

                            if (missingPointType.Count > 20) builder.AppendLine($"    +{missingPointType.Count - 20} more...");

                            builder.AppendLine();
                        }

                        if (missingFunctionPoint.Any())
                        {
                            builder.AppendLine($"{missingFunctionPoint.Count} devices with no function point:");

                            foreach (var des in missingFunctionPoint.Take(20))
                                builder.AppendLine($"  - {des}");

                            if (missingFunctionPoint.Count > 20) builder.AppendLine($"    +{missingFunctionPoint.Count - 20} more...");

                            builder.AppendLine();
                        }

                        if (missingSlcs.Any())
                        {
                            builder.AppendLine($"{missingSlcs.Count} slc are no circuit templates (OK to skip):");

                            foreach (var des in missingSlcs.Take(20))
                                builder.AppendLine($"  - {des}");

                            if (missingSlcs.Count > 20) builder.AppendLine($"    +{missingSlcs.Count - 20} more...");

                            builder.AppendLine();
                        }

                        builder.AppendLine("Continue saving the file? (No will exit the process)");

                        // The default button is No, and any answer other than Yes ends the command
                        // without saving.
                        if (WindowHelper.ShowMessageBox(builder.ToString(), JALNENEXPanelHelper.EXPORT_PANEL_DATA, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                            return;
                    }

                    //ask user for save folder
                    var saveFileDialog = new Microsoft.Win32.SaveFileDialog()
                    {
                        Title = JALNENEXPanelHelper.EXPORT_PANEL_DATA,
                        DefaultExt = JALNENEXFileHelper.JSON,
                        AddExtension = true,
                        OverwritePrompt = true,
                        FileName = zalrora.Runtime.Project.CurrentProjectName + "_panel_data",
                        Filter = JALNENEXFilterHelper.JSON_FILTER
                    };


                    //show the dialog to the user
                    if (saveFileDialog.ShowDialog() == true)
                    {
                        // Null properties, such as the Name cleared on sub-points, are left out of
                        // the JSON.
                        var options = new JsonSerializerOptions
                        {
                            WriteIndented = true,

                            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
                        };

                        //serialize the object
                        string jsonSerialised = System.Text.Json.JsonSerializer.Serialize(panelList, options);

                        //write to file
                        System.IO.File.WriteAllText(saveFileDialog.FileName, jsonSerialised);

                    }

                }
                catch (Exception ex)
                {
                    //log the exception
                    SytaRa.Logging.ErrorLogger.LogException(ex);
                    // Shown after logging, with the exception message as text.
                    WindowHelper.ShowMessageBox(ex.Message, JALNENEXPanelHelper.EXPORT_PANEL_DATA, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK);

                }

                // Ends the command; only the local function follows.
                return;


                (Guid DrawingId, string EntityHandle)? resolveSourceEntries(Circuit currentCircuit)
                {
                    // Returns null for an unknown circuit or one whose template is not a type 1 or
                    // 2 loop. A circuit with exactly one pair is replaced by its partner, which
                    // becomes null when the partner id is unknown.
                    if (!circuitsById.TryGetValue(currentCircuit.CircuitId, out var currentFirstParent) || currentFirstParent.CircuitTemplate?.PnlLoopTypeId is not 1 and not 2) return null;

                    else if (currentFirstParent.CircuitPairs.Count is 1)
                    {
                        _ = circuitsById.TryGetValue(currentFirstParent.CircuitPairs.First().CircuitId, out currentFirstParent);
                    }


                    // The parent must sit on a loaded entity, or no target can be returned.
                    if (currentFirstParent?.DrawingId is null || currentFirstParent.EntityHandle is null ||
                        !entitiesByDrawing.TryGetValue((currentFirstParent.DrawingId.Value, currentFirstParent.EntityHandle), out var slcEntity)) return null;

                    // Uses the parent's navigation collection when it has devices, and otherwise
                    // scans Local by CircuitId.
                    var circuitDevices = currentFirstParent.CircuitDevices.Any() ? currentFirstParent.CircuitDevices : context.CircuitDevices.Local.Where(d => d.CircuitId == currentFirstParent.CircuitId).AsEnumerable();

                    // This runs only when the parent's entity also carries devices with no
                    // circuit, and the current circuit owns the first device in order whose limit
                    // type is unset or allowed. In that case the circuit is placed under the
                    // non-circuit device at the parent's lowest MasterSequence, not under the
                    // parent entity.
                    if (nonSlcDevicesByDrawingAndEntity.TryGetValue((currentFirstParent.DrawingId.Value, currentFirstParent.EntityHandle), out var devicesAsInstruction) &&
                    currentCircuit.CircuitId == circuitDevices
                        .OrderBy(t => t.MasterSequence)
                        .FirstOrDefault(t => t.TypeId == null || allowedLimitTypes.Contains(t.TypeId.Value))?.CircuitId)
                    {
                        // When no non-circuit device has that order, the circuit is skipped.
                        var firstSlcOrderMatched = devicesAsInstruction.FirstOrDefault(nsd => nsd.MasterSequence == circuitDevices.Select(td => td.MasterSequence).OrderBy(t => t).First());

                        // No non-circuit device with that MasterSequence, or one without a device
                        // table, leaves the circuit unresolved.
                        var instructionDeviceTable = firstSlcOrderMatched?.DeviceTable;

                        if (instructionDeviceTable == null)
                            return null;

                        // A part number ending in M that is not in the model set is skipped,
                        // compared without case.
                        if (instructionDeviceTable.PartNo.EndsWith("M", StringComparison.OrdinalIgnoreCase) && !modelsNotExported.Contains(instructionDeviceTable.PartNo))
                            return null;

                        // The effective table from the cache decides whether the hosting device
                        // has a panel model.
                        var deviceDo = projectCache?.ResolveEffectiveDeviceTable(firstSlcOrderMatched.DeviceTypeId, instructionDeviceTable) ?? instructionDeviceTable;

                        // A device whose effective table has no panel model cannot host the loop, so
                        // the circuit is skipped.
                        return deviceDo.PnlModel is null ? null : (firstSlcOrderMatched.DrawingId, firstSlcOrderMatched.EntityHandle);
                    }

                    // By default the loop is exported under the parent circuit's own entity.
                    return (currentFirstParent.DrawingId.Value, currentFirstParent.EntityHandle);

                }

            }

        }

    }
}
