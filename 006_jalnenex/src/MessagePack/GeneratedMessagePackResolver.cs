/*
 * Converts between MessagePack arrays and model records whose properties each sit at a fixed array
 * position; ProjectFile is read as an array of 44 lists of such records. Each Deserialize returns
 * null on a nil token. Otherwise it raises the reader depth, reads the array header, decodes
 * position by position into locals and skips positions it does not know, then fills a new object
 * and lowers the depth again. Each Serialize writes nil for null, otherwise an array header whose
 * count matches the values it then writes in index order. Nested values, including the ProjectFile
 * lists, go through formatters fetched from options.Resolver.
 */
using System;
using System.Buffers;
using MessagePack;
using MessagePack.Formatters;

namespace MessagePack
{
    internal partial class GeneratedMessagePackResolver : IFormatterResolver
    {
        internal partial class jalnenex
        {
            internal partial class MessagePack
            {
                internal partial class Data
                {
                    internal sealed partial class ProjectFileFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Data.ProjectFile>
                    {
                        /// <summary>
                        /// Takes no arguments and sets nothing; the formatter keeps no fields, so
                        /// one instance can serve any number of Deserialize calls without carrying
                        /// data from one call to the next.
                        /// </summary>
                        public ProjectFileFormatter()
                        {
                        }

