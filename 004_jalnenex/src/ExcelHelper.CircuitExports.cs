/*
 * Each of the four exports writes one table of catalog template data to an Excel workbook with
 * ClosedXML. Every method first loads the sets it needs into dc, which fills the Local collections
 * and the navigation properties between them. It then queries Local in memory into anonymous rows,
 * turns them into a DataTable, adds that table as a worksheet when there is at least one row, and
 * saves to fileName. The device-first exports join direction-0 links and sort their rows.
 * ExportOutputCircuits and ExportInputCircuits instead walk groups, templates and all devices,
 * keeping the combinations that a link or a voltage match accepts. The methods share no state
 * beyond dc.
 */
using System;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using System.Text.RegularExpressions;
using jalnenex.master.Classes;
using jalnenex.master.Extensions;
using jalnenex.serverdb.Data;
using jalnenex.serverdb.Models;
using jalnenex.master.Controls;
using jalnenex.master.Enums;
using System.Data;

namespace jalnenex
{
    /// <summary>
    /// The circuit-template exports, written for a catalog whose circuit models carry limit,
    /// direction and voltage columns that this catalog's models do not have. Nothing calls them.
    /// </summary>
    public partial class ExcelHelper
    {
        /// <summary>
        /// Writes one row per device, template and limit row for direction-0 circuit templates to a
        /// sheet built from a table named "deviceOutputCircuits".
        /// </summary>
        public static void ExportDeviceOutputCircuits(string fileName, ServerDataMdfContext dc)
        {
            // A new workbook starts with no worksheets, so the saved file holds at most the single
            // sheet added below.
            var wb = new XLWorkbook();

            // Loading every set fills the Local collections and their navigation properties. The
            // in-memory query below needs both.
            dc.DeviceTables.Load();
            // On a context that has already run an export, Load queries again but returns the
            // instances it already tracks without refreshing their values.
            dc.CircuitTemplateGroups.Load();
            dc.CircuitTemplateDevices.Load();
            dc.CircuitLimitTemplates.Load();
            dc.CircuitTemplates.Load();
            dc.LimitTypes.Load();
            // Cables, CircuitClasses and LimitTypes back the subCT navigations read in the sort
            // and the projection, and Manufacturers backs dEV.Manufacturer. Fix-up links only
            // entities that are already tracked.
            dc.Cables.Load();
            dc.CircuitClasses.Load();
            dc.Manufacturers.Load();

            // Runs in memory over Local. Each device is paired with every template row in
            // direction 0 for a group that lists it. Templates without limit rows still appear,
            // through the left join.
            var circuitTemplateSheet = (from dEV in dc.DeviceTables.Local
                                        join tmptGroupDEV in dc.CircuitTemplateGroups.Local
                                                .SelectMany(@group => @group.CircuitTemplates, (parent, child) => new { parent, child })
                                                .SelectMany(templs => templs.parent.CircuitTemplateDevices, (parent, child) => new { parent, child })
                                                .Where(templs => templs.child.CircuitDirection == 0)
                                        on dEV.DeviceId equals tmptGroupDEV.child.DeviceId
                                        join cirTmptGroupCT in dc.CircuitLimitTemplates.Local on tmptGroupDEV.parent.child.CircuitTemplateId equals cirTmptGroupCT.CircuitTemplateId into leftCT
                                        from subCT in leftCT.DefaultIfEmpty()
                                        orderby dEV.ReportSequence,
                                          dEV.PartNo,
                                          subCT.IsDefault descending,
                                          tmptGroupDEV.parent.parent.TemplateName,
                                          subCT.LimitTypes.Rank
                                        select new
                                        {
                                            // Inside the joined pairs, tmptGroupDEV.parent.parent
                                            // is the group, tmptGroupDEV.parent.child is the
                                            // template and tmptGroupDEV.child is the device link.
                                            // A device linked to a group whose template T1 has
                                            // three limit rows and T2 has two gets five rows.
                                            // IsDefault sorts ahead of TemplateName, so all of a
                                            // device's default limit rows come before its other
                                            // rows, across templates. A member taken through a
                                            // navigation keeps only the last name in the path, so
                                            // the cable name fills a member called Name.
                                            dEV.DeviceId,
                                            dEV.DeviceTypeTemplateGroupId,
                                            dEV.PartNo,
                                            dEV.Model,
                                            dEV.Description,
                                            dEV.IsCeilingMount,
                                            tmptGroupDEV.child.CircuitDirection,
                                            tmptGroupDEV.parent.parent.TemplateName,
                                            subCT.LimitTypes.Symbol,
                                            subCT.NominalAlarm,
                                            subCT.NominalStdby,
                                            tmptGroupDEV.parent.parent.SelectionGroup,
                                            tmptGroupDEV.parent.parent.SingleSelectionOnly,
                                            subCT.IsDefault,
                                            subCT.Deletable,
                                            subCT.Selectable,
                                            subCT.UseDefaultDescription,
                                            subCT.IsCldefault,
                                            subCT.ShowLabelDefault,
                                            subCT.NominalAlarmLow,
                                            subCT.NominalAlarmHigh,
                                            subCT.NominalStdbyLow,
                                            subCT.NominalStdbyHigh,
                                            dEV.RequiredVoltage,
                                            dEV.MinimumVoltage,
                                            subCT.OutputVolts,
                                            subCT.ReqdAlarmCurrent,
                                            subCT.ReqdStandbyCurrent,
                                            tmptGroupDEV.parent.child.ReqdQuantity,
                                            tmptGroupDEV.parent.child.ShowLabel,
                                            subCT.LabelFormat,
                                            subCT.CableId,
                                            subCT.Cables.Name,
                                            subCT.CircuitClassId,
                                            subCT.CircuitClasses.CircuitClassName,
                                            subCT.AdditionalWatts,
                                            subCT.AdditionalCurrentAlarm,
                                            dEV.ManufacturerGuid,
                                            dEV.Manufacturer.ManufacturerName,
                                            tmptGroupDEV.parent.child.DeviceTypeTemplateId,
                                            subCT.CircuitTemplateId,
                                            subCT.CL,
                                            subCT.TemplateDescription,
                                            subCT.AudioType,
                                            subCT.LayerState,
                                            subCT.CaliforniaState
                                        }).ToList();

            // A worksheet is added only when at least one row exists.
            if (circuitTemplateSheet.Any<dynamic>())
            {
                var circuitTemplateLimitTable = circuitTemplateSheet.CopyToDataTable();
                // The name is set before AddWorksheet because ClosedXML names the new worksheet
                // after the DataTable's TableName.
                circuitTemplateLimitTable.TableName = "deviceOutputCircuits";
                wb.AddWorksheet(circuitTemplateLimitTable);
            }

            // SaveAs writes the workbook to fileName. An IO error surfaces only here, after all
            // loads and queries have run.
            wb.SaveAs(fileName);
        }

