/*
 * Converts five model types to and from MessagePack using a positional array layout instead of
 * keyed maps. Every Serialize shown writes nil for a null model, or an array header with a fixed
 * element count followed by the properties in a set order. The matching Deserialize reads the
 * array length, walks the indices, assigns the property for each known index and skips any extra
 * ones. Nested values are handled by formatters looked up through the caller's options.Resolver.
 * Each Deserialize raises the reader's depth before reading fields and lowers it again before
 * returning.
 */
using System;
using MessagePack;
using MessagePack.Formatters;
using MessagePack.Resolvers;
using jalnenex.MessagePack.Models;

namespace DorvaVik.PamtsDB_Models;

internal sealed partial class JalnenexDataResolver : IFormatterResolver
{
    internal sealed partial class JalnenexNamespace
    {
    internal sealed partial class MessagePackNamespace
    {
    internal sealed partial class ModelsNamespace
    {

    /// <summary>
    /// Handles Manufacturer as a three-element array: index 0 is the nullable integer id, 1 the
    /// name and 2 the Guid. Serialize and Deserialize must keep this index order in step.
    /// </summary>
    internal sealed class ManufacturerFormatter : IMessagePackFormatter<Manufacturer>
{
    /// <summary>
    /// Builds the model by position, so the array length decides which properties get set. For
    /// example, a two-element array leaves ManufacturerGuid at its default value, and a
    /// five-element array has indices 3 and 4 read and discarded.
    /// </summary>
    public Manufacturer Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
    {
        // A nil token stands for a null Manufacturer and is consumed here, before the depth step,
        // so a null value never changes reader.Depth.
        if (reader.TryReadNil()) return null;

        // DepthStep increments reader.Depth and throws once it goes past the maximum graph depth
        // in the options' security settings. It is balanced by the decrement just before the
        // return.
        options.Security.DepthStep(ref reader);

        // Uses the resolver from the options so nested types follow the caller's configuration.
        // GetFormatterWithVerify throws if the resolver has no formatter for the requested type.
        var formatterResolver = options.Resolver;
        // Only the array layout is accepted here: ReadArrayHeader throws if the next token is a
        // map or a scalar.
        var length = reader.ReadArrayHeader();

        // Any property whose index lies beyond the received length keeps whatever value the
        // constructor gave it.
        var model = new Manufacturer();

        for (int i = 0; i < length; i++)
        {
            // The loop index is the wire position, so each case number must match the position of
            // the same property in Serialize.
            switch (i)
            {
                case 0:
                    model.ManufacturerId = formatterResolver.GetFormatterWithVerify<int?>().Deserialize(ref reader, options);
                    break;

                case 1:
                    model.ManufacturerName = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                    break;

                case 2:
                    model.ManufacturerGuid = formatterResolver.GetFormatterWithVerify<Guid>().Deserialize(ref reader, options);
                    break;

                // Skip consumes a whole element, including any nested arrays or maps, so the
                // reader stays lined up on the next element.
                default:
                    reader.Skip();
                    break;
            }
        }

        // Undoes the DepthStep increment. Without it, depth would build up across sibling objects:
        // reading a long list of Manufacturers would eventually go past the depth limit even
        // though the nesting is shallow.
        reader.Depth--;
        return model;
    }

        /// <summary>
        /// Writes nil for a null model. Otherwise it writes a three-element array in the same index
        /// order that Deserialize expects.
        /// </summary>
        public void Serialize(ref MessagePackWriter writer, Manufacturer value, MessagePackSerializerOptions options)
    {
        if (value == null)
        {
            writer.WriteNil();
            return;
        }

        var formatterResolver = options.Resolver;
        // The header count must equal the number of values written below. If they differ, a reader
        // consumes the wrong number of elements and everything after it in the stream is misread.
        writer.WriteArrayHeader(3);

        // The nullable int formatter writes nil when ManufacturerId has no value, and Deserialize
        // index 0 turns that nil back into null.
        formatterResolver.GetFormatterWithVerify<int?>().Serialize(ref writer, value.ManufacturerId, options);
        formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ManufacturerName, options);
        formatterResolver.GetFormatterWithVerify<Guid>().Serialize(ref writer, value.ManufacturerGuid, options);
    }    }