                        /// <summary>
                        /// Reads a ProjectFile written as a MessagePack array of up to 44 entries,
                        /// where entry i is the whole list for one property: position 0 holds
                        /// ProjectInfo, 17 holds Cables, 35 holds Circuits and 43 holds
                        /// ProjectRevisions. Properties are matched only by position, never by
                        /// name, so the order of the cases below is the data format. Moving a case
                        /// to another index would make existing data land in the wrong property or
                        /// fail to decode as the wrong element type.
                        /// </summary>
                        public global::jalnenex.MessagePack.Data.ProjectFile Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
                        {
                            // A nil token in place of the whole array is consumed here and becomes
                            // a null ProjectFile; no depth step is taken on this path, so the
                            // matching decrement further down is not needed and not reached.
                            if (reader.TryReadNil())
                            {
                                return null;
                            }

                            // Raises reader.Depth by one and checks it against the nesting limit
                            // in options.Security, throwing when the payload is nested too deeply.
                            // Each nested list read below takes its own step, so a deeply nested
                            // payload stops with an error instead of recursing without bound. The
                            // decrement just before the return undoes this step.
                            options.Security.DepthStep(ref reader);
                            // Fetched once and reused for all 44 list lookups; the resolver
                            // decides which formatter handles each List<T> and, through it, each
                            // element type.
                            var formatterResolver = options.Resolver;
                            // The element count written by the sender. It can be lower than 44, in
                            // which case the later properties keep their defaults, or higher, in
                            // which case the extra entries are skipped; a count of 0 yields a
                            // ProjectFile whose lists are all null.
                            var length = reader.ReadArrayHeader();
                            // Every list starts as null rather than empty. A property whose
                            // position is missing from the array, or whose entry is nil, therefore
                            // ends up null on the result, and code using the result has to tell
                            // that apart from an empty list.
                            var __ProjectInfo__ = default(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.ProjectInfo>);
                            var __Options__ = default(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.Option>);
                            var __NodeMap__ = default(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.NodeMap>);
                            var __SystemsTable__ = default(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.SystemsTable>);
                            var __Manufacturers__ = default(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.Manufacturer>);
                            var __Categories__ = default(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.Category>);
                            var __ProductLines__ = default(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.ProductLine>);
                            var __DefaultBlockDefinitions__ = default(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.DefaultBlockDefinition>);
                            var __DeviceTable__ = default(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.DeviceTable>);
                            var __DeviceDetails__ = default(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.DeviceDetail>);
                            var __CustomPropertiesTable__ = default(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.CustomPropertiesTable>);
                            var __Templates__ = default(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.Template>);
                            var __TemplateDevices__ = default(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.TemplateDevice>);
                            var __TemplateFiles__ = default(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.TemplateFile>);
                            var __AssemblyPartsTable__ = default(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.AssemblyPartsTable>);
                            var __CircuitTemplateGroups__ = default(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.CircuitTemplateGroup>);
                            var __CircuitTemplateDevices__ = default(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.CircuitTemplateDevice>);
                            var __Cables__ = default(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.Cable>);
                            var __ConduitTable__ = default(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.ConduitTable>);
                            var __CircuitClasses__ = default(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.CircuitClass>);
                            var __CircuitTemplates__ = default(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.CircuitTemplate>);
                            var __MainCircuitTypes__ = default(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.MainCircuitType>);
                            var __VoltageTypes__ = default(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.VoltageType>);
                            var __DeviceTypeTemplateGroups__ = default(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.DeviceTypeTemplateGroup>);
                            var __DeviceTypeTemplateDevices__ = default(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.DeviceTypeTemplateDevice>);
                            var __LimitTypes__ = default(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.LimitType>);
                            var __DeviceTypeTemplates__ = default(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.DeviceTypeTemplate>);
                            var __CircuitLimitTemplates__ = default(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.CircuitLimitTemplate>);
                            var __Drawings__ = default(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.Drawing>);
                            var __EntitiesTable__ = default(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.EntitiesTable>);
                            var __EntityPropertiesTable__ = default(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.EntityPropertiesTable>);
                            var __SegmentTable__ = default(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.SegmentTable>);
                            var __LabelTable__ = default(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.LabelTable>);
                            var __SegmentTypes__ = default(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.SegmentType>);
                            var __AssemblyConfiguration__ = default(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.AssemblyConfiguration>);
                            var __Circuits__ = default(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.Circuit>);
                            var __CircuitLimits__ = default(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.CircuitLimit>);
                            var __DeviceTypes__ = default(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.DeviceType>);
                            var __CircuitDevices__ = default(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.CircuitDevice>);
                            var __PreviousSegmentsTable__ = default(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.PreviousSegmentsTable>);
                            var __LockedAddresses__ = default(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.LockedAddress>);
                            var __SegmentCircuits__ = default(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.SegmentCircuits>);
                            var __ProjectCodes__ = default(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.ProjectCode>);
                            var __ProjectRevisions__ = default(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.ProjectRevision>);

                            // Walks the array once, in order; each iteration must consume exactly
                            // one element so that the next position lines up. Example: with length
                            // 3, only cases 0, 1 and 2 run, filling ProjectInfo, Options and
                            // NodeMap, and the other 41 lists stay null.
                            for (int i = 0; i < length; i++)
                            {
                                // The loop index is the property key. A position with no case
                                // falls to default, which still consumes its element and keeps
                                // reading in step with the data.
                                switch (i)
                                {
                                    case 0:
                                        // Each case decodes a full List<T> through the resolver;
                                        // GetFormatterWithVerify throws if the resolver has no
                                        // formatter for that list type, so a type the resolver
                                        // cannot handle fails while reading instead of being
                                        // silently left null.
                                        __ProjectInfo__ = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.ProjectInfo>>().Deserialize(ref reader, options);
                                        break;
                                    case 1:
                                        __Options__ = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.Option>>().Deserialize(ref reader, options);
                                        break;
                                    case 2:
                                        __NodeMap__ = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.NodeMap>>().Deserialize(ref reader, options);
                                        break;
                                    case 3:
                                        __SystemsTable__ = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.SystemsTable>>().Deserialize(ref reader, options);
                                        break;
                                    case 4:
                                        __Manufacturers__ = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.Manufacturer>>().Deserialize(ref reader, options);
                                        break;
                                    case 5:
                                        // Categories elements are Category records, which
                                        // CategoryFormatter below lays out as four positions with
                                        // the name first and the Guid second.
                                        __Categories__ = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.Category>>().Deserialize(ref reader, options);
                                        break;
                                    case 6:
                                        __ProductLines__ = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.ProductLine>>().Deserialize(ref reader, options);
                                        break;
                                    case 7:
                                        __DefaultBlockDefinitions__ = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.DefaultBlockDefinition>>().Deserialize(ref reader, options);
                                        break;
                                    case 8:
                                        __DeviceTable__ = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.DeviceTable>>().Deserialize(ref reader, options);
                                        break;
                                    case 9:
                                        __DeviceDetails__ = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.DeviceDetail>>().Deserialize(ref reader, options);
                                        break;
                                    case 10:
                                        __CustomPropertiesTable__ = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.CustomPropertiesTable>>().Deserialize(ref reader, options);
                                        break;
                                    case 11:
                                        __Templates__ = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.Template>>().Deserialize(ref reader, options);
                                        break;
                                    case 12:
                                        __TemplateDevices__ = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.TemplateDevice>>().Deserialize(ref reader, options);
                                        break;
                                    case 13:
                                        __TemplateFiles__ = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.TemplateFile>>().Deserialize(ref reader, options);
                                        break;
                                    case 14:
                                        // Elements here are AssemblyPartsTable records;
                                        // AssemblyPartsTableFormatter below reads each as four
                                        // positions, three Guids followed by a string.
                                        __AssemblyPartsTable__ = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.AssemblyPartsTable>>().Deserialize(ref reader, options);
                                        break;
                                    case 15:
                                        __CircuitTemplateGroups__ = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.CircuitTemplateGroup>>().Deserialize(ref reader, options);
                                        break;
                                    case 16:
                                        __CircuitTemplateDevices__ = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.CircuitTemplateDevice>>().Deserialize(ref reader, options);
                                        break;
                                    case 17:
                                        // Elements here are Cable records; CableFormatter below
                                        // reads each as fourteen positions, with AWG at position 5
                                        // read as a plain integer.
                                        __Cables__ = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.Cable>>().Deserialize(ref reader, options);
                                        break;
                                    case 18:
                                        __ConduitTable__ = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.ConduitTable>>().Deserialize(ref reader, options);
                                        break;
                                    case 19:
                                        __CircuitClasses__ = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.CircuitClass>>().Deserialize(ref reader, options);
                                        break;
                                    case 20:
                                        __CircuitTemplates__ = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.CircuitTemplate>>().Deserialize(ref reader, options);
                                        break;
                                    case 21:
                                        __MainCircuitTypes__ = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.MainCircuitType>>().Deserialize(ref reader, options);
                                        break;
                                    case 22:
                                        __VoltageTypes__ = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.VoltageType>>().Deserialize(ref reader, options);
                                        break;
                                    case 23:
                                        __DeviceTypeTemplateGroups__ = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.DeviceTypeTemplateGroup>>().Deserialize(ref reader, options);
                                        break;
                                    case 24:
                                        __DeviceTypeTemplateDevices__ = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.DeviceTypeTemplateDevice>>().Deserialize(ref reader, options);
                                        break;
                                    case 25:
                                        __LimitTypes__ = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.LimitType>>().Deserialize(ref reader, options);
                                        break;
                                    case 26:
                                        __DeviceTypeTemplates__ = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.DeviceTypeTemplate>>().Deserialize(ref reader, options);
                                        break;
                                    case 27:
                                        __CircuitLimitTemplates__ = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.CircuitLimitTemplate>>().Deserialize(ref reader, options);
                                        break;
                                    case 28:
                                        __Drawings__ = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.Drawing>>().Deserialize(ref reader, options);
                                        break;
                                    case 29:
                                        __EntitiesTable__ = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.EntitiesTable>>().Deserialize(ref reader, options);
                                        break;
                                    case 30:
                                        __EntityPropertiesTable__ = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.EntityPropertiesTable>>().Deserialize(ref reader, options);
                                        break;
                                    case 31:
                                        __SegmentTable__ = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.SegmentTable>>().Deserialize(ref reader, options);
                                        break;
                                    case 32:
                                        __LabelTable__ = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.LabelTable>>().Deserialize(ref reader, options);
                                        break;
                                    case 33:
                                        __SegmentTypes__ = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.SegmentType>>().Deserialize(ref reader, options);
                                        break;
                                    case 34:
                                        // Elements here are AssemblyConfiguration records, read by
                                        // AssemblyConfigurationFormatter below as six positions:
                                        // four Guids then two strings.
                                        __AssemblyConfiguration__ = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.AssemblyConfiguration>>().Deserialize(ref reader, options);
                                        break;
                                    case 35:
                                        // Elements here are Circuit records, which
                                        // CircuitFormatter below writes as a 41-position array;
                                        // the formatter the resolver supplies for Circuit has to
                                        // read those same positions back.
                                        __Circuits__ = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.Circuit>>().Deserialize(ref reader, options);
                                        break;
                                    case 36:
                                        __CircuitLimits__ = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.CircuitLimit>>().Deserialize(ref reader, options);
                                        break;
                                    case 37:
                                        __DeviceTypes__ = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.DeviceType>>().Deserialize(ref reader, options);
                                        break;
                                    case 38:
                                        __CircuitDevices__ = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.CircuitDevice>>().Deserialize(ref reader, options);
                                        break;
                                    case 39:
                                        __PreviousSegmentsTable__ = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.PreviousSegmentsTable>>().Deserialize(ref reader, options);
                                        break;
                                    case 40:
                                        __LockedAddresses__ = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.LockedAddress>>().Deserialize(ref reader, options);
                                        break;
                                    case 41:
                                        __SegmentCircuits__ = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.SegmentCircuits>>().Deserialize(ref reader, options);
                                        break;
                                    case 42:
                                        __ProjectCodes__ = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.ProjectCode>>().Deserialize(ref reader, options);
                                        break;
                                    case 43:
                                        // Position 43 is the last one this reader knows, giving 44
                                        // known positions, 0 through 43. Adding a property means a
                                        // new case at 44 together with a new local and a matching
                                        // assignment on the result.
                                        __ProjectRevisions__ = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.ProjectRevision>>().Deserialize(ref reader, options);
                                        break;
                                    default:
                                        // Skip consumes one whole element, including any arrays or
                                        // maps nested inside it, so a payload with extra positions
                                        // still decodes. Example: with length 46, positions 44 and
                                        // 45 are skipped and the loop ends with the reader just
                                        // past this array.
                                        reader.Skip();
                                        break;
                                }
                            }

                            // The object is built only after the loop has consumed the whole
                            // array, so an exception while reading any list leaves no half-filled
                            // ProjectFile behind.
                            var ____result = new global::jalnenex.MessagePack.Data.ProjectFile();
                            // Each property receives its local as is, null included; nothing here
                            // replaces a missing list with an empty one.
                            ____result.ProjectInfo = __ProjectInfo__;
                            ____result.Options = __Options__;
                            ____result.NodeMap = __NodeMap__;
                            ____result.SystemsTable = __SystemsTable__;
                            ____result.Manufacturers = __Manufacturers__;
                            ____result.Categories = __Categories__;
                            ____result.ProductLines = __ProductLines__;
                            ____result.DefaultBlockDefinitions = __DefaultBlockDefinitions__;
                            ____result.DeviceTable = __DeviceTable__;
                            ____result.DeviceDetails = __DeviceDetails__;
                            ____result.CustomPropertiesTable = __CustomPropertiesTable__;
                            ____result.Templates = __Templates__;
                            ____result.TemplateDevices = __TemplateDevices__;
                            ____result.TemplateFiles = __TemplateFiles__;
                            ____result.AssemblyPartsTable = __AssemblyPartsTable__;
                            ____result.CircuitTemplateGroups = __CircuitTemplateGroups__;
                            ____result.CircuitTemplateDevices = __CircuitTemplateDevices__;
                            ____result.Cables = __Cables__;
                            ____result.ConduitTable = __ConduitTable__;
                            ____result.CircuitClasses = __CircuitClasses__;
                            ____result.CircuitTemplates = __CircuitTemplates__;
                            ____result.MainCircuitTypes = __MainCircuitTypes__;
                            ____result.VoltageTypes = __VoltageTypes__;
                            ____result.DeviceTypeTemplateGroups = __DeviceTypeTemplateGroups__;
                            ____result.DeviceTypeTemplateDevices = __DeviceTypeTemplateDevices__;
                            ____result.LimitTypes = __LimitTypes__;
                            ____result.DeviceTypeTemplates = __DeviceTypeTemplates__;
                            ____result.CircuitLimitTemplates = __CircuitLimitTemplates__;
                            ____result.Drawings = __Drawings__;
                            ____result.EntitiesTable = __EntitiesTable__;
                            ____result.EntityPropertiesTable = __EntityPropertiesTable__;
                            ____result.SegmentTable = __SegmentTable__;
                            ____result.LabelTable = __LabelTable__;
                            ____result.SegmentTypes = __SegmentTypes__;
                            ____result.AssemblyConfiguration = __AssemblyConfiguration__;
                            ____result.Circuits = __Circuits__;
                            ____result.CircuitLimits = __CircuitLimits__;
                            ____result.DeviceTypes = __DeviceTypes__;
                            ____result.CircuitDevices = __CircuitDevices__;
                            ____result.PreviousSegmentsTable = __PreviousSegmentsTable__;
                            ____result.LockedAddresses = __LockedAddresses__;
                            ____result.SegmentCircuits = __SegmentCircuits__;
                            ____result.ProjectCodes = __ProjectCodes__;
                            ____result.ProjectRevisions = __ProjectRevisions__;
                            // Undoes the DepthStep taken before the header was read, leaving
                            // reader.Depth as it was on entry for whatever the caller reads next.
                            // It runs only when reading completes; the nil return above never
                            // raised the depth.
                            reader.Depth--;
                            return ____result;
                        }
                    }
                }

