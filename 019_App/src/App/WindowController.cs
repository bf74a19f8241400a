using System;
using System.Collections.Generic;
using System.Linq;
using jalnenex.master;
using jalnenex.master.Enums;
using jalnenex.serverdb;
using jalnenex.serverdb.Data;
using jalnenex.serverdb.Models;
using Microsoft.EntityFrameworkCore;

namespace App
{
    /// <summary>
    /// The logic behind the window's duplicate buttons, its manufacturer delete guard and the
    /// options of its data context. Each copy takes every column of its source row (a template's
    /// are copied one by one), gets a new key and " (Copy)" after its name, and is added to the
    /// window's data context; nothing is saved here. Groups and circuit templates are copied with the rows that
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
        /// The options of the window's data context on a saved server, built as
        /// ServerConnectionHelper builds them: with lazy loading, so a copied template's files load
        /// as the copy reads them.
        /// </summary>
        public static DbContextOptions<ServerDataMdfContext> ServerOptions(PreviousServer server)
        {
            return ServerConnectionHelper.CreateServerConnectionOptions(server.ServerName, server.DatabaseName,
                server.AuthConnectionType == ConnectionTypeEnum.WindowsAuth, server.UserName, server.Password);
        }

        /// <summary>
        /// A manufacturer may be deleted while no loaded cable or part points to its Guid.
        /// </summary>
        public bool CanDelete(Manufacturer manufacturer)
        {
            ServerDataMdfContext context = getContext();
            return context.Cables.Local.All(x => x.ManufacturerGuid != manufacturer.ManufacturerGuid)
                && context.DeviceTables.Local.All(x => x.ManufacturerGuid != manufacturer.ManufacturerGuid);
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

        /// <summary>
        /// Copies templates (the Duplicate Template button) with their parts and files.
        /// </summary>
        public List<Template> Duplicate(List<Template> templates)
        {
            List<Template> templateList = new List<Template>();
            foreach (Template template1 in templates)
            {
                Template template2 = new Template();
                template2.TemplateId = Guid.NewGuid();
                // Each copy gets fresh ids for the template and for every child row; file bytes and
                // names are carried over as they are.
                template2.IsSelected = template1.IsSelected;
                template2.TemplateName = template1.TemplateName + ResourceLookup.bd(-2065901863);
                foreach (TemplateDevice templateDevice1 in template1.TemplateDevices)
                {
                    TemplateDevice templateDevice2 = new TemplateDevice();
                    templateDevice2.TemplateDeviceId = Guid.NewGuid();
                    templateDevice2.DeviceId = templateDevice1.DeviceId;
                    // Children keep the source template's TemplateId while being added to the copy's
                    // collection.
                    templateDevice2.TemplateId = templateDevice1.TemplateId;
                    template2.TemplateDevices.Add(templateDevice2);
                }
                foreach (TemplateFile templateFile1 in template1.TemplateFiles)
                {
                    TemplateFile templateFile2 = new TemplateFile();
                    templateFile2.FileBytes = templateFile1.FileBytes;
                    templateFile2.FileExtension = templateFile1.FileExtension;
                    templateFile2.FileName = templateFile1.FileName;
                    templateFile2.SubDirectoryName = templateFile1.SubDirectoryName;
                    templateFile2.TemplateFileId = Guid.NewGuid();
                    templateFile2.TemplateId = templateFile1.TemplateId;
                    template2.TemplateFiles.Add(templateFile2);
                }
                templateList.Add(template2);
            }
            getContext().Templates.AddRange(templateList);
            return templateList;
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