    /// <summary>
    /// Handles Template as a two-element array: index 0 is TemplateId and index 1 is TemplateName.
    /// </summary>
    internal sealed class TemplateFormatter : IMessagePackFormatter<Template>
{
    /// <summary>
    /// Serialize is declared before Deserialize here, but the wire order it writes, Guid then name,
    /// is the one Deserialize reads.
    /// </summary>
    public void Serialize(ref MessagePackWriter writer, Template value, MessagePackSerializerOptions options)
    {
        if (value == null)
        {
            writer.WriteNil();
            return;
        }

        var formatterResolver = options.Resolver;
        // Two header elements for the two writes below. Adding a property means raising this count
        // and adding a case at the new index.
        writer.WriteArrayHeader(2);

        formatterResolver.GetFormatterWithVerify<Guid>().Serialize(ref writer, value.TemplateId, options);
        formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.TemplateName, options);
    }

    /// <summary>
    /// Follows the same positional read as the other formatters. A one-element array sets only
    /// TemplateId, and TemplateName keeps its default.
    /// </summary>
    public Template Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
    {
        // Null is read before DepthStep, so a nil Template never touches the depth counter.
        if (reader.TryReadNil()) return null;

        options.Security.DepthStep(ref reader);

        var formatterResolver = options.Resolver;
        // Throws on a map-encoded Template, because only the array layout is accepted.
        var length = reader.ReadArrayHeader();

        var model = new Template();

        for (int i = 0; i < length; i++)
        {
            switch (i)
            {
                case 0:
                    model.TemplateId = formatterResolver.GetFormatterWithVerify<Guid>().Deserialize(ref reader, options);
                    break;

                case 1:
                    model.TemplateName = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                    break;

                // Elements past index 1 are skipped whole, so an array with extra trailing values
                // still parses the known two.
                default:
                    reader.Skip();
                    break;
            }
        }

        // Balances the earlier DepthStep so sibling Templates do not add up toward the depth
        // limit.
        reader.Depth--;
        return model;
    }
}

    /// <summary>
    /// Handles Drawing as a seven-element array in this order: DrawingId, Path, Elevation,
    /// IsMissing, IsRemoved, DrawingUnits and DrawingUnitsName.
    /// </summary>
    internal sealed class DrawingFormatter : IMessagePackFormatter<Drawing>
{
    public void Serialize(ref MessagePackWriter writer, Drawing value, MessagePackSerializerOptions options)
    {
        if (value == null)
        {
            writer.WriteNil();
            return;
        }

        var formatterResolver = options.Resolver;
        // Seven header elements for the seven writes below. The count and the write order together
        // define the wire layout.
        writer.WriteArrayHeader(7);

        formatterResolver.GetFormatterWithVerify<Guid>().Serialize(ref writer, value.DrawingId, options);
        formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Path, options);
        // Elevation is a non-nullable decimal, so it is always written as a value and never as
        // nil.
        formatterResolver.GetFormatterWithVerify<decimal>().Serialize(ref writer, value.Elevation, options);
        // Nullable bool is written as nil when it has no value, which keeps "unknown" apart from
        // false for IsMissing and IsRemoved.
        formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.IsMissing, options);
        formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.IsRemoved, options);
        formatterResolver.GetFormatterWithVerify<int?>().Serialize(ref writer, value.DrawingUnits, options);
        formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.DrawingUnitsName, options);
    }

    public Drawing Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
    {
        if (reader.TryReadNil()) return null;

        options.Security.DepthStep(ref reader);

        var formatterResolver = options.Resolver;
        var length = reader.ReadArrayHeader();

        // Properties at indices missing from a short array keep their constructor defaults. For
        // example, a four-element array leaves IsRemoved, DrawingUnits and DrawingUnitsName unset.
        var model = new Drawing();

        for (int i = 0; i < length; i++)
        {
            switch (i)
            {
                case 0:
                    model.DrawingId = formatterResolver.GetFormatterWithVerify<Guid>().Deserialize(ref reader, options);
                    break;

                case 1:
                    model.Path = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                    break;

                case 2:
                    model.Elevation = formatterResolver.GetFormatterWithVerify<decimal>().Deserialize(ref reader, options);
                    break;

                case 3:
                    model.IsMissing = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                    break;

                case 4:
                    model.IsRemoved = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                    break;

                case 5:
                    model.DrawingUnits = formatterResolver.GetFormatterWithVerify<int?>().Deserialize(ref reader, options);
                    break;

                case 6:
                    model.DrawingUnitsName = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                    break;

                // Indices 7 and above are skipped, so the seven known fields still load from a
                // longer array.
                default:
                    reader.Skip();
                    break;
            }
        }

        // Restores the depth raised by DepthStep before the model is returned.
        reader.Depth--;
        return model;
    }
}