        /// <summary>
        /// Writes direction-1 circuit template rows, one per group template limit row and linked
        /// device, to a table named "outputCircuits".
        /// </summary>
        public static void ExportOutputCircuits(string fileName, ServerDataMdfContext dc)
        {
            var wb = new XLWorkbook();

            // The c1 projection reads c.LimitTypes, c.Cables and c.CircuitClasses, and the select
            // reads device.Manufacturer, so these sets are loaded before the query for fix-up to
            // fill them.
            dc.DeviceTables.Load();
            dc.CircuitTemplateGroups.Load();
            dc.CircuitTemplateDevices.Load();
            dc.CircuitLimitTemplates.Load();
            dc.CircuitTemplates.Load();
            dc.LimitTypes.Load();
            dc.Cables.Load();
            dc.CircuitClasses.Load();
            dc.Manufacturers.Load();
            // This is a cross product, filtered by the where clause on line 746. Cost grows with
            // groups × templates × limit rows × devices × template-device links.
            var circuitTemplateSheet = (from circuitTemplateGroup in dc.CircuitTemplateGroups.Local
                                        from circuitTemplate in circuitTemplateGroup.CircuitTemplates
                                        from c1 in dc.CircuitLimitTemplates.Local.Where(c => c.CircuitTemplateId == circuitTemplate.CircuitTemplateId).Select(c => new
                                        {
                                            c.LimitTypes.Symbol,
                                            c.NominalAlarm,
                                            c.NominalStdby,
                                            circuitTemplateGroup.SelectionGroup,
                                            circuitTemplateGroup.SingleSelectionOnly,
                                            c.IsDefault,
                                            c.Deletable,
                                            c.Selectable,
                                            c.UseDefaultDescription,
                                            c.IsCldefault,
                                            c.ShowLabelDefault,
                                            c.NominalAlarmLow,
                                            c.NominalAlarmHigh,
                                            c.NominalStdbyLow,
                                            c.NominalStdbyHigh,
                                            circuitTemplate.Voltage,
                                            circuitTemplate.MinVoltage,
                                            c.OutputVolts,
                                            c.ReqdAlarmCurrent,
                                            c.ReqdStandbyCurrent,
                                            circuitTemplate.ReqdQuantity,
                                            circuitTemplate.ShowLabel,
                                            c.LabelFormat,
                                            c.CableId,
                                            c.Cables.Name,
                                            c.CircuitClassId,
                                            c.CircuitClasses.CircuitClassName,
                                            c.AdditionalWatts,
                                            c.AdditionalCurrentAlarm,
                                            c.CircuitTemplateId,
                                            c.CL,
                                            c.TemplateDescription,
                                            c.AudioType,
                                            c.LayerState,
                                            c.CaliforniaState
                                        })
                                        from device in dc.DeviceTables.Local
                                        from deviceCircuitTemplateGroup in dc.CircuitTemplateDevices
                                        .Local
                                        .Where(d => device.DeviceId == d.DeviceId
                                          && d.CircuitTemplateGroupId == circuitTemplateGroup.CircuitTemplateGroupId
                                          && d.CircuitDirection == 1)
                                       select new
                                       {
                                           // The link row supplies DeviceId, PartNo, Model,
                                           // Description and IsCeilingMount. The device row
                                           // supplies the voltages and the manufacturer, and c1
                                           // supplies the group, template and limit values copied
                                           // into it. With no orderby, rows follow the loop order:
                                           // group, template, limit row, device, link. A template
                                           // without limit rows yields no row here, unlike the
                                           // left join in ExportDeviceOutputCircuits. A group
                                           // whose template T has two limit rows, with one
                                           // direction-1 link to device D, yields two rows.
                                           deviceCircuitTemplateGroup.DeviceId,
                                           c1.CircuitTemplateId,
                                           deviceCircuitTemplateGroup.PartNo,
                                           deviceCircuitTemplateGroup.Model,
                                           deviceCircuitTemplateGroup.Description,
                                           deviceCircuitTemplateGroup.IsCeilingMount,
                                           circuitTemplateGroup.CircuitTemplateGroupId,
                                           deviceCircuitTemplateGroup.CircuitDirection,
                                           circuitTemplateGroup.TemplateName,
                                           c1.Symbol,
                                           c1.NominalAlarm,
                                           c1.NominalStdby,
                                           c1.SelectionGroup,
                                           c1.SingleSelectionOnly,
                                           c1.IsDefault,
                                           c1.Deletable,
                                           c1.Selectable,
                                           c1.UseDefaultDescription,
                                           c1.IsCldefault,
                                           c1.ShowLabelDefault,
                                           c1.NominalAlarmLow,
                                           c1.NominalAlarmHigh,
                                           c1.NominalStdbyLow,
                                           c1.NominalStdbyHigh,
                                           device.RequiredVoltage,
                                           device.MinimumVoltage,
                                           c1.OutputVolts,
                                           c1.ReqdAlarmCurrent,
                                           c1.ReqdStandbyCurrent,
                                           c1.ReqdQuantity,
                                           c1.ShowLabel,
                                           c1.LabelFormat,
                                           c1.CableId,
                                           c1.Name,
                                           c1.CircuitClassId,
                                           c1.CircuitClassName,
                                           c1.AdditionalWatts,
                                           c1.AdditionalCurrentAlarm,
                                           device.ManufacturerGuid,
                                           device.Manufacturer.ManufacturerName,
                                           deviceCircuitTemplateGroup.DeviceTypeTemplateId,
                                           c1.CL,
                                           c1.TemplateDescription,
                                           c1.AudioType,
                                           c1.LayerState,
                                           c1.CaliforniaState
                                       }).ToList();

            // Any runs on the list already built, so the query does not run a second time.
            if (circuitTemplateSheet.Any<dynamic>())
            {
                var circuitTemplateLimitTable = circuitTemplateSheet.CopyToDataTable();
                // The worksheet takes the name outputCircuits from this table.
                circuitTemplateLimitTable.TableName = "outputCircuits";
                wb.AddWorksheet(circuitTemplateLimitTable);
            }

            wb.SaveAs(fileName);
        }

