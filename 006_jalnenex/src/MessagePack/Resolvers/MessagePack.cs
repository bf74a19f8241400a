/*
 * Maps model types to MessagePack formatters and stores each model as a fixed-position array.
 * GeneratedResolver is one shared object whose GetFormatter<T> reads a per-type static cache. Its
 * helper class holds a table that gives each list type and model type a number from 0 to 88. Each
 * formatter's Serialize writes nil for a null object; otherwise it writes an array header and then
 * the properties in a fixed order, and Deserialize reads them back by position into locals before
 * building the object. Nested values are formatted by whatever resolver the caller put in the
 * options, and the write order in Serialize must match the case numbers in Deserialize for data to
 * round-trip.
 */
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using MessagePack.Formatters;
using CS = MessagePack.MessagePackSerializerOptions;

namespace MessagePack.Resolvers;

/// <summary>
/// ResolverGenerated.
/// </summary>
internal sealed partial class GeneratedResolver : global::MessagePack.IFormatterResolver
{
    /// <summary>
    /// Private, so code outside the class cannot create its own resolver and must use the shared
    /// Instance.
    /// </summary>
    private GeneratedResolver()
    {
    }

    /// <summary>
    /// Built once during type initialization and shared by every caller that needs an
    /// IFormatterResolver for these models.
    /// </summary>
    public static readonly global::MessagePack.IFormatterResolver Instance = new GeneratedResolver();

    /// <summary>
    /// Returns the formatter for exactly T; no type test or dictionary search runs on each call.
    /// </summary>
    public global::MessagePack.Formatters.IMessagePackFormatter<T> GetFormatter<T>()
    {
        // FormatterCache<T> is a generic class, and in C# every closed form such as
        // FormatterCache<Cable> has its own copy of its static fields, so each T reads its own
        // cached formatter.
        return FormatterCache<T>.Formatter;
    }

    /// <summary>
    /// Holds the Type-to-number table; the static constructor fills it on first use of this class,
    /// once per process.
    /// </summary>
    private static class GeneratedResolverGetFormatterHelper
    {
        /// <summary>
        /// Keys are exact Type objects, so a subclass of a model, or another collection shape such
        /// as an array of models, finds no entry; values run densely from 0 to 88 with no gaps.
        /// </summary>
        private static readonly global::System.Collections.Generic.Dictionary<global::System.Type, int> lookup;