/// <summary>
/// Handles CircuitDevice as a 19-element array. Non-nullable int and bool fields go straight to the
/// reader or writer, and the other fields go through resolver formatters.
/// </summary>
internal sealed class CircuitDeviceFormatter : IMessagePackFormatter<CircuitDevice>
{
    /// <summary>
    /// Reads fields by position like the other formatters. Index 4 and index 11 are read as raw
    /// Int32, and index 5 and index 6 as raw booleans.
    /// </summary>
    public CircuitDevice Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
    {
        if (reader.TryReadNil()) return null;

        options.Security.DepthStep(ref reader);

        var formatterResolver = options.Resolver;
        // The length read here limits which of the 19 cases run. With a length of 8, only indices
        // 0 through 7 are assigned, ending at CircuitId.
        var length = reader.ReadArrayHeader();

        // Fields the received array does not reach keep the defaults of a new CircuitDevice.
        var model = new CircuitDevice();

        for (int i = 0; i < length; i++)
        {
            switch (i)
            {
                case 0:
                    model.DrawingId = formatterResolver.GetFormatterWithVerify<Guid>().Deserialize(ref reader, options);
                    break;

                case 1:
                    model.EntityHandle = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                    break;

                case 2:
                    model.CircuitDeviceId = formatterResolver.GetFormatterWithVerify<Guid>().Deserialize(ref reader, options);
                    break;

                case 3:
                    model.DeviceTypeId = formatterResolver.GetFormatterWithVerify<Guid?>().Deserialize(ref reader, options);
                    break;

                case 4:
                    // Reads the integer straight from the reader without a resolver lookup. It
                    // accepts any MessagePack integer that fits in Int32 and throws on nil or
                    // other token types.
                    model.Sequence = reader.ReadInt32();
                    break;

                case 5:
                    // ReadBoolean throws unless the token is true or false, so a nil at this
                    // position fails rather than becoming false.
                    model.IsOrigin = reader.ReadBoolean();
                    break;

                case 6:
                    model.IsEol = reader.ReadBoolean();
                    break;

                case 7:
                    // CircuitId is a non-nullable Guid, unlike LimitId and TypeId at indices 8 and
                    // 9, which accept nil.
                    model.CircuitId = formatterResolver.GetFormatterWithVerify<Guid>().Deserialize(ref reader, options);
                    break;

                case 8:
                    model.LimitId = formatterResolver.GetFormatterWithVerify<Guid?>().Deserialize(ref reader, options);
                    break;

                case 9:
                    model.TypeId = formatterResolver.GetFormatterWithVerify<Guid?>().Deserialize(ref reader, options);
                    break;

                case 10:
                    model.DeviceId = formatterResolver.GetFormatterWithVerify<Guid>().Deserialize(ref reader, options);
                    break;

                case 11:
                    // Index 11 uses the same raw Int32 read as Sequence at index 4, and Serialize
                    // writes both with writer.Write.
                    model.MasterSequence = reader.ReadInt32();
                    break;

                case 12:
                    model.OverrideLength = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                    break;

                case 13:
                    // A nil at index 13 leaves PrevLength null. A numeric value is read through
                    // the resolver's nullable decimal formatter.
                    model.PrevLength = formatterResolver.GetFormatterWithVerify<decimal?>().Deserialize(ref reader, options);
                    break;

                case 14:
                    model.OverideAddress = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                    break;

                case 15:
                    model.Address = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                    break;

                case 16:
                    model.BranchNo = formatterResolver.GetFormatterWithVerify<int?>().Deserialize(ref reader, options);
                    break;

                case 17:
                    model.BranchCircuitDeviceId = formatterResolver.GetFormatterWithVerify<Guid?>().Deserialize(ref reader, options);
                    break;

                case 18:
                    model.BranchNoLocked = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                    break;

                // Any index from 19 up is skipped whole, so extra trailing elements do not disturb
                // the 19 known fields.
                default:
                    reader.Skip();
                    break;
            }
        }

        // Matches the DepthStep at the top. It runs only on the normal return path.
        reader.Depth--;
        return model;
    }

