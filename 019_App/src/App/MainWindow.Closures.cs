using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using jalnenex.master;
using jalnenex.serverdb.Data;
using jalnenex.serverdb.Models;
using Microsoft.EntityFrameworkCore;

namespace App
{
    /// <summary>
    /// The small state holders the window's handlers build: the captured values of a handler and
    /// the tests it hands to LINQ, and the cached delegates used to order and name parts lists.
    /// </summary>
    public sealed partial class MainWindow
    {
        /// <summary>
        /// Applies a connection change on the UI thread: a set-up connection opens a data context
        /// on the current server and loads every table and the part filters; a torn-down one
        /// drops the context and empties the grids.
        /// </summary>
        private sealed class DispatchState
        {
            public bool dataConnectionSetup;
            public MainWindow ownerWindow;

            public void Invoke()
            {
                ownerWindow.BusyIndicator.IsBusy = true;
                try
                {
                    ServerDataMdfContext context = null;
                    if (dataConnectionSetup)
                    {
                        PreviousServer server = ServerDataHelper.ConnectionWindowSettingsInstance.GetCurrentServer;
                        context = new ServerDataMdfContext(WindowController.ServerOptions(server));
                        ownerWindow.ServerName = server.ServerName;
                    }
                    ownerWindow.GetDataContext()?.Dispose();
                    ownerWindow.SetDataContext(context);
                    ownerWindow.IsConnected = dataConnectionSetup;
                    ownerWindow.LoadMasterData();
                    ownerWindow.LoadFilters();
                }
                finally
                {
                    ownerWindow.BusyIndicator.IsBusy = false;
                }
            }
        }

        /// <summary>
        /// Tells whether a reloaded row is the one that was current before the reload, by its key
        /// values.
        /// </summary>
        private sealed partial class SelectionContext
        {
            public bool Matches(Template row) => SameRow(template, row);
            public bool Matches(TemplateDevice row) => SameRow(templateDevice, row);
            public bool Matches(DeviceTable row) => SameRow(deviceTable, row);
            public bool Matches(Cable row) => SameRow(cable, row);
            public bool Matches(ConduitTable row) => SameRow(conduitTable, row);
            public bool Matches(Category row) => SameRow(category, row);
            public bool Matches(LimitType row) => SameRow(limitType, row);
            public bool Matches(Manufacturer row) => SameRow(manufacturer, row);
            public bool Matches(ProductLine row) => SameRow(productLine, row);
            public bool Matches(DefaultBlockDefinition row) => SameRow(defaultBlock, row);
            public bool Matches(DeviceTypeTemplate row) => SameRow(deviceTypeTemplate, row);
            public bool Matches(DeviceTypeTemplateGroup row) => SameRow(deviceTypeTemplateGroup, row);
            public bool Matches(DeviceTypeTemplateDevice row) => SameRow(deviceTypeTemplateDevice, row);
            public bool Matches(CircuitLimitTemplate row) => SameRow(circuitLimitTemplate, row);
            public bool Matches(CircuitTemplate row) => SameRow(circuitTemplate, row);
            public bool Matches(CircuitTemplateDevice row) => SameRow(circuitTemplateDevice, row);
            public bool Matches(CircuitTemplateGroup row) => SameRow(circuitTemplateGroup, row);
            public bool Matches(AssemblyPartsTable row) => SameRow(assemblyPartsTable, row);
            public bool Matches(SystemsTable row) => SameRow(systemsTable, row);
            public bool MatchesDeviceTable(DeviceTable row) => SameRow(deviceTable, row);
            public bool MatchesPartDeviceTable(DeviceTable row) => SameRow(partDeviceTable, row);
            public bool MatchesFilteredDeviceTable(DeviceTable row) => SameRow(filteredDeviceTable, row);