                internal partial class Models
                {
                    /// <summary>
                    /// Maps AssemblyConfiguration to a six-element array: positions 0 to 3 are the
                    /// Guids AssemblyConfigurationId, AssemblyDeviceId, SubPartDeviceId and
                    /// DrawingId, and positions 4 and 5 are the strings EntityHandle and NodeName.
                    /// Serialize and Deserialize must keep these positions identical.
                    /// </summary>
                    internal sealed class AssemblyConfigurationFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.AssemblyConfiguration>
                    {
                        /// <summary>
                        /// Writes the record as a fixed six-element array, one value per position
                        /// in the order Deserialize expects.
                        /// </summary>
                        public void Serialize(ref MessagePackWriter writer, global::jalnenex.MessagePack.Models.AssemblyConfiguration value, MessagePackSerializerOptions options)
                        {
                            // A null record becomes a single nil token instead of an array, which
                            // Deserialize turns back into null.
                            if (value == null)
                            {
                                writer.WriteNil();
                                return;
                            }

                            // Read once per call; all six writes below use the resolver from the
                            // options the caller passed in.
                            var formatterResolver = options.Resolver;
                            // The header count has to match the six values written after it; with
                            // any other count a reader would take the following bytes as part of
                            // this record, or leave some of its values outside it.
                            writer.WriteArrayHeader(6);
                            // The Guid properties are not nullable, so a value is always written
                            // here; a default Guid is still written as a Guid value, not as nil.
                            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.AssemblyConfigurationId, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.AssemblyDeviceId, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.SubPartDeviceId, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.DrawingId, options);
                            // Strings go through the resolver's string formatter, which writes nil
                            // for a null string, so a null EntityHandle or NodeName reads back as
                            // null.
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.EntityHandle, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.NodeName, options);
                        }