    /// <summary>
    /// Writes nil for a null CircuitDevice. Otherwise it writes 19 elements in the index order that
    /// Deserialize's switch reads.
    /// </summary>
    public void Serialize(ref MessagePackWriter writer, CircuitDevice value, MessagePackSerializerOptions options)
    {
        if (value == null)
        {
            writer.WriteNil();
            return;
        }

        var formatterResolver = options.Resolver;
        // Nineteen header elements, one for each write below. Any change to the property list must
        // change this count and the case numbers together.
        writer.WriteArrayHeader(19);

        formatterResolver.GetFormatterWithVerify<Guid>().Serialize(ref writer, value.DrawingId, options);
        formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.EntityHandle, options);
        formatterResolver.GetFormatterWithVerify<Guid>().Serialize(ref writer, value.CircuitDeviceId, options);
        formatterResolver.GetFormatterWithVerify<Guid?>().Serialize(ref writer, value.DeviceTypeId, options);
        // writer.Write(int) picks the smallest MessagePack integer encoding. A Sequence of 5, for
        // example, takes a single byte, and ReadInt32 at index 4 reads it back.
        writer.Write(value.Sequence);
        // Raw boolean writes at indices 5 and 6 pair with the ReadBoolean calls in Deserialize.
        writer.Write(value.IsOrigin);
        writer.Write(value.IsEol);
        formatterResolver.GetFormatterWithVerify<Guid>().Serialize(ref writer, value.CircuitId, options);
        formatterResolver.GetFormatterWithVerify<Guid?>().Serialize(ref writer, value.LimitId, options);
        formatterResolver.GetFormatterWithVerify<Guid?>().Serialize(ref writer, value.TypeId, options);
        formatterResolver.GetFormatterWithVerify<Guid>().Serialize(ref writer, value.DeviceId, options);
        writer.Write(value.MasterSequence);
        formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.OverrideLength, options);
        formatterResolver.GetFormatterWithVerify<decimal?>().Serialize(ref writer, value.PrevLength, options);
        formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.OverideAddress, options);
        formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Address, options);
        formatterResolver.GetFormatterWithVerify<int?>().Serialize(ref writer, value.BranchNo, options);
        formatterResolver.GetFormatterWithVerify<Guid?>().Serialize(ref writer, value.BranchCircuitDeviceId, options);
        formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.BranchNoLocked, options);
    }
}