        /// <summary>
        /// If this constructor throws, for example on a repeated key, the runtime reports a
        /// TypeInitializationException and the helper stays unusable for the rest of the process.
        /// </summary>
        static GeneratedResolverGetFormatterHelper()
        {
            // Capacity 89 equals the number of entries, so filling the table needs no regrowth.
            // Lists take 0 to 43, ProjectFile takes 44 and single models take 45 to 88, each group
            // in alphabetical order, so the model at 45 + k matches the list at k; for example
            // List<Cable> is 2 and Cable is 47. Inserting a type in sorted position shifts every
            // later number, and a repeated key makes Add throw ArgumentException.
            lookup = new global::System.Collections.Generic.Dictionary<global::System.Type, int>(89)
            {
                { typeof(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.AssemblyConfiguration>), 0 },
                { typeof(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.AssemblyPartsTable>), 1 },
                { typeof(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.Cable>), 2 },
                { typeof(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.Category>), 3 },
                { typeof(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.Circuit>), 4 },
                { typeof(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.CircuitClass>), 5 },
                { typeof(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.CircuitDevice>), 6 },
                { typeof(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.CircuitLimit>), 7 },
                { typeof(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.CircuitLimitTemplate>), 8 },
                { typeof(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.CircuitTemplate>), 9 },
                { typeof(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.CircuitTemplateDevice>), 10 },
                { typeof(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.CircuitTemplateGroup>), 11 },
                { typeof(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.ConduitTable>), 12 },
                { typeof(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.CustomPropertiesTable>), 13 },
                { typeof(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.DefaultBlockDefinition>), 14 },
                { typeof(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.DeviceDetail>), 15 },
                { typeof(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.DeviceTable>), 16 },
                { typeof(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.DeviceType>), 17 },
                { typeof(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.DeviceTypeTemplate>), 18 },
                { typeof(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.DeviceTypeTemplateDevice>), 19 },
                { typeof(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.DeviceTypeTemplateGroup>), 20 },
                { typeof(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.Drawing>), 21 },
                { typeof(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.EntitiesTable>), 22 },
                { typeof(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.EntityPropertiesTable>), 23 },
                { typeof(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.LabelTable>), 24 },
                { typeof(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.LimitType>), 25 },
                { typeof(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.LockedAddress>), 26 },
                { typeof(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.MainCircuitType>), 27 },
                { typeof(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.Manufacturer>), 28 },
                { typeof(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.NodeMap>), 29 },
                { typeof(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.Option>), 30 },
                { typeof(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.PreviousSegmentsTable>), 31 },
                { typeof(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.ProductLine>), 32 },
                { typeof(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.ProjectCode>), 33 },
                { typeof(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.ProjectInfo>), 34 },
                { typeof(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.ProjectRevision>), 35 },
                { typeof(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.SegmentCircuits>), 36 },
                { typeof(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.SegmentTable>), 37 },
                { typeof(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.SegmentType>), 38 },
                { typeof(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.SystemsTable>), 39 },
                { typeof(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.Template>), 40 },
                { typeof(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.TemplateDevice>), 41 },
                { typeof(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.TemplateFile>), 42 },
                { typeof(global::System.Collections.Generic.List<global::jalnenex.MessagePack.Models.VoltageType>), 43 },
                { typeof(global::jalnenex.MessagePack.Data.ProjectFile), 44 },
                { typeof(global::jalnenex.MessagePack.Models.AssemblyConfiguration), 45 },
                { typeof(global::jalnenex.MessagePack.Models.AssemblyPartsTable), 46 },
                { typeof(global::jalnenex.MessagePack.Models.Cable), 47 },
                { typeof(global::jalnenex.MessagePack.Models.Category), 48 },
                { typeof(global::jalnenex.MessagePack.Models.Circuit), 49 },
                { typeof(global::jalnenex.MessagePack.Models.CircuitClass), 50 },
                { typeof(global::jalnenex.MessagePack.Models.CircuitDevice), 51 },
                { typeof(global::jalnenex.MessagePack.Models.CircuitLimit), 52 },
                { typeof(global::jalnenex.MessagePack.Models.CircuitLimitTemplate), 53 },
                { typeof(global::jalnenex.MessagePack.Models.CircuitTemplate), 54 },
                { typeof(global::jalnenex.MessagePack.Models.CircuitTemplateDevice), 55 },
                { typeof(global::jalnenex.MessagePack.Models.CircuitTemplateGroup), 56 },
                { typeof(global::jalnenex.MessagePack.Models.ConduitTable), 57 },
                { typeof(global::jalnenex.MessagePack.Models.CustomPropertiesTable), 58 },
                { typeof(global::jalnenex.MessagePack.Models.DefaultBlockDefinition), 59 },
                { typeof(global::jalnenex.MessagePack.Models.DeviceDetail), 60 },
                { typeof(global::jalnenex.MessagePack.Models.DeviceTable), 61 },
                { typeof(global::jalnenex.MessagePack.Models.DeviceType), 62 },
                { typeof(global::jalnenex.MessagePack.Models.DeviceTypeTemplate), 63 },
                { typeof(global::jalnenex.MessagePack.Models.DeviceTypeTemplateDevice), 64 },
                { typeof(global::jalnenex.MessagePack.Models.DeviceTypeTemplateGroup), 65 },
                { typeof(global::jalnenex.MessagePack.Models.Drawing), 66 },
                { typeof(global::jalnenex.MessagePack.Models.EntitiesTable), 67 },
                { typeof(global::jalnenex.MessagePack.Models.EntityPropertiesTable), 68 },
                { typeof(global::jalnenex.MessagePack.Models.LabelTable), 69 },
                { typeof(global::jalnenex.MessagePack.Models.LimitType), 70 },
                { typeof(global::jalnenex.MessagePack.Models.LockedAddress), 71 },
                { typeof(global::jalnenex.MessagePack.Models.MainCircuitType), 72 },
                { typeof(global::jalnenex.MessagePack.Models.Manufacturer), 73 },
                { typeof(global::jalnenex.MessagePack.Models.NodeMap), 74 },
                { typeof(global::jalnenex.MessagePack.Models.Option), 75 },
                { typeof(global::jalnenex.MessagePack.Models.PreviousSegmentsTable), 76 },
                { typeof(global::jalnenex.MessagePack.Models.ProductLine), 77 },
                { typeof(global::jalnenex.MessagePack.Models.ProjectCode), 78 },
                { typeof(global::jalnenex.MessagePack.Models.ProjectInfo), 79 },
                { typeof(global::jalnenex.MessagePack.Models.ProjectRevision), 80 },
                { typeof(global::jalnenex.MessagePack.Models.SegmentCircuits), 81 },
                { typeof(global::jalnenex.MessagePack.Models.SegmentTable), 82 },
                { typeof(global::jalnenex.MessagePack.Models.SegmentType), 83 },
                { typeof(global::jalnenex.MessagePack.Models.SystemsTable), 84 },
                { typeof(global::jalnenex.MessagePack.Models.Template), 85 },
                { typeof(global::jalnenex.MessagePack.Models.TemplateDevice), 86 },
                { typeof(global::jalnenex.MessagePack.Models.TemplateFile), 87 },
                { typeof(global::jalnenex.MessagePack.Models.VoltageType), 88 },
            };
        }
    }