                        /// <summary>
                        /// Reads the six positions back into a new AssemblyConfiguration, accepting
                        /// arrays shorter or longer than six.
                        /// </summary>
                        public global::jalnenex.MessagePack.Models.AssemblyConfiguration Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
                        {
                            // A nil token returns null without touching the depth counter.
                            if (reader.TryReadNil())
                            {
                                return null;
                            }

                            // Pairs with the decrement before the return; together they keep
                            // reader.Depth balanced across this record.
                            options.Security.DepthStep(ref reader);
                            var formatterResolver = options.Resolver;
                            // Example: an array of 4 fills only the four Guids and leaves both
                            // strings null; an array of 8 fills all six properties and skips
                            // positions 6 and 7.
                            var length = reader.ReadArrayHeader();
                            // These defaults remain for positions absent from the array: the
                            // default Guid for the four ids and null for the two strings.
                            var __AssemblyConfigurationId__ = default(global::System.Guid);
                            var __AssemblyDeviceId__ = default(global::System.Guid);
                            var __SubPartDeviceId__ = default(global::System.Guid);
                            var __DrawingId__ = default(global::System.Guid);
                            var __EntityHandle__ = default(string);
                            var __NodeName__ = default(string);

                            // One element is consumed per iteration, in position order.
                            for (int i = 0; i < length; i++)
                            {
                                switch (i)
                                {
                                    case 0:
                                        __AssemblyConfigurationId__ = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                                        break;
                                    case 1:
                                        __AssemblyDeviceId__ = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                                        break;
                                    case 2:
                                        __SubPartDeviceId__ = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                                        break;
                                    case 3:
                                        __DrawingId__ = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                                        break;
                                    case 4:
                                        // Position 4 is EntityHandle and position 5 is NodeName;
                                        // swapping these cases would silently exchange the two
                                        // strings, since both have the same type and nothing else
                                        // tells them apart.
                                        __EntityHandle__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    case 5:
                                        __NodeName__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    default:
                                        // Positions beyond 5 are skipped whole, so the reader
                                        // stays aligned with the data that follows this record.
                                        reader.Skip();
                                        break;
                                }
                            }

                            // Built after all positions are read, from locals that already hold
                            // either decoded values or their defaults.
                            var ____result = new global::jalnenex.MessagePack.Models.AssemblyConfiguration();
                            ____result.AssemblyConfigurationId = __AssemblyConfigurationId__;
                            ____result.AssemblyDeviceId = __AssemblyDeviceId__;
                            ____result.SubPartDeviceId = __SubPartDeviceId__;
                            ____result.DrawingId = __DrawingId__;
                            ____result.EntityHandle = __EntityHandle__;
                            ____result.NodeName = __NodeName__;
                            // Restores reader.Depth to its value on entry.
                            reader.Depth--;
                            return ____result;
                        }
                    }