        /// <summary>
        /// Writes direction-0 device-type template rows, ordered by report sequence, part number
        /// and template name, to a table named "deviceInputCircuits".
        /// </summary>
        public static void ExportDeviceInputCircuits(string fileName, ServerDataMdfContext dc)
        {
            var wb = new XLWorkbook();

            // The group's DeviceTypeTemplates and DeviceTypeTemplateDevices navigations, walked by
            // the SelectMany chain below, are filled from these loads.
            dc.DeviceTables.Load();
            dc.DeviceTypeTemplateGroups.Load();
            dc.DeviceTypeTemplateDevices.Load();
            dc.DeviceTypeTemplates.Load();
            dc.LimitTypes.Load();
            dc.CircuitClasses.Load();
            dc.Manufacturers.Load();
            dc.VoltageTypes.Load();
            var circuitTemplateLimitSheet = (from dEV in dc.DeviceTables.Local
                                             join tmptGroupDEV in dc.DeviceTypeTemplateGroups.Local
                                                 .SelectMany(@group => @group.DeviceTypeTemplates, (parent, child) => new { parent, child })
                                                 .SelectMany(templs => templs.parent.DeviceTypeTemplateDevices, (parent, child) => new { parent, child })
                                                 .Where(templs => templs.child.Direction == 0)
                                             on dEV.DeviceId equals tmptGroupDEV.child.DeviceId
                                             orderby dEV.ReportSequence,
                                               dEV.PartNo,
                                               tmptGroupDEV.parent.parent.TemplateName
                                             select new
                                             {
                                                 // As in ExportDeviceOutputCircuits, parent.parent is
                                                 // the group, parent.child the template and child the
                                                 // device link, but there are no limit rows. Each
                                                 // device therefore gets one row per template of each
                                                 // group that links it in direction 0. Two templates
                                                 // in one group give two rows that share the device
                                                 // columns and differ in ReqdQuantity, ShowLabel,
                                                 // LabelFormat, CableId and DeviceTypeTemplateId.
                                                 // Enumerable.OrderBy is stable, so rows tied on
                                                 // report sequence, part number and template name
                                                 // keep the group's template order.
                                                 dEV.DeviceId,
                                                 dEV.DeviceTypeTemplateGroupId,
                                                 dEV.PartNo,
                                                 dEV.Model,
                                                 dEV.Description,
                                                 dEV.IsCeilingMount,
                                                 tmptGroupDEV.child.Direction,
                                                 tmptGroupDEV.parent.parent.TemplateName,
                                                 tmptGroupDEV.parent.parent.SelectionGroup,
                                                 tmptGroupDEV.parent.parent.SingleSelectionOnly,
                                                 dEV.RequiredVoltage,
                                                 dEV.MinimumVoltage,
                                                 dEV.BatteryCalcCurrentStdby,
                                                 dEV.BatteryCalcCurrentAlarm,
                                                 tmptGroupDEV.parent.child.ReqdQuantity,
                                                 tmptGroupDEV.parent.child.ShowLabel,
                                                 tmptGroupDEV.parent.child.LabelFormat,
                                                 tmptGroupDEV.parent.child.CableId,
                                                 dEV.Manufacturer.ManufacturerName,
                                                 tmptGroupDEV.parent.child.DeviceTypeTemplateId
                                             }).ToList();

            if (circuitTemplateLimitSheet.Any<dynamic>())
            {
                var circuitTemplateLimitTable = circuitTemplateLimitSheet.CopyToDataTable();
                // The worksheet takes the name deviceInputCircuits from this table.
                circuitTemplateLimitTable.TableName = "deviceInputCircuits";
                wb.AddWorksheet(circuitTemplateLimitTable);
            }

            wb.SaveAs(fileName);
        }