    internal sealed partial class JalnenexFormatters
    {
        internal sealed partial class MessagePackFormatters
        {
            internal sealed partial class ModelFormatters
            {
#pragma warning disable SA1649 // File name should match first type name
/// <summary>
/// Stores a CircuitClass as a four-element array: ClassId at position 0, ClassName at 1,
/// ClassDescription at 2 and ClassGuid at 3.
/// </summary>
internal sealed class CircuitClassFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.CircuitClass>
#pragma warning restore SA1649 // File name should match first type name
{
    /// <summary>
    /// A null object becomes a single MessagePack nil, which Deserialize turns back into null; a
    /// non-null object always writes exactly four elements.
    /// </summary>
    public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::jalnenex.MessagePack.Models.CircuitClass value, global::MessagePack.MessagePackSerializerOptions options)
    {
        if (value == null)
        {
            writer.WriteNil();
            return;
        }

        // Nested values use the resolver in the options, so a custom resolver there can change how
        // int?, string or Guid are written; GetFormatterWithVerify throws instead of returning
        // null when that resolver has no formatter for the type.
        var formatterResolver = options.Resolver;
        // The header count must equal the number of values written after it, or a reader misaligns
        // on every later token; this 4 and the four calls below change together.
        writer.WriteArrayHeader(4);
        // ClassId is int?, so a null id is written as nil and comes back as null rather than 0.
        formatterResolver.GetFormatterWithVerify<int?>().Serialize(ref writer, value.ClassId, options);
        formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ClassName, options);
        formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ClassDescription, options);
        formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.ClassGuid, options);
    }

    /// <summary>
    /// Reads by position, so older data with fewer elements leaves the missing properties at their
    /// defaults, and newer data with more elements has the extras skipped. Example: an array of
    /// length 2 sets ClassId and ClassName and leaves ClassDescription null and ClassGuid as
    /// Guid.Empty; an array of length 6 reads positions 0 to 3 and skips 4 and 5.
    /// </summary>
    public global::jalnenex.MessagePack.Models.CircuitClass Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
    {
        // A nil token in place of the array yields null, mirroring Serialize; the depth counter is
        // not touched on this path.
        if (reader.TryReadNil())
        {
            return null!;
        }

        // Raises reader.Depth and throws once it passes the maximum depth in the security options,
        // which bounds recursion on deeply nested input; the reader.Depth-- before the return
        // undoes it.
        options.Security.DepthStep(ref reader);
        var formatterResolver = options.Resolver;
        // Expects an array header here, so an object stored as a map is not accepted by this
        // formatter; the count read is what drives the loop, not the 4 used by Serialize.
        var length = reader.ReadArrayHeader();
        // Each local starts at its type's default so that a position absent from the input still
        // gives a defined value.
        var

        __ClassId__ = default(int?);
        var

        __ClassName__ = default(string);
        var

        __ClassDescription__ = default(string);
        var

        __ClassGuid__ = default(global::System.Guid);

        // Runs once per element actually present; both continue and break move on to the next
        // element, because nothing follows the switch inside the loop.
        for (int i = 0; i < length; i++)
        {
            switch (i)
            {

                case 0:
                    __ClassId__ = formatterResolver.GetFormatterWithVerify<int?>().Deserialize(
ref reader, options);
                    continue;

                case 1:
                    __ClassName__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(
ref reader, options);
                    continue;

                case 2:
                    __ClassDescription__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(
ref reader, options);
                    continue;

                case 3:
                    // Guid is not nullable, so a missing position 3 leaves Guid.Empty rather than
                    // null.
                    __ClassGuid__ = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(
ref reader, options);
                    continue;

                // An element past index 3 is stepped over whole, including any nested array or
                // map, so the reader stays on the next token.
                default:
                    reader.Skip();
                    break;
            }
        }

        // The object is built only after every element has been read, through the parameterless
        // constructor and property setters, so an exception partway through never yields a
        // half-filled object.
        var ____result = new global::jalnenex.MessagePack.Models.CircuitClass();
        // All four properties are assigned, even those whose position was missing, so any value
        // the CircuitClass constructor sets is replaced by the default in that case.
        ____result.ClassId = __ClassId__;
        ____result.ClassName = __ClassName__;
        ____result.ClassDescription = __ClassDescription__;
        ____result.ClassGuid = __ClassGuid__;
        // Balances the DepthStep increment, so objects read after this one start counting from the
        // same depth.
        reader.Depth--;
        return ____result;
    }
}