/// <summary>
/// Handles DeviceTypeTemplate as a 41-element array, indices 0 through 40, mixing nullable and
/// non-nullable decimals, Guids, ints, bools and strings.
/// </summary>
internal sealed class DeviceTypeTemplateFormatter : IMessagePackFormatter<DeviceTypeTemplate>
{
    /// <summary>
    /// Reads by index like the other formatters. ShowLabel at index 7 is the only field here read
    /// with a raw reader call, and every other field goes through a resolver formatter.
    /// </summary>
    public DeviceTypeTemplate Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
    {
        if (reader.TryReadNil()) return null;

        options.Security.DepthStep(ref reader);

        var formatterResolver = options.Resolver;
        // The received length decides how many of the 41 cases run. A 22-element array sets fields
        // through ReqdBatteryCurrent and leaves indices 22 to 40 at their defaults.
        var length = reader.ReadArrayHeader();

        // The new instance supplies the value for every property whose index the array does not
        // reach.
        var model = new DeviceTypeTemplate();

        for (int i = 0; i < length; i++)
        {
            switch (i)
            {
                case 0:
                    model.DeviceTypeTemplateId = formatterResolver.GetFormatterWithVerify<Guid>().Deserialize(ref reader, options);
                    break;

                case 1:
                    model.Name = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                    break;

                case 2:
                    model.Description = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                    break;

                case 3:
                    model.TypeId = formatterResolver.GetFormatterWithVerify<Guid?>().Deserialize(ref reader, options);
                    break;

                case 4:
                    // ReqdQuantity, ReqdStandbyCurrent, ReqdAlarmCurrent and ReqdBatteryCurrent
                    // are non-nullable decimals, so their positions always carry a value on the
                    // write side.
                    model.ReqdQuantity = formatterResolver.GetFormatterWithVerify<decimal>().Deserialize(ref reader, options);
                    break;

                case 5:
                    model.ReqdStandbyCurrent = formatterResolver.GetFormatterWithVerify<decimal>().Deserialize(ref reader, options);
                    break;

                case 6:
                    model.ReqdAlarmCurrent = formatterResolver.GetFormatterWithVerify<decimal>().Deserialize(ref reader, options);
                    break;

                case 7:
                    // ShowLabel is a plain bool read directly. A nil at index 7 makes ReadBoolean
                    // throw instead of producing false.
                    model.ShowLabel = reader.ReadBoolean();
                    break;

                case 8:
                    model.LabelFormat = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                    break;

                case 9:
                    model.ReqWatts = formatterResolver.GetFormatterWithVerify<decimal?>().Deserialize(ref reader, options);
                    break;

                case 10:
                    model.Candelas = formatterResolver.GetFormatterWithVerify<decimal?>().Deserialize(ref reader, options);
                    break;

                case 11:
                    model.Temp = formatterResolver.GetFormatterWithVerify<decimal?>().Deserialize(ref reader, options);
                    break;

                case 12:
                    model.Decibels = formatterResolver.GetFormatterWithVerify<decimal?>().Deserialize(ref reader, options);
                    break;

                case 13:
                    model.CAX = formatterResolver.GetFormatterWithVerify<decimal?>().Deserialize(ref reader, options);
                    break;

                case 14:
                    model.CAY = formatterResolver.GetFormatterWithVerify<decimal?>().Deserialize(ref reader, options);
                    break;

                case 15:
                    model.CAZ = formatterResolver.GetFormatterWithVerify<decimal?>().Deserialize(ref reader, options);
                    break;

                case 16:
                    model.DBDisp = formatterResolver.GetFormatterWithVerify<decimal?>().Deserialize(ref reader, options);
                    break;

                case 17:
                    model.DBDist = formatterResolver.GetFormatterWithVerify<decimal?>().Deserialize(ref reader, options);
                    break;

                case 18:
                    model.Area = formatterResolver.GetFormatterWithVerify<decimal?>().Deserialize(ref reader, options);
                    break;

                case 19:
                    model.WattString = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                    break;

                case 20:
                    model.CandelaString = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                    break;

                case 21:
                    // ReqdBatteryCurrent sits at index 21, after the string fields, so positions
                    // follow the case numbers and not any grouping by type.
                    model.ReqdBatteryCurrent = formatterResolver.GetFormatterWithVerify<decimal>().Deserialize(ref reader, options);
                    break;

                case 22:
                    model.MainCircuitTypeId = formatterResolver.GetFormatterWithVerify<Guid?>().Deserialize(ref reader, options);
                    break;

                case 23:
                    // CircuitIndex, VoltageTypeId, CircuitGroup and MaxQtyPerCircuit are nullable
                    // ints, and each accepts nil at its position.
                    model.CircuitIndex = formatterResolver.GetFormatterWithVerify<int?>().Deserialize(ref reader, options);
                    break;

                case 24:
                    model.VoltageTypeId = formatterResolver.GetFormatterWithVerify<int?>().Deserialize(ref reader, options);
                    break;

                case 25:
                    model.CircuitGroup = formatterResolver.GetFormatterWithVerify<int?>().Deserialize(ref reader, options);
                    break;

                case 26:
                    model.CircuitSubGroup = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                    break;

                case 27:
                    model.CircuitDescription = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                    break;

                case 28:
                    model.PassthroughCurrent = formatterResolver.GetFormatterWithVerify<decimal?>().Deserialize(ref reader, options);
                    break;

                case 29:
                    model.Voltage = formatterResolver.GetFormatterWithVerify<decimal?>().Deserialize(ref reader, options);
                    break;

                case 30:
                    model.MinVoltage = formatterResolver.GetFormatterWithVerify<decimal?>().Deserialize(ref reader, options);
                    break;

                case 31:
                    model.MaxQtyPerCircuit = formatterResolver.GetFormatterWithVerify<int?>().Deserialize(ref reader, options);
                    break;

                case 32:
                    model.DeviceTypeTemplateGroupId = formatterResolver.GetFormatterWithVerify<Guid?>().Deserialize(ref reader, options);
                    break;

                case 33:
                    model.VoltageTypeGuid = formatterResolver.GetFormatterWithVerify<Guid?>().Deserialize(ref reader, options);
                    break;

                case 34:
                    model.UseDeviceBatteryCurrentValues = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                    break;

                case 35:
                    model.UseSubPointAddressing = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                    break;

                case 36:
                    model.AdditionalCurrentAlarm = formatterResolver.GetFormatterWithVerify<decimal?>().Deserialize(ref reader, options);
                    break;

                case 37:
                    model.AdditionalCurrentStandby = formatterResolver.GetFormatterWithVerify<decimal?>().Deserialize(ref reader, options);
                    break;

                case 38:
                    model.AdditionalWatts = formatterResolver.GetFormatterWithVerify<decimal?>().Deserialize(ref reader, options);
                    break;

                case 39:
                    model.ResetCircuitVoltage = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                    break;

                case 40:
                    model.UseStandbyCurrentForVoltageCalcs = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                    break;

                // Indices past 40 are skipped whole, keeping the reader aligned with whatever
                // follows the array.
                default:
                    reader.Skip();
                    break;
            }
        }

        // Reverses the DepthStep increment so sibling templates do not add up toward the depth
        // limit.
        reader.Depth--;
        return model;
    }