                    /// <summary>
                    /// Maps AssemblyPartsTable to a four-element array: AssemblyPartsTableId,
                    /// AssemblyDeviceId and SubPartDeviceId as Guids at positions 0 to 2, then
                    /// NodeName as a string at position 3.
                    /// </summary>
                    internal sealed class AssemblyPartsTableFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.AssemblyPartsTable>
                    {
                        /// <summary>
                        /// Writes the four values in position order after a matching header; a null
                        /// record becomes nil.
                        /// </summary>
                        public void Serialize(ref MessagePackWriter writer, global::jalnenex.MessagePack.Models.AssemblyPartsTable value, MessagePackSerializerOptions options)
                        {
                            if (value == null)
                            {
                                writer.WriteNil();
                                return;
                            }

                            var formatterResolver = options.Resolver;
                            // Four values follow, so the count is 4; it must change together with
                            // the number of writes below.
                            writer.WriteArrayHeader(4);
                            // Positions 1 and 2 carry AssemblyDeviceId and SubPartDeviceId, the
                            // same properties as positions 1 and 2 of AssemblyConfiguration, but
                            // the two layouts differ from position 3 on.
                            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.AssemblyPartsTableId, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.AssemblyDeviceId, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.SubPartDeviceId, options);
                            // NodeName sits at position 3 here but at position 5 in
                            // AssemblyConfiguration, so the two formatters cannot read each
                            // other's arrays even for this shared property.
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.NodeName, options);
                        }

                        /// <summary>
                        /// Rebuilds an AssemblyPartsTable from up to four positions; missing ones
                        /// keep the default Guid or null, and extra ones are skipped.
                        /// </summary>
                        public global::jalnenex.MessagePack.Models.AssemblyPartsTable Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
                        {
                            if (reader.TryReadNil())
                            {
                                return null;
                            }

                            options.Security.DepthStep(ref reader);
                            var formatterResolver = options.Resolver;
                            // Example: an array of 3 leaves NodeName null; an array of 0 returns a
                            // record whose three ids are the default Guid and whose name is null.
                            var length = reader.ReadArrayHeader();
                            var __AssemblyPartsTableId__ = default(global::System.Guid);
                            var __AssemblyDeviceId__ = default(global::System.Guid);
                            var __SubPartDeviceId__ = default(global::System.Guid);
                            var __NodeName__ = default(string);

                            // Consumes exactly length elements so that whatever follows this
                            // record is read from the right place.
                            for (int i = 0; i < length; i++)
                            {
                                switch (i)
                                {
                                    case 0:
                                        __AssemblyPartsTableId__ = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                                        break;
                                    case 1:
                                        __AssemblyDeviceId__ = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                                        break;
                                    case 2:
                                        __SubPartDeviceId__ = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                                        break;
                                    // The only string position; a nil token here leaves NodeName
                                    // null.
                                    case 3:
                                        __NodeName__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    // Positions 4 and up are not part of this layout and are
                                    // skipped whole.
                                    default:
                                        reader.Skip();
                                        break;
                                }
                            }

                            var ____result = new global::jalnenex.MessagePack.Models.AssemblyPartsTable();
                            ____result.AssemblyPartsTableId = __AssemblyPartsTableId__;
                            ____result.AssemblyDeviceId = __AssemblyDeviceId__;
                            ____result.SubPartDeviceId = __SubPartDeviceId__;
                            ____result.NodeName = __NodeName__;
                            // Balances the DepthStep taken after the nil check.
                            reader.Depth--;
                            return ____result;
                        }
                    }