#pragma warning disable SA1649 // File name should match first type name
/// <summary>
/// Stores a DeviceTypeTemplateDevice as three Guid values: DeviceTypeTemplateDeviceId at position
/// 0, DeviceId at 1 and DeviceTypeTemplateGroupId at 2.
/// </summary>
internal sealed class DeviceTypeTemplateDeviceFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.DeviceTypeTemplateDevice>
#pragma warning restore SA1649 // File name should match first type name
{
    /// <summary>
    /// All three properties are plain Guid, so a non-null object always yields three values and
    /// never a nil element; their order here fixes their positions in the data.
    /// </summary>
    public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::jalnenex.MessagePack.Models.DeviceTypeTemplateDevice value, global::MessagePack.MessagePackSerializerOptions options)
    {
        if (value == null)
        {
            writer.WriteNil();
            return;
        }

        var formatterResolver = options.Resolver;
        // Three elements follow, one for each Serialize call below.
        writer.WriteArrayHeader(3);
        formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.DeviceTypeTemplateDeviceId, options);
        formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.DeviceId, options);
        formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.DeviceTypeTemplateGroupId, options);
    }

    /// <summary>
    /// A missing position gives Guid.Empty rather than null because the properties are not
    /// nullable; an input of length 1 sets only DeviceTypeTemplateDeviceId and leaves DeviceId and
    /// DeviceTypeTemplateGroupId as Guid.Empty.
    /// </summary>
    public global::jalnenex.MessagePack.Models.DeviceTypeTemplateDevice Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
    {
        if (reader.TryReadNil())
        {
            return null!;
        }

        // Same depth accounting as the other formatters: one level per object, undone by
        // reader.Depth-- before the return.
        options.Security.DepthStep(ref reader);
        var formatterResolver = options.Resolver;
        var length = reader.ReadArrayHeader();
        var

        __DeviceTypeTemplateDeviceId__ = default(global::System.Guid);
        var

        __DeviceId__ = default(global::System.Guid);
        var

        __DeviceTypeTemplateGroupId__ = default(global::System.Guid);

        // The loop bound is the count read from the data, so a shorter or longer array than the
        // three written here is still accepted.
        for (int i = 0; i < length; i++)
        {
            switch (i)
            {

                case 0:
                    __DeviceTypeTemplateDeviceId__ = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(
ref reader, options);
                    continue;

                case 1:
                    __DeviceId__ = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(
ref reader, options);
                    continue;

                case 2:
                    __DeviceTypeTemplateGroupId__ = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(
ref reader, options);
                    continue;

                // Positions 3 and above are skipped whole.
                default:
                    reader.Skip();
                    break;
            }
        }

        // Built after reading, so all three setters run with either the read value or Guid.Empty.
        var ____result = new global::jalnenex.MessagePack.Models.DeviceTypeTemplateDevice();
        ____result.DeviceTypeTemplateDeviceId = __DeviceTypeTemplateDeviceId__;
        ____result.DeviceId = __DeviceId__;
        ____result.DeviceTypeTemplateGroupId = __DeviceTypeTemplateGroupId__;
        reader.Depth--;
        return ____result;
    }
}

#pragma warning disable SA1649 // File name should match first type name
/// <summary>
/// Stores a CircuitTemplateGroup as four elements: CircuitTemplateGroupId as a Guid at position 0,
/// then TemplateName, SelectionGroup and PartsList as strings at positions 1 to 3.
/// </summary>
internal sealed class CircuitTemplateGroupFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.CircuitTemplateGroup>
#pragma warning restore SA1649 // File name should match first type name
{
    /// <summary>
    /// Writes nil for a null object, otherwise a four-element array in the order listed for the
    /// class.
    /// </summary>
    public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::jalnenex.MessagePack.Models.CircuitTemplateGroup value, global::MessagePack.MessagePackSerializerOptions options)
    {
        if (value == null)
        {
            writer.WriteNil();
            return;
        }

        var formatterResolver = options.Resolver;
        // Strings go through the string formatter, which writes nil for a null string and a
        // zero-length string for an empty one, so null and empty stay distinct after a round trip.
        writer.WriteArrayHeader(4);
        formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.CircuitTemplateGroupId, options);
        formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.TemplateName, options);
        formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.SelectionGroup, options);
        formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.PartsList, options);
    }

    /// <summary>
    /// Reads positions 0 to 3 in order; an input of length 2 sets the id and TemplateName and
    /// leaves SelectionGroup and PartsList null.
    /// </summary>
    public global::jalnenex.MessagePack.Models.CircuitTemplateGroup Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
    {
        if (reader.TryReadNil())
        {
            return null!;
        }

        // Counts this object as one nesting level for the depth limit.
        options.Security.DepthStep(ref reader);
        var formatterResolver = options.Resolver;
        var length = reader.ReadArrayHeader();
        var

        __CircuitTemplateGroupId__ = default(global::System.Guid);
        var

        __TemplateName__ = default(string);
        var

        __SelectionGroup__ = default(string);
        var

        __PartsList__ = default(string);

        // One pass per element present in the data.
        for (int i = 0; i < length; i++)
        {
            switch (i)
            {

                case 0:
                    __CircuitTemplateGroupId__ = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(
ref reader, options);
                    continue;

                case 1:
                    __TemplateName__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(
ref reader, options);
                    continue;

                case 2:
                    __SelectionGroup__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(
ref reader, options);
                    continue;

                case 3:
                    __PartsList__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(
ref reader, options);
                    continue;

                // Extra elements beyond position 3 are skipped.
                default:
                    reader.Skip();
                    break;
            }
        }

        // Missing strings stay null on the result, not empty.
        var ____result = new global::jalnenex.MessagePack.Models.CircuitTemplateGroup();
        ____result.CircuitTemplateGroupId = __CircuitTemplateGroupId__;
        ____result.TemplateName = __TemplateName__;
        ____result.SelectionGroup = __SelectionGroup__;
        ____result.PartsList = __PartsList__;
        reader.Depth--;
        return ____result;
    }
}

