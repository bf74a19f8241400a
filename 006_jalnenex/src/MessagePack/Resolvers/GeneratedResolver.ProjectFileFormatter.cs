/*
 * Converts a ProjectFile to and from MessagePack as an array of 44 elements, one per list
 * property, and keeps a per-type formatter cache for the resolver. Serialize writes the lists in
 * one fixed order, and Deserialize reads them back by position, so element i on the wire maps to
 * the same property on both sides. Neither method encodes a single row itself: each list is passed
 * to whatever formatter the options' resolver returns for that List type, which decides the shape
 * of its items. FormatterCache<T> asks GeneratedResolverGetFormatterHelper for the formatter of T
 * once, in its static constructor, and holds the result in a static field that every later reader
 * of that T shares.
 */
#pragma warning disable 618
#pragma warning disable 612
#pragma warning disable 414
#pragma warning disable 168

#pragma warning disable SA1129 // Do not use default value type constructor
#pragma warning disable SA1309 // Field should not begin with underscore
#pragma warning disable SA1312 // Variable should begin with lower-case letter
#pragma warning disable SA1403 // File may only contain a single namespace
#pragma warning disable SA1649 // File name should match first type name

namespace MessagePack.Resolvers
{
    using MessagePack;

    internal sealed partial class GeneratedResolver : global::MessagePack.IFormatterResolver
    {
        internal sealed partial class jalnenex
        {
            internal sealed partial class MessagePack
            {
                internal sealed partial class Data
                {
                    internal sealed partial class ProjectFileFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Data.ProjectFile>
                    {
                        /// <summary>
                        /// Writes value as a 44-element array whose slots follow the order of the
                        /// calls below, from slot 0 (ProjectInfo) to slot 43 (ProjectRevisions).
                        /// The wire format carries no property names, so moving, inserting or
                        /// removing a line here shifts every later slot; the matching case numbers
                        /// in Deserialize and the header count must change with it, or existing
                        /// data is read into the wrong properties.
                        /// </summary>
                        public void Serialize(ref MessagePackWriter writer, global::jalnenex.MessagePack.Data.ProjectFile value, MessagePackSerializerOptions options)
                        {
                            // A null ProjectFile is written as one MessagePack nil instead of an
                            // array, and Deserialize checks for exactly that nil first and returns
                            // null, so a null value round-trips without allocating anything.
                            if (value == null)
                            {
                                writer.WriteNil();
                                return;
                            }

                            // The resolver is taken once from options and reused for all 44
                            // lookups. It must be able to supply a formatter for every List type
                            // below; GetFormatterWithVerify throws when it cannot, and by then the
                            // array header and any earlier elements have already been written to
                            // the writer.
                            var formatterResolver = options.Resolver;
                            // The header declares 44 elements, which must equal the number of
                            // Serialize calls that follow. If the two disagree, a reader pairs
                            // elements with the wrong slots or treats the next value after the
                            // array as part of it.
                            writer.WriteArrayHeader(44);
                            // The call is made even when the property is null, so each of the 44
                            // slots is filled by its list formatter and the count stated in the
                            // header holds whatever the list contents are.
                            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.ProjectInfo>>().Serialize(ref writer, value.ProjectInfo, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.Option>>().Serialize(ref writer, value.Options, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.NodeMap>>().Serialize(ref writer, value.NodeMap, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.SystemsTable>>().Serialize(ref writer, value.SystemsTable, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.Manufacturer>>().Serialize(ref writer, value.Manufacturers, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.Category>>().Serialize(ref writer, value.Categories, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.ProductLine>>().Serialize(ref writer, value.ProductLines, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.DefaultBlockDefinition>>().Serialize(ref writer, value.DefaultBlockDefinitions, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.DeviceTable>>().Serialize(ref writer, value.DeviceTable, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.DeviceDetail>>().Serialize(ref writer, value.DeviceDetails, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.CustomPropertiesTable>>().Serialize(ref writer, value.CustomPropertiesTable, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.Template>>().Serialize(ref writer, value.Templates, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.TemplateDevice>>().Serialize(ref writer, value.TemplateDevices, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.TemplateFile>>().Serialize(ref writer, value.TemplateFiles, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.AssemblyPartsTable>>().Serialize(ref writer, value.AssemblyPartsTable, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.CircuitTemplateGroup>>().Serialize(ref writer, value.CircuitTemplateGroups, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.CircuitTemplateDevice>>().Serialize(ref writer, value.CircuitTemplateDevices, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.Cable>>().Serialize(ref writer, value.Cables, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.ConduitTable>>().Serialize(ref writer, value.ConduitTable, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.CircuitClass>>().Serialize(ref writer, value.CircuitClasses, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.CircuitTemplate>>().Serialize(ref writer, value.CircuitTemplates, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.MainCircuitType>>().Serialize(ref writer, value.MainCircuitTypes, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.VoltageType>>().Serialize(ref writer, value.VoltageTypes, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.DeviceTypeTemplateGroup>>().Serialize(ref writer, value.DeviceTypeTemplateGroups, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.DeviceTypeTemplateDevice>>().Serialize(ref writer, value.DeviceTypeTemplateDevices, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.LimitType>>().Serialize(ref writer, value.LimitTypes, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.DeviceTypeTemplate>>().Serialize(ref writer, value.DeviceTypeTemplates, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.CircuitLimitTemplate>>().Serialize(ref writer, value.CircuitLimitTemplates, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.Drawing>>().Serialize(ref writer, value.Drawings, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.EntitiesTable>>().Serialize(ref writer, value.EntitiesTable, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.EntityPropertiesTable>>().Serialize(ref writer, value.EntityPropertiesTable, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.SegmentTable>>().Serialize(ref writer, value.SegmentTable, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.LabelTable>>().Serialize(ref writer, value.LabelTable, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.SegmentType>>().Serialize(ref writer, value.SegmentTypes, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.AssemblyConfiguration>>().Serialize(ref writer, value.AssemblyConfiguration, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.Circuit>>().Serialize(ref writer, value.Circuits, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.CircuitLimit>>().Serialize(ref writer, value.CircuitLimits, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.DeviceType>>().Serialize(ref writer, value.DeviceTypes, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.CircuitDevice>>().Serialize(ref writer, value.CircuitDevices, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.PreviousSegmentsTable>>().Serialize(ref writer, value.PreviousSegmentsTable, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.LockedAddress>>().Serialize(ref writer, value.LockedAddresses, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.SegmentCircuits>>().Serialize(ref writer, value.SegmentCircuits, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.ProjectCode>>().Serialize(ref writer, value.ProjectCodes, options);
                            // Slot 43 is the last one; a new property added after it needs the
                            // header count raised to 45 and a matching case 44 in Deserialize,
                            // which otherwise sends that element to reader.Skip().
                            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.ProjectRevision>>().Serialize(ref writer, value.ProjectRevisions, options);
                        }

                        /// <summary>
                        /// Rebuilds a ProjectFile by reading one array and assigning element i to
                        /// the property that Serialize wrote at slot i. The loop is bounded by the
                        /// length stored in the data rather than by 44, so arrays that are shorter
                        /// or longer than the current layout still load.
                        /// </summary>
                        public global::jalnenex.MessagePack.Data.ProjectFile Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
                        {
                            // A nil in place of the array yields null straight away, before any
                            // depth accounting, matching the nil that Serialize emits for a null
                            // value.
                            if (reader.TryReadNil())
                            {
                                return null;
                            }

                            // Counts one more nesting level against the security settings before
                            // any nested list is read; DepthStep throws once the configured
                            // maximum object graph depth is reached and otherwise increments
                            // reader.Depth, which the decrement before the return brings back
                            // down.
                            options.Security.DepthStep(ref reader);
                            var formatterResolver = options.Resolver;
                            // ReadArrayHeader throws if the next token is not an array. The
                            // returned length is whatever the data declares and may be below or
                            // above 44; the loop and its default case handle both.
                            var length = reader.ReadArrayHeader();
                            // The object is created up front with its parameterless constructor,
                            // so any slot missing from a shorter array keeps whatever that
                            // constructor gives it. For example, a 40-element array runs cases 0
                            // to 39, ending with PreviousSegmentsTable, and leaves
                            // LockedAddresses, SegmentCircuits, ProjectCodes and ProjectRevisions
                            // at their constructed values.
                            var result = new global::jalnenex.MessagePack.Data.ProjectFile();

                            // Elements are consumed strictly in order. Each iteration reads
                            // exactly one complete value, either through a list formatter or
                            // through Skip, which keeps the reader aligned with the start of the
                            // next element.
                            for (int i = 0; i < length; i++)
                            {
                                // The index alone chooses the target property, so the position of
                                // each case must stay identical to the position of the matching
                                // Serialize call.
                                switch (i)
                                {
                                    case 0:
                                        // Each case replaces the constructed value with whatever
                                        // the resolver's list formatter returns for that element,
                                        // so an element encoded as nil can overwrite a value the
                                        // constructor set.
                                        result.ProjectInfo = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.ProjectInfo>>().Deserialize(ref reader, options);
                                        break;
                                    case 1:
                                        result.Options = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.Option>>().Deserialize(ref reader, options);
                                        break;
                                    case 2:
                                        result.NodeMap = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.NodeMap>>().Deserialize(ref reader, options);
                                        break;
                                    case 3:
                                        result.SystemsTable = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.SystemsTable>>().Deserialize(ref reader, options);
                                        break;
                                    case 4:
                                        result.Manufacturers = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.Manufacturer>>().Deserialize(ref reader, options);
                                        break;
                                    case 5:
                                        result.Categories = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.Category>>().Deserialize(ref reader, options);
                                        break;
                                    case 6:
                                        result.ProductLines = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.ProductLine>>().Deserialize(ref reader, options);
                                        break;
                                    case 7:
                                        result.DefaultBlockDefinitions = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.DefaultBlockDefinition>>().Deserialize(ref reader, options);
                                        break;
                                    case 8:
                                        result.DeviceTable = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.DeviceTable>>().Deserialize(ref reader, options);
                                        break;
                                    case 9:
                                        result.DeviceDetails = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.DeviceDetail>>().Deserialize(ref reader, options);
                                        break;
                                    case 10:
                                        result.CustomPropertiesTable = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.CustomPropertiesTable>>().Deserialize(ref reader, options);
                                        break;
                                    case 11:
                                        result.Templates = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.Template>>().Deserialize(ref reader, options);
                                        break;
                                    case 12:
                                        result.TemplateDevices = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.TemplateDevice>>().Deserialize(ref reader, options);
                                        break;
                                    case 13:
                                        result.TemplateFiles = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.TemplateFile>>().Deserialize(ref reader, options);
                                        break;
                                    case 14:
                                        result.AssemblyPartsTable = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.AssemblyPartsTable>>().Deserialize(ref reader, options);
                                        break;
                                    case 15:
                                        result.CircuitTemplateGroups = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.CircuitTemplateGroup>>().Deserialize(ref reader, options);
                                        break;
                                    case 16:
                                        result.CircuitTemplateDevices = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.CircuitTemplateDevice>>().Deserialize(ref reader, options);
                                        break;
                                    case 17:
                                        result.Cables = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.Cable>>().Deserialize(ref reader, options);
                                        break;
                                    case 18:
                                        result.ConduitTable = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.ConduitTable>>().Deserialize(ref reader, options);
                                        break;
                                    case 19:
                                        result.CircuitClasses = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.CircuitClass>>().Deserialize(ref reader, options);
                                        break;
                                    case 20:
                                        result.CircuitTemplates = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.CircuitTemplate>>().Deserialize(ref reader, options);
                                        break;
                                    case 21:
                                        result.MainCircuitTypes = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.MainCircuitType>>().Deserialize(ref reader, options);
                                        break;
                                    case 22:
                                        result.VoltageTypes = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.VoltageType>>().Deserialize(ref reader, options);
                                        break;
                                    case 23:
                                        result.DeviceTypeTemplateGroups = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.DeviceTypeTemplateGroup>>().Deserialize(ref reader, options);
                                        break;
                                    case 24:
                                        result.DeviceTypeTemplateDevices = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.DeviceTypeTemplateDevice>>().Deserialize(ref reader, options);
                                        break;
                                    case 25:
                                        result.LimitTypes = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.LimitType>>().Deserialize(ref reader, options);
                                        break;
                                    case 26:
                                        result.DeviceTypeTemplates = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.DeviceTypeTemplate>>().Deserialize(ref reader, options);
                                        break;
                                    case 27:
                                        result.CircuitLimitTemplates = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.CircuitLimitTemplate>>().Deserialize(ref reader, options);
                                        break;
                                    case 28:
                                        result.Drawings = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.Drawing>>().Deserialize(ref reader, options);
                                        break;
                                    case 29:
                                        result.EntitiesTable = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.EntitiesTable>>().Deserialize(ref reader, options);
                                        break;
                                    case 30:
                                        result.EntityPropertiesTable = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.EntityPropertiesTable>>().Deserialize(ref reader, options);
                                        break;
                                    case 31:
                                        result.SegmentTable = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.SegmentTable>>().Deserialize(ref reader, options);
                                        break;
                                    case 32:
                                        result.LabelTable = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.LabelTable>>().Deserialize(ref reader, options);
                                        break;
                                    case 33:
                                        result.SegmentTypes = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.SegmentType>>().Deserialize(ref reader, options);
                                        break;
                                    case 34:
                                        // Slot 34 is read as a List of AssemblyConfiguration, like
                                        // every other slot, and assigned to the property of the
                                        // same name.
                                        result.AssemblyConfiguration = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.AssemblyConfiguration>>().Deserialize(ref reader, options);
                                        break;
                                    case 35:
                                        result.Circuits = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.Circuit>>().Deserialize(ref reader, options);
                                        break;
                                    case 36:
                                        result.CircuitLimits = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.CircuitLimit>>().Deserialize(ref reader, options);
                                        break;
                                    case 37:
                                        result.DeviceTypes = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.DeviceType>>().Deserialize(ref reader, options);
                                        break;
                                    case 38:
                                        result.CircuitDevices = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.CircuitDevice>>().Deserialize(ref reader, options);
                                        break;
                                    case 39:
                                        result.PreviousSegmentsTable = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.PreviousSegmentsTable>>().Deserialize(ref reader, options);
                                        break;
                                    case 40:
                                        result.LockedAddresses = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.LockedAddress>>().Deserialize(ref reader, options);
                                        break;
                                    case 41:
                                        result.SegmentCircuits = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.SegmentCircuits>>().Deserialize(ref reader, options);
                                        break;
                                    case 42:
                                        result.ProjectCodes = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.ProjectCode>>().Deserialize(ref reader, options);
                                        break;
                                    case 43:
                                        result.ProjectRevisions = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.ProjectRevision>>().Deserialize(ref reader, options);
                                        break;
                                    // Indices above 43 have no property and are skipped whole, so
                                    // data with extra trailing elements still loads and those
                                    // elements are dropped. For example, a 46-element array runs
                                    // cases 0 to 43 and then skips indices 44 and 45.
                                    default:
                                        reader.Skip();
                                        break;
                                }
                            }

                            // Balances the increment made by DepthStep so that, after a normal
                            // return, the caller continues at the depth it had before this object.
                            reader.Depth--;
                            return result;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Holds one formatter per closed type T. The runtime runs the static constructor once for
        /// each T, so the helper is consulted only on first use of a given type, and every later
        /// read of Formatter for that T returns the stored result.
        /// </summary>
        static class FormatterCache<T>
        {
            /// <summary>
            /// Stays null when the helper has no formatter for T, so reads of this field give null
            /// for such types instead of throwing.
            /// </summary>
            internal static readonly global::MessagePack.Formatters.IMessagePackFormatter<T> Formatter;

            // generated formatter must be static cctor.
            static FormatterCache()
            {
                // The helper is keyed by a runtime Type and its result is not typed for T, which
                // is why it is cast to the interface for T below.
                var f = GeneratedResolverGetFormatterHelper.GetFormatter(typeof(T));
                // A null result skips the cast and leaves Formatter at its default of null.
                if (f != null)
                {
                    // The cast throws InvalidCastException if the helper returns an object that
                    // does not implement the formatter interface for T; because this runs inside a
                    // static constructor, that surfaces as a TypeInitializationException on this
                    // and every later access to FormatterCache<T> for that T.
                    Formatter = (global::MessagePack.Formatters.IMessagePackFormatter<T>)f;
                }
            }
        }
    }
}