                    /// <summary>
                    /// Maps Cable to a fourteen-element array, positions 0 to 13 from CableId
                    /// through ManufacturerGuid. It mixes non-nullable values (CableId, the two
                    /// decimals and AWG), which always produce a value, with nullable ones that
                    /// produce nil when unset.
                    /// </summary>
                    internal sealed class CableFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.Cable>
                    {
                        /// <summary>
                        /// Writes the fourteen values in position order; the Deserialize below
                        /// reads them in the same order and with the same types, so both must
                        /// change together.
                        /// </summary>
                        public void Serialize(ref MessagePackWriter writer, global::jalnenex.MessagePack.Models.Cable value, MessagePackSerializerOptions options)
                        {
                            if (value == null)
                            {
                                writer.WriteNil();
                                return;
                            }

                            var formatterResolver = options.Resolver;
                            // Fourteen values are written below; the count and the writes have to
                            // change together.
                            writer.WriteArrayHeader(14);
                            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.CableId, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Manufacturer, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.PartNumber, options);
                            // Positions 3 and 4 are non-nullable decimals, so a zero is written as
                            // a value, unlike NominalOD at position 6, which writes nil when it
                            // has no value.
                            formatterResolver.GetFormatterWithVerify<decimal>().Serialize(ref writer, value.CapacitancePfFt, options);
                            formatterResolver.GetFormatterWithVerify<decimal>().Serialize(ref writer, value.ResistanceMft, options);
                            // AWG is written straight to the writer as an integer, without a
                            // resolver lookup; Deserialize reads it back with ReadInt32 at
                            // position 5, so the two calls must stay paired.
                            writer.Write(value.AWG);
                            // Nullable formatters write nil for a missing value and the value
                            // itself otherwise, so an unset NominalOD, ManufacturerId,
                            // ProductLineId or Conductors reads back as null.
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Serialize(ref writer, value.NominalOD, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Serialize(ref writer, value.ManufacturerId, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Serialize(ref writer, value.ProductLineId, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Model, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Description, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Serialize(ref writer, value.Conductors, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Label, options);
                            // Position 13, the last: a nullable Guid kept next to, but separate
                            // from, the nullable integer ManufacturerId at position 7; each is
                            // written independently of the other.
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Serialize(ref writer, value.ManufacturerGuid, options);
                        }

                        /// <summary>
                        /// Rebuilds a Cable from up to fourteen positions, reading AWG directly and
                        /// every other position through the resolver.
                        /// </summary>
                        public global::jalnenex.MessagePack.Models.Cable Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
                        {
                            if (reader.TryReadNil())
                            {
                                return null;
                            }

                            options.Security.DepthStep(ref reader);
                            var formatterResolver = options.Resolver;
                            // Example: an array of 6 fills CableId through AWG and leaves
                            // positions 6 to 13 at their defaults, which are null for every one of
                            // those eight properties.
                            var length = reader.ReadArrayHeader();
                            var __CableId__ = default(global::System.Guid);
                            var __Manufacturer__ = default(string);
                            var __PartNumber__ = default(string);
                            var __CapacitancePfFt__ = default(decimal);
                            var __ResistanceMft__ = default(decimal);
                            // AWG defaults to 0 when position 5 is absent, so a short array and an
                            // explicit 0 give the same result.
                            var __AWG__ = default(int);
                            var __NominalOD__ = default(global::System.Nullable<decimal>);
                            var __ManufacturerId__ = default(global::System.Nullable<int>);
                            var __ProductLineId__ = default(global::System.Nullable<int>);
                            var __Model__ = default(string);
                            var __Description__ = default(string);
                            var __Conductors__ = default(global::System.Nullable<int>);
                            var __Label__ = default(string);
                            var __ManufacturerGuid__ = default(global::System.Nullable<global::System.Guid>);

                            // Reads position by position; each case consumes exactly one element.
                            for (int i = 0; i < length; i++)
                            {
                                switch (i)
                                {
                                    case 0:
                                        __CableId__ = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                                        break;
                                    case 1:
                                        __Manufacturer__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    case 2:
                                        __PartNumber__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    case 3:
                                        __CapacitancePfFt__ = formatterResolver.GetFormatterWithVerify<decimal>().Deserialize(ref reader, options);
                                        break;
                                    case 4:
                                        __ResistanceMft__ = formatterResolver.GetFormatterWithVerify<decimal>().Deserialize(ref reader, options);
                                        break;
                                    case 5:
                                        // Read directly as a 32-bit integer to match writer.Write
                                        // on the Serialize side; this position expects an integer
                                        // token, not nil.
                                        __AWG__ = reader.ReadInt32();
                                        break;
                                    case 6:
                                        __NominalOD__ = formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Deserialize(ref reader, options);
                                        break;
                                    case 7:
                                        __ManufacturerId__ = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                                        break;
                                    case 8:
                                        __ProductLineId__ = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                                        break;
                                    case 9:
                                        __Model__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    case 10:
                                        __Description__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    case 11:
                                        __Conductors__ = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                                        break;
                                    case 12:
                                        __Label__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    case 13:
                                        // Nullable Guid: a nil token gives null, a Guid value
                                        // gives that Guid.
                                        __ManufacturerGuid__ = formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Deserialize(ref reader, options);
                                        break;
                                    default:
                                        // Positions past 13 are skipped whole.
                                        reader.Skip();
                                        break;
                                }
                            }

                            // All fourteen properties are assigned from the locals, so any
                            // position absent from the array leaves its property at the default
                            // set above.
                            var ____result = new global::jalnenex.MessagePack.Models.Cable();
                            ____result.CableId = __CableId__;
                            ____result.Manufacturer = __Manufacturer__;
                            ____result.PartNumber = __PartNumber__;
                            ____result.CapacitancePfFt = __CapacitancePfFt__;
                            ____result.ResistanceMft = __ResistanceMft__;
                            ____result.AWG = __AWG__;
                            ____result.NominalOD = __NominalOD__;
                            ____result.ManufacturerId = __ManufacturerId__;
                            ____result.ProductLineId = __ProductLineId__;
                            ____result.Model = __Model__;
                            ____result.Description = __Description__;
                            ____result.Conductors = __Conductors__;
                            ____result.Label = __Label__;
                            ____result.ManufacturerGuid = __ManufacturerGuid__;
                            // Restores the depth raised after the nil check.
                            reader.Depth--;
                            return ____result;
                        }
                    }

                    /// <summary>
                    /// Maps Category to a four-element array with the name at position 0 and the
                    /// Guid at 1, then two nullable integers, CategoryId at 2 and
                    /// CategoryReportOrder at 3.
                    /// </summary>
                    internal sealed class CategoryFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.Category>
                    {
                        /// <summary>
                        /// Writes nil for a null Category, otherwise the header and four values in
                        /// position order.
                        /// </summary>
                        public void Serialize(ref MessagePackWriter writer, global::jalnenex.MessagePack.Models.Category value, MessagePackSerializerOptions options)
                        {
                            if (value == null)
                            {
                                writer.WriteNil();
                                return;
                            }

                            var formatterResolver = options.Resolver;
                            // Matches the four writes below; both change together.
                            writer.WriteArrayHeader(4);
                            // Unlike the other records in this file, position 0 holds a string,
                            // the name, and the Guid comes second.
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.CategoryName, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.CategoryGuid, options);
                            // CategoryId is a nullable integer, so a Category can carry a Guid
                            // with no integer id; nil is written in that case.
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Serialize(ref writer, value.CategoryId, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Serialize(ref writer, value.CategoryReportOrder, options);
                        }

                        /// <summary>
                        /// Reads up to four positions back into a new Category; shorter arrays
                        /// leave later properties at their defaults.
                        /// </summary>
                        public global::jalnenex.MessagePack.Models.Category Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
                        {
                            if (reader.TryReadNil())
                            {
                                return null;
                            }

                            options.Security.DepthStep(ref reader);
                            var formatterResolver = options.Resolver;
                            // Example: an array of 2 fills CategoryName and CategoryGuid and
                            // leaves CategoryId and CategoryReportOrder null.
                            var length = reader.ReadArrayHeader();
                            var __CategoryName__ = default(string);
                            // The default Guid is what remains when position 1 is absent.
                            var __CategoryGuid__ = default(global::System.Guid);
                            var __CategoryId__ = default(global::System.Nullable<int>);
                            var __CategoryReportOrder__ = default(global::System.Nullable<int>);

                            // One element per iteration keeps the reader aligned with the array.
                            for (int i = 0; i < length; i++)
                            {
                                switch (i)
                                {
                                    case 0:
                                        __CategoryName__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    case 1:
                                        __CategoryGuid__ = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                                        break;
                                    case 2:
                                        __CategoryId__ = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                                        break;
                                    case 3:
                                        __CategoryReportOrder__ = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                                        break;
                                    default:
                                        // Positions beyond 3 are skipped whole.
                                        reader.Skip();
                                        break;
                                }
                            }

                            var ____result = new global::jalnenex.MessagePack.Models.Category();
                            ____result.CategoryName = __CategoryName__;
                            ____result.CategoryGuid = __CategoryGuid__;
                            ____result.CategoryId = __CategoryId__;
                            ____result.CategoryReportOrder = __CategoryReportOrder__;
                            // Balances the earlier DepthStep.
                            reader.Depth--;
                            return ____result;
                        }
                    }

                    internal sealed partial class CircuitFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.Circuit>
                    {
                        /// <summary>
                        /// Writes a Circuit as a fixed 41-position array. Most values go through
                        /// resolver formatters; GenerateCircuitReport and ReportOrder are passed
                        /// straight to the writer. Nullable properties write nil when unset, so a
                        /// reader always finds a value at every position even when the property is
                        /// empty.
                        /// </summary>
                        public void Serialize(ref MessagePackWriter writer, global::jalnenex.MessagePack.Models.Circuit value, MessagePackSerializerOptions options)
                        {
                            // A null Circuit becomes a nil token in place of the whole array.
                            if (value == null)
                            {
                                writer.WriteNil();
                                return;
                            }

                            // Looked up once and reused for the 39 resolver-based writes below;
                            // the other two values go straight to the writer.
                            var formatterResolver = options.Resolver;
                            // The count of 41 must equal the number of values written below, from
                            // CircuitId through WarnVoltage. Any added property
                            // must be appended at the end, with this count raised to match.
                            writer.WriteArrayHeader(41);
                            // Position 0, the non-nullable CircuitId, is always written as a Guid
                            // value.
                            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.CircuitId, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.CircuitName, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.CircuitLabel, options);
                            // Position 3: CableId is a nullable Guid here, so a circuit with no
                            // cable writes nil, while the Cable record's own CableId is a
                            // non-nullable Guid.
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Serialize(ref writer, value.CableId, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Serialize(ref writer, value.CircuitLimit, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Serialize(ref writer, value.ClassId, options);
                            // Positions 6 to 8, CurrentLimit, Voltage and Watts, are non-nullable
                            // decimals and always written as values; the nullable CircuitLimit at
                            // position 4 can be nil.
                            formatterResolver.GetFormatterWithVerify<decimal>().Serialize(ref writer, value.CurrentLimit, options);
                            formatterResolver.GetFormatterWithVerify<decimal>().Serialize(ref writer, value.Voltage, options);
                            formatterResolver.GetFormatterWithVerify<decimal>().Serialize(ref writer, value.Watts, options);
                            // Position 9 is written directly with writer.Write instead of a
                            // resolver formatter, so the Write overload chosen for the property's
                            // type decides its encoding.
                            writer.Write(value.GenerateCircuitReport);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Panel, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Building, options);
                            // Position 12 also goes straight to the writer; ReportOrder is the
                            // second of the two values here written without the resolver.
                            writer.Write(value.ReportOrder);
                            // Positions 13 to 15 are nullable flags; an unset flag is written as
                            // nil, which a reader sees as distinct from false.
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Serialize(ref writer, value.IncludeInDeviceScheduleReport, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Serialize(ref writer, value.IncludeInDecibelLossReport, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Serialize(ref writer, value.TTapWirefill, options);
                            // Positions 16 to 19 are nullable decimals, MaxCircuitLength,
                            // MinVoltage, CurrentThreshhold and WattThreshhold; each writes nil
                            // when unset.
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Serialize(ref writer, value.MaxCircuitLength, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Serialize(ref writer, value.MinVoltage, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Serialize(ref writer, value.CurrentThreshhold, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Serialize(ref writer, value.WattThreshhold, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Serialize(ref writer, value.LockAddresses, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Serialize(ref writer, value.ShowEOL, options);
                            // Position 22, the string following the ShowEOL flag at 21; a null
                            // string is written as nil.
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.EOLValueString, options);
                            // Positions 23 and 24 are nullable Guids, CircuitTemplateId and
                            // DrawingId. DrawingId is nullable here but a non-nullable Guid in
                            // AssemblyConfiguration, so a missing drawing is nil in a Circuit but
                            // a Guid value there.
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Serialize(ref writer, value.CircuitTemplateId, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Serialize(ref writer, value.DrawingId, options);
                            // Position 25; EntityHandle is a string here, as in
                            // AssemblyConfiguration.
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.EntityHandle, options);
                            // Positions 26 and 27 are nullable Guids, AssemblyConfigurationId and
                            // ClassGuid; ClassGuid is written far from the nullable integer
                            // ClassId at position 5, and each is written on its own.
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Serialize(ref writer, value.AssemblyConfigurationId, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Serialize(ref writer, value.ClassGuid, options);
                            // Positions 28 to 31 are nullable flags, each nil when unset.
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Serialize(ref writer, value.IsHidden, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Serialize(ref writer, value.IsLocked, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Serialize(ref writer, value.UseSubPointAddressing, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Serialize(ref writer, value.OverrideTemplate, options);
                            // Position 32 is the DefaultLayer string and position 33 the nullable
                            // integer DefaultColorIndex.
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.DefaultLayer, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Serialize(ref writer, value.DefaultColorIndex, options);
                            // Position 34; PowerLimitedCurrent follows at 35 and
                            // PowerLimitedStandbyCurrent at 36.
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Serialize(ref writer, value.UsePowerLimitedCurrent, options);
                            // PowerLimitedCurrent and PowerLimitedStandbyCurrent come before
                            // UsePowerLimitedStandbyCurrent at index 37. Their flag
                            // and value pairs are not adjacent in the same order, so any reader
                            // has to follow these exact positions.
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Serialize(ref writer, value.PowerLimitedCurrent, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Serialize(ref writer, value.PowerLimitedStandbyCurrent, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Serialize(ref writer, value.UsePowerLimitedStandbyCurrent, options);
                            // Positions 38 and 39 are the only double-typed values in this record;
                            // their formatter is looked up for Nullable<double>, not
                            // Nullable<decimal> like the other numeric positions.
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<double>>().Serialize(ref writer, value.BatteryStandbyMultiplier, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<double>>().Serialize(ref writer, value.BatteryAlarmMultiplier, options);
                            // Position 40, the 41st and final value; a reader taking 41 elements
                            // ends exactly after it.
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Serialize(ref writer, value.WarnVoltage, options);
                        }
                    }
                }
            }
        }
    }
}