#pragma warning disable SA1649 // File name should match first type name
/// <summary>
/// Stores a SystemsTable as two elements: SystemId as a 64-bit integer at position 0 and SystemName
/// as a string at position 1.
/// </summary>
internal sealed class SystemsTableFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.SystemsTable>
#pragma warning restore SA1649 // File name should match first type name
{
    /// <summary>
    /// Nil for a null object, otherwise the two-element array.
    /// </summary>
    public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::jalnenex.MessagePack.Models.SystemsTable value, global::MessagePack.MessagePackSerializerOptions options)
    {
        if (value == null)
        {
            writer.WriteNil();
            return;
        }

        var formatterResolver = options.Resolver;
        writer.WriteArrayHeader(2);
        // SystemId is a plain long written straight to the writer, which picks the smallest
        // MessagePack integer form for the value; for example 5 takes one byte and 300 takes
        // three.
        writer.Write(value.SystemId);
        formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.SystemName, options);
    }

    /// <summary>
    /// Reads SystemId first and SystemName second; an input of length 1 leaves SystemName null, and
    /// an empty array gives SystemId 0.
    /// </summary>
    public global::jalnenex.MessagePack.Models.SystemsTable Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
    {
        if (reader.TryReadNil())
        {
            return null!;
        }

        // One depth level for this object, released before the return.
        options.Security.DepthStep(ref reader);
        var formatterResolver = options.Resolver;
        var length = reader.ReadArrayHeader();
        var

        __SystemId__ = default(long);
        var

        __SystemName__ = default(string);

        for (int i = 0; i < length; i++)
        {
            switch (i)
            {

                case 0:
                    // ReadInt64 accepts any integer form that fits in a long, so the compact form
                    // Serialize chose reads back unchanged; this position expects an integer, not
                    // nil, since SystemId has no null state.
                    __SystemId__ = reader.ReadInt64();
                    continue;

                case 1:
                    __SystemName__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(
ref reader, options);
                    continue;

                // Positions 2 and above are skipped.
                default:
                    reader.Skip();
                    break;
            }
        }

        // Both properties are assigned, so a missing SystemId sets 0 even if the model's
        // constructor sets something else.
        var ____result = new global::jalnenex.MessagePack.Models.SystemsTable();
        ____result.SystemId = __SystemId__;
        ____result.SystemName = __SystemName__;
        reader.Depth--;
        return ____result;
    }
}