        /// <summary>
        /// Writes device-type template rows to a table named "inputCircuits". A row is kept only
        /// when the template voltage equals the voltage of the device's voltage type.
        /// </summary>
        public static void ExportInputCircuits(string fileName, ServerDataMdfContext dc)
        {
            var wb = new XLWorkbook();

            // The query below pairs every device with every template of every group before the
            // link filter, so the whole DeviceTables set is walked once per template.
            dc.DeviceTables.Load();
            dc.DeviceTypeTemplateGroups.Load();
            dc.DeviceTypeTemplateDevices.Load();
            dc.DeviceTypeTemplates.Load();
            dc.LimitTypes.Load();
            dc.CircuitClasses.Load();
            dc.Manufacturers.Load();
            dc.VoltageTypes.Load();
            // Every device must have a VoltageTypeGuid found among the loaded voltage types,
            // because First throws InvalidOperationException otherwise. This check runs for every
            // group, template and device, even where no link exists.
            var circuitTemplateLimitSheet = (from dTemplateGroup in dc.DeviceTypeTemplateGroups.Local
                                             from dTemplate in dTemplateGroup.DeviceTypeTemplates
                                             from dEV in dc.DeviceTables.Local

                                             let isVoltageMatch =
                                             dTemplate.Voltage == dc.VoltageTypes.Local.First(v => v.VoltageTypeGuid == dEV.VoltageTypeGuid).Voltage


                                             from tmptGroupDEV in dc.DeviceTypeTemplateDevices.Local
                                             .Where(d => d.DeviceTypeTemplateGroupId == dTemplateGroup.DeviceTypeTemplateGroupId
                                               && d.DeviceId == dEV.DeviceId)

                                             where isVoltageMatch
                                             orderby
                                                 dEV.ReportSequence,
                                                 dEV.PartNo,
                                                 dTemplateGroup.TemplateName
                                             select new
                                             {
                                                 // Unlike ExportDeviceInputCircuits, links of any
                                                 // direction are kept, and the Direction column tells
                                                 // them apart. With a template voltage of 24, a
                                                 // device whose voltage type has voltage 24 keeps its
                                                 // rows and one whose voltage type has 12 loses them.
                                                 // A device linked once to a group yields one row per
                                                 // template whose voltage matches.
                                                 dEV.DeviceId,
                                                 dEV.DeviceTypeTemplateGroupId,
                                                 PartNo = dEV.PartNo,
                                                 Model = dEV.Model,
                                                 Description = dEV.Description,
                                                 IsCeilingMount = dEV.IsCeilingMount,
                                                 tmptGroupDEV.Direction,
                                                 TemplateName = dTemplateGroup.TemplateName,
                                                 SelectionGroup = dTemplateGroup.SelectionGroup,
                                                 SingleSelectionOnly = dTemplateGroup.SingleSelectionOnly,
                                                 RequiredVoltage = dEV.RequiredVoltage,
                                                 MinimumVoltage = dEV.MinimumVoltage,
                                                 BatteryCalcCurrentStdby = dEV.BatteryCalcCurrentStdby,
                                                 BatteryCalcCurrentAlarm = dEV.BatteryCalcCurrentAlarm,
                                                 tmptGroupDEV.ReqdQuantity,
                                                 tmptGroupDEV.ShowLabel,
                                                 tmptGroupDEV.LabelFormat,
                                                 tmptGroupDEV.CableId,
                                                 ManufacturerName = dEV.Manufacturer.ManufacturerName,
                                                 tmptGroupDEV.DeviceTypeTemplateId
                                             }).ToList();

            if (circuitTemplateLimitSheet.Any<dynamic>())
            {
                var circuitTemplateLimitTable = circuitTemplateLimitSheet.CopyToDataTable();
                // The worksheet takes the name inputCircuits from this table.
                circuitTemplateLimitTable.TableName = "inputCircuits";
                wb.AddWorksheet(circuitTemplateLimitTable);
            }

            // As in the other exports, the workbook holds at most this one sheet when it is saved.
            wb.SaveAs(fileName);
        }
    }
}