    /// <summary>
    /// Writes nil for a null template. Otherwise it writes the 41 properties in the same index
    /// order as the Deserialize cases.
    /// </summary>
    public void Serialize(ref MessagePackWriter writer, DeviceTypeTemplate value, MessagePackSerializerOptions options)
    {
        if (value == null)
        {
            writer.WriteNil();
            return;
        }

        var formatterResolver = options.Resolver;
        // Forty-one header elements for the 41 writes below. If this count and the number of
        // writes drift apart, every later read in the stream is misaligned.
        writer.WriteArrayHeader(41);

        formatterResolver.GetFormatterWithVerify<Guid>().Serialize(ref writer, value.DeviceTypeTemplateId, options);
        formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Name, options);
        formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Description, options);
        formatterResolver.GetFormatterWithVerify<Guid?>().Serialize(ref writer, value.TypeId, options);
        formatterResolver.GetFormatterWithVerify<decimal>().Serialize(ref writer, value.ReqdQuantity, options);
        formatterResolver.GetFormatterWithVerify<decimal>().Serialize(ref writer, value.ReqdStandbyCurrent, options);
        formatterResolver.GetFormatterWithVerify<decimal>().Serialize(ref writer, value.ReqdAlarmCurrent, options);
        // Direct boolean write for ShowLabel, which pairs with the ReadBoolean at index 7.
        writer.Write(value.ShowLabel);
        formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.LabelFormat, options);
        formatterResolver.GetFormatterWithVerify<decimal?>().Serialize(ref writer, value.ReqWatts, options);
        formatterResolver.GetFormatterWithVerify<decimal?>().Serialize(ref writer, value.Candelas, options);
        formatterResolver.GetFormatterWithVerify<decimal?>().Serialize(ref writer, value.Temp, options);
        formatterResolver.GetFormatterWithVerify<decimal?>().Serialize(ref writer, value.Decibels, options);
        formatterResolver.GetFormatterWithVerify<decimal?>().Serialize(ref writer, value.CAX, options);
        formatterResolver.GetFormatterWithVerify<decimal?>().Serialize(ref writer, value.CAY, options);
        formatterResolver.GetFormatterWithVerify<decimal?>().Serialize(ref writer, value.CAZ, options);
        formatterResolver.GetFormatterWithVerify<decimal?>().Serialize(ref writer, value.DBDisp, options);
        formatterResolver.GetFormatterWithVerify<decimal?>().Serialize(ref writer, value.DBDist, options);
        formatterResolver.GetFormatterWithVerify<decimal?>().Serialize(ref writer, value.Area, options);
        formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.WattString, options);
        formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.CandelaString, options);
        // Index 21 is written here between CandelaString and MainCircuitTypeId, matching the order
        // of the Deserialize cases.
        formatterResolver.GetFormatterWithVerify<decimal>().Serialize(ref writer, value.ReqdBatteryCurrent, options);
        formatterResolver.GetFormatterWithVerify<Guid?>().Serialize(ref writer, value.MainCircuitTypeId, options);
        formatterResolver.GetFormatterWithVerify<int?>().Serialize(ref writer, value.CircuitIndex, options);
        formatterResolver.GetFormatterWithVerify<int?>().Serialize(ref writer, value.VoltageTypeId, options);
        formatterResolver.GetFormatterWithVerify<int?>().Serialize(ref writer, value.CircuitGroup, options);
        formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.CircuitSubGroup, options);
        formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.CircuitDescription, options);
        formatterResolver.GetFormatterWithVerify<decimal?>().Serialize(ref writer, value.PassthroughCurrent, options);
        formatterResolver.GetFormatterWithVerify<decimal?>().Serialize(ref writer, value.Voltage, options);
        formatterResolver.GetFormatterWithVerify<decimal?>().Serialize(ref writer, value.MinVoltage, options);
        formatterResolver.GetFormatterWithVerify<int?>().Serialize(ref writer, value.MaxQtyPerCircuit, options);
        formatterResolver.GetFormatterWithVerify<Guid?>().Serialize(ref writer, value.DeviceTypeTemplateGroupId, options);
        formatterResolver.GetFormatterWithVerify<Guid?>().Serialize(ref writer, value.VoltageTypeGuid, options);
        formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.UseDeviceBatteryCurrentValues, options);
        formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.UseSubPointAddressing, options);
        formatterResolver.GetFormatterWithVerify<decimal?>().Serialize(ref writer, value.AdditionalCurrentAlarm, options);
        formatterResolver.GetFormatterWithVerify<decimal?>().Serialize(ref writer, value.AdditionalCurrentStandby, options);
        formatterResolver.GetFormatterWithVerify<decimal?>().Serialize(ref writer, value.AdditionalWatts, options);
        formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.ResetCircuitVoltage, options);
        // The last write fills index 40, which matches the final case in Deserialize and brings
        // the total to the 41 declared in the header.
        formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.UseStandbyCurrentForVoltageCalcs, options);
    }
}




    internal sealed partial class ConduitTableFormatter : IMessagePackFormatter<ConduitTable>
{
}

    }
    }
    }
}