#pragma warning disable SA1649 // File name should match first type name
/// <summary>
/// Stores a ProductLine as three elements: ProductLineId as int? at position 0, ProductLineName at
/// 1 and ProductLineGuid at 2.
/// </summary>
internal sealed class ProductLineFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.ProductLine>
#pragma warning restore SA1649 // File name should match first type name
{
    /// <summary>
    /// Nil for a null object, otherwise the three-element array in the order above.
    /// </summary>
    public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::jalnenex.MessagePack.Models.ProductLine value, global::MessagePack.MessagePackSerializerOptions options)
    {
        if (value == null)
        {
            writer.WriteNil();
            return;
        }

        var formatterResolver = options.Resolver;
        writer.WriteArrayHeader(3);
        // A null ProductLineId is written as nil and read back as null.
        formatterResolver.GetFormatterWithVerify<int?>().Serialize(ref writer, value.ProductLineId, options);
        formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ProductLineName, options);
        formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.ProductLineGuid, options);
    }

    /// <summary>
    /// Reads by position like the other formatters; an input of length 1 leaves ProductLineName
    /// null and ProductLineGuid as Guid.Empty.
    /// </summary>
    public global::jalnenex.MessagePack.Models.ProductLine Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
    {
        if (reader.TryReadNil())
        {
            return null!;
        }

        options.Security.DepthStep(ref reader);
        var formatterResolver = options.Resolver;
        var length = reader.ReadArrayHeader();
        var

        __ProductLineId__ = default(int?);
        var

        __ProductLineName__ = default(string);
        var

        __ProductLineGuid__ = default(global::System.Guid);

        // One pass per element present; the count comes from the data, not from Serialize.
        for (int i = 0; i < length; i++)
        {
            switch (i)
            {

                case 0:
                    __ProductLineId__ = formatterResolver.GetFormatterWithVerify<int?>().Deserialize(
ref reader, options);
                    continue;

                case 1:
                    __ProductLineName__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(
ref reader, options);
                    continue;

                case 2:
                    __ProductLineGuid__ = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(
ref reader, options);
                    continue;

                // Positions 3 and above are skipped.
                default:
                    reader.Skip();
                    break;
            }
        }

        // All three properties are set from the locals, defaults included.
        var ____result = new global::jalnenex.MessagePack.Models.ProductLine();
        ____result.ProductLineId = __ProductLineId__;
        ____result.ProductLineName = __ProductLineName__;
        ____result.ProductLineGuid = __ProductLineGuid__;
        reader.Depth--;
        return ____result;
    }
}