            private bool SameRow(object saved, object row)
            {
                if (saved == null || row == null)
                {
                    return false;
                }
                var entry = owner.GetDataContext().Entry(row);
                return entry.Metadata.FindPrimaryKey().Properties.All(key =>
                    Equals(key.PropertyInfo?.GetValue(saved), entry.Property(key.Name).CurrentValue));
            }
        }

        /// <summary>The device-type template group that parts are being added to.</summary>
        private sealed class DeviceGroupContext
        {
            public DeviceTypeTemplateGroup group;

            public bool MatchesGroup(DeviceTypeTemplateDevice device) => device.DeviceTypeTemplateGroupId == group.DeviceTypeTemplateGroupId;

            public bool MatchesGroup(DeviceTypeTemplateGroup other) => other.DeviceTypeTemplateGroupId == group.DeviceTypeTemplateGroupId;
        }

        /// <summary>A part chosen for a device-type template group.</summary>
        private sealed class DevicePartContext
        {
            public DeviceGroupContext templateGroup;
            public DeviceTable deviceTable;

            /// <summary>True for the group's row of this part.</summary>
            public bool MatchesDevice(DeviceTypeTemplateDevice device) => device.DeviceId == deviceTable.DeviceId && templateGroup.MatchesGroup(device);
        }

        /// <summary>The circuit template group that parts are being added to.</summary>
        private sealed class CircuitGroupContext
        {
            public CircuitTemplateGroup circuitTemplateGroup;
        }

        /// <summary>A part chosen for a circuit template group.</summary>
        private sealed class CircuitPartContext
        {
            public CircuitGroupContext templateGroupCapture;
            public DeviceTable deviceTable;

            /// <summary>True for the group's row of this part.</summary>
            public bool MatchesDevice(CircuitTemplateDevice device) => device.DeviceId == deviceTable.DeviceId
                && device.CircuitTemplateGroupId == templateGroupCapture.circuitTemplateGroup.CircuitTemplateGroupId;
        }

        /// <summary>The template-group parts being removed.</summary>
        private sealed class DeviceTypeTemplateDeviceCapture
        {
            public List<DeviceTypeTemplateDevice> devices;

            /// <summary>True for a part row in a group that a removed part belonged to.</summary>
            public bool MatchesGroup(DeviceTypeTemplateDevice device) => devices.Any(d => d.DeviceTypeTemplateGroupId == device.DeviceTypeTemplateGroupId);

            /// <summary>True for a group that a removed part belonged to.</summary>
            public bool MatchesGroup(DeviceTypeTemplateGroup group) => devices.Any(d => d.DeviceTypeTemplateGroupId == group.DeviceTypeTemplateGroupId);
        }

        /// <summary>
        /// Delegates made once and kept: the parts lists are ordered and written by part number,
        /// and the circuit templates left without a group are picked out for removal.
        /// </summary>
        private sealed class DelegateCache
        {
            public static readonly DelegateCache Instance = new DelegateCache();

            public static Func<DeviceTypeTemplateDevice, string> addPartsSortKeySelector;
            public static Func<DeviceTypeTemplateDevice, string> addPartsNameSelector;
            public static Func<DeviceTypeTemplateDevice, string> removePartsSortKeySelector;
            public static Func<DeviceTypeTemplateDevice, string> removePartsNameSelector;
            public static Func<CircuitTemplate, bool> circuitTemplateFilter;

            public string GetTemplateDeviceSortKey(DeviceTypeTemplateDevice device) => device.Device?.PartNo;

            public string GetTemplateDeviceName(DeviceTypeTemplateDevice device) => device.Device?.PartNo;

            public string GetTemplateDeviceSortKey2(DeviceTypeTemplateDevice device) => device.Device?.PartNo;

            public string GetTemplateDeviceName2(DeviceTypeTemplateDevice device) => device.Device?.PartNo;

            public bool FilterCircuitTemplate(CircuitTemplate template) => template.CircuitTemplateGroup == null;
        }
    }
}
