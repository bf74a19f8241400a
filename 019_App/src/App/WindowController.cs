using System;
using System.Collections.Generic;
using System.Linq;
using jalnenex.serverdb.Data;
using jalnenex.serverdb.Models;
using Microsoft.EntityFrameworkCore;

namespace App
{
    /// <summary>
    /// The copy logic behind the window's duplicate buttons. Each copy takes every column of its
    /// source row, gets a new key and " (Copy)" after its name, and is added to the window's data
    /// context; nothing is saved here. Groups and circuit templates are copied with the rows that
    /// belong to them. The first copy in each returned list is the one the window selects.
    /// </summary>
    public sealed class WindowController
    {
        private const string CopySuffix = " (Copy)";

        private readonly Func<ServerDataMdfContext> getContext;

        public WindowController(MainWindow window) : this(window.GetDataContext)
        {
        }

        public WindowController(Func<ServerDataMdfContext> getContext)
        {
            this.getContext = getContext;
        }

        /// <summary>
        /// Copies parts (the Duplicate Devices button).
        /// </summary>
        public List<DeviceTable> at(List<DeviceTable> devices)
        {
            return devices.Select(device =>
            {
                return CopyRow(device, copy => copy.PartNo += CopySuffix);
            }).ToList();
        }

        /// <summary>
        /// Copies device-type template groups with their templates and parts (the button between
        /// Add and Delete under the template groups).
        /// </summary>
        public List<DeviceTypeTemplateGroup> GetChildrenItems(List<DeviceTypeTemplateGroup> groups)
        {
            ServerDataMdfContext context = getContext();
            return groups.Select(group =>
            {
                DeviceTypeTemplateGroup copy = CopyRow(group, g => g.TemplateName += CopySuffix);
                foreach (DeviceTypeTemplate template in context.DeviceTypeTemplates.Local.Where(t => t.DeviceTypeTemplateGroupId == group.DeviceTypeTemplateGroupId).ToList())
                {
                    CopyRow(template, t => t.DeviceTypeTemplateGroupId = copy.DeviceTypeTemplateGroupId);
                }
                foreach (DeviceTypeTemplateDevice device in context.DeviceTypeTemplateDevices.Local.Where(d => d.DeviceTypeTemplateGroupId == group.DeviceTypeTemplateGroupId).ToList())
                {
                    CopyRow(device, d => d.DeviceTypeTemplateGroupId = copy.DeviceTypeTemplateGroupId);
                }
                return copy;
            }).ToList();
        }

        public List<DeviceTypeTemplate> Duplicate(List<DeviceTypeTemplate> templates)
        {
            return templates.Select(template =>
            {
                return CopyRow(template, copy => copy.Name += CopySuffix);
            }).ToList();
        }

        public List<CircuitTemplateGroup> Duplicate(List<CircuitTemplateGroup> groups)
        {
            ServerDataMdfContext context = getContext();
            return groups.Select(group =>
            {
                CircuitTemplateGroup copy = CopyRow(group, g => g.TemplateName += CopySuffix);
                foreach (CircuitTemplate template in context.CircuitTemplates.Local.Where(t => t.CircuitTemplateGroupId == group.CircuitTemplateGroupId).ToList())
                {
                    CopyCircuitTemplate(template, t => t.CircuitTemplateGroupId = copy.CircuitTemplateGroupId);
                }
                foreach (CircuitTemplateDevice device in context.CircuitTemplateDevices.Local.Where(d => d.CircuitTemplateGroupId == group.CircuitTemplateGroupId).ToList())
                {
                    CopyRow(device, d => d.CircuitTemplateGroupId = copy.CircuitTemplateGroupId);
                }
                return copy;
            }).ToList();
        }

        public List<CircuitTemplate> Duplicate(List<CircuitTemplate> templates)
        {
            return templates.Select(template =>
            {
                return CopyCircuitTemplate(template, copy => copy.CircuitName += CopySuffix);
            }).ToList();
        }

        /// <summary>
        /// A circuit template is copied with its circuit limits.
        /// </summary>
        private CircuitTemplate CopyCircuitTemplate(CircuitTemplate template, Action<CircuitTemplate> change)
        {
            CircuitTemplate copy = CopyRow(template, change);
            foreach (CircuitLimitTemplate limit in getContext().CircuitLimitTemplates.Local.Where(l => l.CircuitTemplateId == template.CircuitTemplateId).ToList())
            {
                CopyRow(limit, l => l.CircuitTemplateId = copy.CircuitTemplateId);
            }
            return copy;
        }

        /// <summary>
        /// Copies every column of the row into a new row with new Guid key values, applies the
        /// change (new name, new parent) and adds the row to the context.
        /// </summary>
        private T CopyRow<T>(T source, Action<T> change) where T : class, new()
        {
            ServerDataMdfContext context = getContext();
            var copy = new T();
            var entry = context.Entry(copy);
            entry.CurrentValues.SetValues(context.Entry(source).CurrentValues);
            foreach (var key in entry.Metadata.FindPrimaryKey().Properties.Where(p => p.ClrType == typeof(Guid)))
            {
                entry.Property(key.Name).CurrentValue = Guid.NewGuid();
            }
            change(copy);
            context.Add(copy);
            return copy;
        }
    }
}