#pragma warning disable SA1649 // File name should match first type name
/// <summary>
/// The widest formatter here, with 21 elements at positions 0 to 20. The non-nullable int and bool
/// fields are written directly, and strings, the Guid and the nullable values go through resolver
/// formatters.
/// </summary>
internal sealed class LimitTypeFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.LimitType>
#pragma warning restore SA1649 // File name should match first type name
{
    /// <summary>
    /// Nil for a null object, otherwise all 21 values in the fixed order below.
    /// </summary>
    public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::jalnenex.MessagePack.Models.LimitType value, global::MessagePack.MessagePackSerializerOptions options)
    {
        if (value == null)
        {
            writer.WriteNil();
            return;
        }

        var formatterResolver = options.Resolver;
        // 21 must equal the number of writes below; a new property needs this count raised, a
        // write appended at the end and a matching case in Deserialize at the same position.
        writer.WriteArrayHeader(21);
        formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.TypeName, options);
        formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.TypeId, options);
        // AddressStart, AddressOdd and AddressEven are plain int and bool written directly, so
        // Deserialize reads them with ReadInt32 and ReadBoolean at positions 2 to 4.
        writer.Write(value.AddressStart);
        writer.Write(value.AddressOdd);
        writer.Write(value.AddressEven);
        formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.AddressFormat, options);
        // These six bool? flags keep three states in the data: true, false, and nil for null.
        formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.PassthroughVoltage, options);
        formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.PassthroughCurrent, options);
        formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.PassthroughLength, options);
        formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.PassthroughWatts, options);
        formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.IgnoreCompatibilityCheck, options);
        formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.PassthroughAddressing, options);
        // The double? and int? values from here to position 20 come back null when absent, unlike
        // AddressStart, which falls back to 0.
        formatterResolver.GetFormatterWithVerify<double?>().Serialize(ref writer, value.BatteryStandbyMultiplier, options);
        formatterResolver.GetFormatterWithVerify<double?>().Serialize(ref writer, value.BatteryAlarmMultiplier, options);
        formatterResolver.GetFormatterWithVerify<int?>().Serialize(ref writer, value.MaxDevicesBetweenIsolators, options);
        formatterResolver.GetFormatterWithVerify<int?>().Serialize(ref writer, value.MaxRepeatersInSeries, options);
        formatterResolver.GetFormatterWithVerify<double?>().Serialize(ref writer, value.CommsUnitLoadAmps, options);
        formatterResolver.GetFormatterWithVerify<double?>().Serialize(ref writer, value.CommsSourceOhms, options);
        formatterResolver.GetFormatterWithVerify<double?>().Serialize(ref writer, value.CommsActiveAmps, options);
        formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.CommsDropLimits, options);
        formatterResolver.GetFormatterWithVerify<int?>().Serialize(ref writer, value.DipSwitchBits, options);
    }

    /// <summary>
    /// Older data with fewer elements still loads. For an array of length 12, positions 0 to 11 set
    /// TypeName through PassthroughAddressing, and the nine properties from
    /// BatteryStandbyMultiplier to DipSwitchBits stay null.
    /// </summary>
    public global::jalnenex.MessagePack.Models.LimitType Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
    {
        if (reader.TryReadNil())
        {
            return null!;
        }

        // One depth level for this object, released by reader.Depth-- before the return.
        options.Security.DepthStep(ref reader);
        var formatterResolver = options.Resolver;
        // Fails if the next token is not an array header.
        var length = reader.ReadArrayHeader();
        var

        __TypeName__ = default(string);
        var

        __TypeId__ = default(global::System.Guid);
        // Non-nullable locals default to 0 and false, so an input of length 2 leaves AddressStart
        // 0 and both AddressOdd and AddressEven false.
        var

        __AddressStart__ = default(int);
        var

        __AddressOdd__ = default(bool);
        var

        __AddressEven__ = default(bool);
        var

        __AddressFormat__ = default(string);
        var

        __PassthroughVoltage__ = default(bool?);
        var

        __PassthroughCurrent__ = default(bool?);
        var

        __PassthroughLength__ = default(bool?);
        var

        __PassthroughWatts__ = default(bool?);
        var

        __IgnoreCompatibilityCheck__ = default(bool?);
        var

        __PassthroughAddressing__ = default(bool?);
        var

        __BatteryStandbyMultiplier__ = default(double?);
        var

        __BatteryAlarmMultiplier__ = default(double?);
        var

        __MaxDevicesBetweenIsolators__ = default(int?);
        var

        __MaxRepeatersInSeries__ = default(int?);
        var

        __CommsUnitLoadAmps__ = default(double?);
        var

        __CommsSourceOhms__ = default(double?);
        var

        __CommsActiveAmps__ = default(double?);
        var

        __CommsDropLimits__ = default(string);
        var

        __DipSwitchBits__ = default(int?);

        // Loops over the element count read from the data, whether it is shorter or longer than
        // 21.
        for (int i = 0; i < length; i++)
        {
            switch (i)
            {

                case 0:
                    __TypeName__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(
ref reader, options);
                    continue;

                case 1:
                    __TypeId__ = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(
ref reader, options);
                    continue;

                case 2:
                    // AddressStart has no null state, so this position expects an integer that
                    // fits in an int.
                    __AddressStart__ = reader.ReadInt32();
                    continue;

                case 3:
                    // Reads a MessagePack boolean; AddressOdd and AddressEven, like AddressStart,
                    // cannot be nil here.
                    __AddressOdd__ = reader.ReadBoolean();
                    continue;

                case 4:
                    __AddressEven__ = reader.ReadBoolean();
                    continue;

                case 5:
                    __AddressFormat__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(
ref reader, options);
                    continue;

                case 6:
                    __PassthroughVoltage__ = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(
ref reader, options);
                    continue;

                case 7:
                    __PassthroughCurrent__ = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(
ref reader, options);
                    continue;

                case 8:
                    __PassthroughLength__ = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(
ref reader, options);
                    continue;

                case 9:
                    __PassthroughWatts__ = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(
ref reader, options);
                    continue;

                case 10:
                    __IgnoreCompatibilityCheck__ = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(
ref reader, options);
                    continue;

                case 11:
                    __PassthroughAddressing__ = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(
ref reader, options);
                    continue;

                case 12:
                    __BatteryStandbyMultiplier__ = formatterResolver.GetFormatterWithVerify<double?>().Deserialize(
ref reader, options);
                    continue;

                case 13:
                    __BatteryAlarmMultiplier__ = formatterResolver.GetFormatterWithVerify<double?>().Deserialize(
ref reader, options);
                    continue;

                case 14:
                    __MaxDevicesBetweenIsolators__ = formatterResolver.GetFormatterWithVerify<int?>().Deserialize(
ref reader, options);
                    continue;

                case 15:
                    __MaxRepeatersInSeries__ = formatterResolver.GetFormatterWithVerify<int?>().Deserialize(
ref reader, options);
                    continue;

                case 16:
                    __CommsUnitLoadAmps__ = formatterResolver.GetFormatterWithVerify<double?>().Deserialize(
ref reader, options);
                    continue;

                case 17:
                    __CommsSourceOhms__ = formatterResolver.GetFormatterWithVerify<double?>().Deserialize(
ref reader, options);
                    continue;

                case 18:
                    __CommsActiveAmps__ = formatterResolver.GetFormatterWithVerify<double?>().Deserialize(
ref reader, options);
                    continue;

                case 19:
                    __CommsDropLimits__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(
ref reader, options);
                    continue;

                case 20:
                    __DipSwitchBits__ = formatterResolver.GetFormatterWithVerify<int?>().Deserialize(
ref reader, options);
                    continue;

                // Positions 21 and above are skipped whole, so data with appended fields still
                // reads.
                default:
                    reader.Skip();
                    break;
            }
        }

        // Every one of the 21 properties is assigned, including those left at their defaults, so
        // any value the LimitType constructor sets is overwritten when its position is missing.
        var ____result = new global::jalnenex.MessagePack.Models.LimitType();
        ____result.TypeName = __TypeName__;
        ____result.TypeId = __TypeId__;
        ____result.AddressStart = __AddressStart__;
        ____result.AddressOdd = __AddressOdd__;
        ____result.AddressEven = __AddressEven__;
        ____result.AddressFormat = __AddressFormat__;
        ____result.PassthroughVoltage = __PassthroughVoltage__;
        ____result.PassthroughCurrent = __PassthroughCurrent__;
        ____result.PassthroughLength = __PassthroughLength__;
        ____result.PassthroughWatts = __PassthroughWatts__;
        ____result.IgnoreCompatibilityCheck = __IgnoreCompatibilityCheck__;
        ____result.PassthroughAddressing = __PassthroughAddressing__;
        ____result.BatteryStandbyMultiplier = __BatteryStandbyMultiplier__;
        ____result.BatteryAlarmMultiplier = __BatteryAlarmMultiplier__;
        ____result.MaxDevicesBetweenIsolators = __MaxDevicesBetweenIsolators__;
        ____result.MaxRepeatersInSeries = __MaxRepeatersInSeries__;
        ____result.CommsUnitLoadAmps = __CommsUnitLoadAmps__;
        ____result.CommsSourceOhms = __CommsSourceOhms__;
        ____result.CommsActiveAmps = __CommsActiveAmps__;
        ____result.CommsDropLimits = __CommsDropLimits__;
        ____result.DipSwitchBits = __DipSwitchBits__;
        // Undoes the DepthStep taken at the start of this method.
        reader.Depth--;
        return ____result;
    }
}

#pragma warning disable SA1649 // File name should match first type name
/// <summary>
/// Stores an AssemblyPartsTable as four elements: three Guid ids at positions 0 to 2 and NodeName
/// as a string at position 3.
/// </summary>
internal sealed class AssemblyPartsTableFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.AssemblyPartsTable>
#pragma warning restore SA1649 // File name should match first type name
{
    /// <summary>
    /// Nil for a null object, otherwise the four-element array in the order above.
    /// </summary>
    public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::jalnenex.MessagePack.Models.AssemblyPartsTable value, global::MessagePack.MessagePackSerializerOptions options)
    {
        if (value == null)
        {
            writer.WriteNil();
            return;
        }

        var formatterResolver = options.Resolver;
        // Four elements follow, one for each Serialize call below.
        writer.WriteArrayHeader(4);
        formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.AssemblyPartsTableId, options);
        formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.AssemblyDeviceId, options);
        formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.SubPartDeviceId, options);
        formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.NodeName, options);
    }

    /// <summary>
    /// Reads by position; an input of length 3 sets all three ids and leaves NodeName null.
    /// </summary>
    public global::jalnenex.MessagePack.Models.AssemblyPartsTable Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
    {
        if (reader.TryReadNil())
        {
            return null!;
        }

        options.Security.DepthStep(ref reader);
        var formatterResolver = options.Resolver;
        var length = reader.ReadArrayHeader();
        var

        __AssemblyPartsTableId__ = default(global::System.Guid);
        var

        __AssemblyDeviceId__ = default(global::System.Guid);
        var

        __SubPartDeviceId__ = default(global::System.Guid);
        var

        __NodeName__ = default(string);

        // One pass per element present in the data.
        for (int i = 0; i < length; i++)
        {
            switch (i)
            {

                case 0:
                    __AssemblyPartsTableId__ = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(
ref reader, options);
                    continue;

                case 1:
                    __AssemblyDeviceId__ = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(
ref reader, options);
                    continue;

                case 2:
                    __SubPartDeviceId__ = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(
ref reader, options);
                    continue;

                case 3:
                    __NodeName__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(
ref reader, options);
                    continue;

                // Positions 4 and above are skipped whole.
                default:
                    reader.Skip();
                    break;
            }
        }

        // Built after all reads, with missing ids as Guid.Empty and a missing NodeName as null.
        var ____result = new global::jalnenex.MessagePack.Models.AssemblyPartsTable();
        ____result.AssemblyPartsTableId = __AssemblyPartsTableId__;
        ____result.AssemblyDeviceId = __AssemblyDeviceId__;
        ____result.SubPartDeviceId = __SubPartDeviceId__;
        ____result.NodeName = __NodeName__;
        // Restores the depth counter raised at the start of this method.
        reader.Depth--;
        return ____result;
    }
}

#pragma warning disable SA1649 // File name should match first type name
internal sealed partial class DeviceDetailFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.DeviceDetail>
#pragma warning restore SA1649 // File name should match first type name
{
}
            }
        }
    }
}
