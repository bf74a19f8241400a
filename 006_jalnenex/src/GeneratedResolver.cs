/*
 * Converts four model types to and from MessagePack by position: each object travels as one array
 * whose element at index k holds one fixed property, and no property names are written. A null
 * object becomes a single nil. Otherwise writers emit an array header and then one value per
 * property in a set order. Readers take the header, walk the elements by index, assign each known
 * index and skip the rest. The formatters share only the options passed in: its Resolver supplies
 * each property type's formatter and its Security bounds nesting depth. For each type, the write
 * order and the read switch must agree.
 */
using MessagePack;
using System;

internal sealed partial class GeneratedResolver : IFormatterResolver
{
    internal sealed partial class Formatters
    {
        internal sealed partial class ModelFormatters
        {
            internal sealed partial class EntityFormatters
            {
                internal sealed partial class DeviceTypeFormatter : MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.DeviceType>
                {
                    /// <summary>
                    /// Rebuilds a DeviceType from a MessagePack array, taking element 0 as
                    /// DeviceTypeId through element 46 as UseStandbyCurrentForVoltageCalcs.
                    /// Positions rather than names identify properties. So renaming a property
                    /// keeps old payloads readable, while inserting or reordering cases shifts
                    /// every later value into a different property. Each element is consumed
                    /// exactly once, by a property formatter or by Skip, so the reader ends just
                    /// past this array and the caller can read the next value.
                    /// </summary>
                    public global::jalnenex.MessagePack.Models.DeviceType Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
                    {
                        // A nil in place of the whole object encodes a null reference. TryReadNil
                        // consumes it only when present, so a non-nil token is left for
                        // ReadArrayHeader below.
                        if (reader.TryReadNil())
                        {
                            // Returning here leaves the depth counter untouched, which is why
                            // DepthStep comes after this check rather than before it.
                            return null;
                        }
                        // Raises reader.Depth by one and throws once it passes the maximum object
                        // graph depth in options.Security, so nested objects cannot go deeper than
                        // the configured bound. The matching decrement sits just before the
                        // return.
                        options.Security.DepthStep(ref reader);
                        // Read once and reused for every property, so every lookup in this call
                        // goes through the same resolver. GetFormatterWithVerify throws rather
                        // than returning null when that resolver has no formatter for a requested
                        // type.
                        var formatterResolver = options.Resolver;
                        // The header gives the element count the sender wrote, which may be
                        // smaller or larger than the 47 positions handled below. ReadArrayHeader
                        // throws if the next token is not an array.
                        int length = reader.ReadArrayHeader();
                        // Created before any element is read, so every property whose index is
                        // absent from the payload keeps the value the parameterless constructor
                        // gives it.
                        var ____result = new global::jalnenex.MessagePack.Models.DeviceType();

                        // Iterates exactly as many times as the header says. For a header of 3,
                        // only cases 0, 1 and 2 run, setting DeviceTypeId, DeviceId and Name, and
                        // every other property keeps its constructed value. For a header of 50,
                        // cases 0 to 46 fill all properties and indexes 47 to 49 fall to the
                        // default branch.
                        for (int i = 0; i < length; i++)
                        {
                            // The loop counter is the property key: element i maps to the same
                            // property no matter what the value on the wire looks like.
                            switch (i)
                            {
                                case 0:
                                    // Position 0 goes through the resolver's formatter for a
                                    // non-nullable Guid. The Guid? positions further down use a
                                    // separate nullable formatter.
                                    ____result.DeviceTypeId = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Guid>(formatterResolver).Deserialize(ref reader, options);
                                    // Each case reads exactly one element and then moves to the
                                    // next index. A case that read zero or two elements would
                                    // misalign every later property.
                                    continue;
                                case 1:
                                    ____result.DeviceId = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Guid>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 2:
                                    ____result.Name = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<string>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 3:
                                    ____result.Description = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<string>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 4:
                                    // TypeId is Guid? and is read through the nullable formatter,
                                    // so a nil at position 4 yields null rather than a Guid.
                                    ____result.TypeId = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Guid?>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 5:
                                    // ReqdQuantity is a non-nullable decimal, like positions 6, 7
                                    // and 22. Every decimal from position 10 onward except 22 is
                                    // decimal? and can carry null.
                                    ____result.ReqdQuantity = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Decimal>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 6:
                                    ____result.ReqdStandbyCurrent = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Decimal>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 7:
                                    ____result.ReqdAlarmCurrent = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Decimal>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 8:
                                    // ShowLabel is read directly with ReadBoolean instead of a
                                    // resolver formatter, so element 8 must be a MessagePack true
                                    // or false. ReadBoolean throws on anything else, nil included.
                                    ____result.ShowLabel = reader.ReadBoolean();
                                    continue;
                                case 9:
                                    ____result.LabelFormat = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<string>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 10:
                                    // Positions 10 to 19 are all decimal? values read through the
                                    // nullable decimal formatter, so each may be nil and then
                                    // becomes null.
                                    ____result.ReqWatts = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Decimal?>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 11:
                                    ____result.Candelas = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Decimal?>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 12:
                                    ____result.Temp = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Decimal?>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 13:
                                    ____result.Decibels = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Decimal?>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 14:
                                    ____result.CAX = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Decimal?>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 15:
                                    ____result.CAY = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Decimal?>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 16:
                                    ____result.CAZ = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Decimal?>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 17:
                                    ____result.DBDisp = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Decimal?>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 18:
                                    ____result.DBDist = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Decimal?>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 19:
                                    ____result.Area = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Decimal?>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 20:
                                    // Positions 20 and 21 are strings, and the string formatter
                                    // returns null for a nil element.
                                    ____result.WattString = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<string>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 21:
                                    ____result.CandelaString = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<string>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 22:
                                    // Properties are not grouped by type on the wire. This
                                    // non-nullable decimal sits at 22 between strings and Guids,
                                    // and its position alone identifies it.
                                    ____result.ReqdBatteryCurrent = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Decimal>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 23:
                                    ____result.MainCircuitTypeId = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Guid?>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 24:
                                    // Positions 24 to 26 and 32 are int? values. MainCircuitTypeId
                                    // just above and VoltageTypeGuid at 37 are separate Guid?
                                    // positions.
                                    ____result.CircuitIndex = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Int32?>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 25:
                                    ____result.VoltageTypeId = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Int32?>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 26:
                                    ____result.CircuitGroup = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Int32?>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 27:
                                    ____result.CircuitSubGroup = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<string>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 28:
                                    ____result.CircuitDescription = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<string>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 29:
                                    ____result.PassthroughCurrent = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Decimal?>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 30:
                                    ____result.Voltage = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Decimal?>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 31:
                                    // MinVoltage, like Voltage at 30, is decimal? here, so both
                                    // may come back null.
                                    ____result.MinVoltage = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Decimal?>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 32:
                                    ____result.MaxQtyPerCircuit = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Int32?>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 33:
                                    ____result.DeviceTypeTemplateId = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Guid?>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 34:
                                    // EntityHandle is position 34 here but position 1 in
                                    // SegmentType. Indexes are defined per model type and are not
                                    // shared across these formatters.
                                    ____result.EntityHandle = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<string>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 35:
                                    ____result.DrawingId = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Guid?>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 36:
                                    // Positions 33, 35, 36 and 37 are all Guid?, each read through
                                    // the same nullable Guid formatter.
                                    ____result.AssemblyConfigurationId = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Guid?>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 37:
                                    ____result.VoltageTypeGuid = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Guid?>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 38:
                                    // Positions 38 to 41, 45 and 46 are bool? values, unlike
                                    // ShowLabel at 8, so they may be nil and come back as null.
                                    ____result.IsHidden = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Boolean?>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 39:
                                    ____result.IsLocked = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Boolean?>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 40:
                                    ____result.UseDeviceBatteryCurrentValues = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Boolean?>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 41:
                                    ____result.UseSubPointAddressing = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Boolean?>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 42:
                                    // Positions 42 to 44 are decimal? again, so an absent
                                    // additional value stays null.
                                    ____result.AdditionalCurrentAlarm = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Decimal?>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 43:
                                    ____result.AdditionalCurrentStandby = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Decimal?>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 44:
                                    ____result.AdditionalWatts = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Decimal?>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 45:
                                    ____result.ResetCircuitVoltage = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Boolean?>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 46:
                                    // Position 46 is the highest index this reader knows. A
                                    // payload with exactly 47 elements fills every property
                                    // without reaching the default branch.
                                    ____result.UseStandbyCurrentForVoltageCalcs = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Boolean?>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                default:
                                    // Elements past the known positions are consumed whole with
                                    // Skip, nested arrays or maps included. A payload with extra
                                    // trailing values therefore still reads and leaves the reader
                                    // at the end of this object.
                                    reader.Skip();
                                    continue;
                            }
                        }

                        // Undoes the DepthStep increment, so the caller's next sibling object is
                        // measured at this object's depth and not one level deeper.
                        reader.Depth--;
                        // By this point every element the header counted has been consumed.
                        return ____result;
                    }
                }

                /// <summary>
                /// Writes and reads CircuitTemplate as a 41-element array. Serialize writes
                /// positions 0 to 40 in the same order that Deserialize's switch assigns them, so a
                /// value written here reads back with every property in place and none reaching the
                /// default branch.
                /// </summary>
                internal sealed class CircuitTemplateFormatter : MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.CircuitTemplate>
                {
                    /// <summary>
                    /// Writes value as nil when it is null, otherwise as an array of 41 elements,
                    /// one per property in a fixed order. No property names go out, so the receiver
                    /// relies entirely on positions. Moving one line here without moving its case
                    /// in Deserialize sends that value, and every value it displaces, into the
                    /// wrong property.
                    /// </summary>
                    public void Serialize(ref MessagePackWriter writer, global::jalnenex.MessagePack.Models.CircuitTemplate value, MessagePackSerializerOptions options)
                    {
                        // A null template becomes a single nil, which Deserialize turns back into
                        // null through TryReadNil.
                        if (value == null)
                        {
                            writer.WriteNil();
                            return;
                        }
                        // Captured once so every property below uses the same resolver for its
                        // formatter lookup.
                        var formatterResolver = options.Resolver;
                        // The count 41 must equal the number of values written after it. A
                        // mismatch leaves the array short, or lets trailing values be read as the
                        // next object.
                        writer.WriteArrayHeader(41);
                        // Element 0 is CircuitTemplateId, matching case 0 in Deserialize. Each
                        // following line is the next index, ending at 40 with CircuitLinesStyle.
                        MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Guid>(formatterResolver).Serialize(ref writer, value.CircuitTemplateId, options);
                        MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<string>(formatterResolver).Serialize(ref writer, value.CircuitName, options);
                        MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<string>(formatterResolver).Serialize(ref writer, value.CircuitLabel, options);
                        // CableId is Guid?, so a missing value is written as nil in place and
                        // later indexes do not shift.
                        MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Guid?>(formatterResolver).Serialize(ref writer, value.CableId, options);
                        MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Decimal?>(formatterResolver).Serialize(ref writer, value.CircuitLimit, options);
                        MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Int32?>(formatterResolver).Serialize(ref writer, value.ClassId, options);
                        MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Decimal>(formatterResolver).Serialize(ref writer, value.CurrentLimit, options);
                        MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Decimal>(formatterResolver).Serialize(ref writer, value.Voltage, options);
                        MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Decimal>(formatterResolver).Serialize(ref writer, value.Watts, options);
                        // GenerateCircuitReport is a plain bool written straight to the writer as
                        // MessagePack true or false, matching the ReadBoolean at case 9.
                        writer.Write(value.GenerateCircuitReport);
                        MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<string>(formatterResolver).Serialize(ref writer, value.Panel, options);
                        MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<string>(formatterResolver).Serialize(ref writer, value.Building, options);
                        // ReportOrder is a non-nullable int written directly; the writer picks the
                        // smallest integer encoding for the value. Case 12 reads it back with
                        // ReadInt32.
                        writer.Write(value.ReportOrder);
                        MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Boolean?>(formatterResolver).Serialize(ref writer, value.IncludeInDeviceScheduleReport, options);
                        MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Boolean?>(formatterResolver).Serialize(ref writer, value.IncludeInDecibelLossReport, options);
                        MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Boolean?>(formatterResolver).Serialize(ref writer, value.TTapWirefill, options);
                        MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Decimal?>(formatterResolver).Serialize(ref writer, value.MaxCircuitLength, options);
                        MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Decimal?>(formatterResolver).Serialize(ref writer, value.MinVoltage, options);
                        MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Decimal?>(formatterResolver).Serialize(ref writer, value.CurrentThreshhold, options);
                        MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Decimal?>(formatterResolver).Serialize(ref writer, value.WattThreshhold, options);
                        MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Boolean?>(formatterResolver).Serialize(ref writer, value.LockAddresses, options);
                        MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Boolean?>(formatterResolver).Serialize(ref writer, value.ShowEOL, options);
                        MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<string>(formatterResolver).Serialize(ref writer, value.EOLValueString, options);
                        // CircuitTemplateGroupId at index 23 is a non-nullable Guid and always
                        // carries a value. ClassGuid next to it is Guid? and writes nil when
                        // empty.
                        MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Guid>(formatterResolver).Serialize(ref writer, value.CircuitTemplateGroupId, options);
                        MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Guid?>(formatterResolver).Serialize(ref writer, value.ClassGuid, options);
                        MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Boolean?>(formatterResolver).Serialize(ref writer, value.UseSubPointAddressing, options);
                        MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Guid?>(formatterResolver).Serialize(ref writer, value.MainCircuitTypeId, options);
                        MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Guid?>(formatterResolver).Serialize(ref writer, value.CircuitCategoryId, options);
                        MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<string>(formatterResolver).Serialize(ref writer, value.DefaultLayer, options);
                        MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Int32?>(formatterResolver).Serialize(ref writer, value.DefaultColorIndex, options);
                        MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Boolean?>(formatterResolver).Serialize(ref writer, value.UsePowerLimitedCurrent, options);
                        MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Decimal?>(formatterResolver).Serialize(ref writer, value.PowerLimitedCurrent, options);
                        MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Decimal?>(formatterResolver).Serialize(ref writer, value.PowerLimitedStandbyCurrent, options);
                        MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Boolean?>(formatterResolver).Serialize(ref writer, value.UsePowerLimitedStandbyCurrent, options);
                        // pnl_LoopTypeId is an int? and writes nil when it has no value.
                        MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Int32?>(formatterResolver).Serialize(ref writer, value.pnl_LoopTypeId, options);
                        // The two battery multipliers and MaxBranchLength are double? rather than
                        // decimal?, so they go through the nullable double formatter. Changing
                        // such a property's type changes which formatter encodes it and which one
                        // must read it.
                        MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Double?>(formatterResolver).Serialize(ref writer, value.BatteryStandbyMultiplier, options);
                        MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Double?>(formatterResolver).Serialize(ref writer, value.BatteryAlarmMultiplier, options);
                        MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Decimal?>(formatterResolver).Serialize(ref writer, value.WarnVoltage, options);
                        MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Double?>(formatterResolver).Serialize(ref writer, value.MaxBranchLength, options);
                        MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<string>(formatterResolver).Serialize(ref writer, value.ChannelCaps, options);
                        // Last write, index 40. The values from index 0 up to here total 41,
                        // matching the header.
                        MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Int32?>(formatterResolver).Serialize(ref writer, value.CircuitLinesStyle, options);
                    }

                    /// <summary>
                    /// Reads a CircuitTemplate array back by position, mirroring Serialize: case k
                    /// assigns the property that Serialize writes k-th. Arrays shorter than 41
                    /// leave later properties at their constructed values, and longer ones have
                    /// their extra elements skipped.
                    /// </summary>
                    public global::jalnenex.MessagePack.Models.CircuitTemplate Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
                    {
                        // Consumes a nil written for a null template and returns null without
                        // touching the depth counter.
                        if (reader.TryReadNil())
                        {
                            return null;
                        }
                        // Counts this object as one nesting level against the limit in
                        // options.Security. The Depth decrement at the end releases it.
                        options.Security.DepthStep(ref reader);
                        var formatterResolver = options.Resolver;
                        // Element count from the header; for example, 41 when the payload came
                        // from Serialize above.
                        int length = reader.ReadArrayHeader();
                        // Constructed first so that unread positions keep constructor values.
                        var ____result = new global::jalnenex.MessagePack.Models.CircuitTemplate();

                        // Runs once per element in the header, however many cases exist below.
                        for (int i = 0; i < length; i++)
                        {
                            switch (i)
                            {
                                case 0:
                                    // Index 0, the value Serialize writes first.
                                    ____result.CircuitTemplateId = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Guid>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 1:
                                    ____result.CircuitName = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<string>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 2:
                                    ____result.CircuitLabel = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<string>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 3:
                                    ____result.CableId = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Guid?>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 4:
                                    ____result.CircuitLimit = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Decimal?>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 5:
                                    ____result.ClassId = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Int32?>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 6:
                                    ____result.CurrentLimit = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Decimal>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 7:
                                    ____result.Voltage = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Decimal>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 8:
                                    ____result.Watts = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Decimal>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 9:
                                    // Read directly as a bool, pairing with writer.Write at the
                                    // same position in Serialize. A nil or any other token here
                                    // makes ReadBoolean throw.
                                    ____result.GenerateCircuitReport = reader.ReadBoolean();
                                    continue;
                                case 10:
                                    ____result.Panel = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<string>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 11:
                                    ____result.Building = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<string>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 12:
                                    // ReadInt32 accepts any MessagePack integer encoding and
                                    // throws if the stored number does not fit in an int. It pairs
                                    // with the direct int write in Serialize.
                                    ____result.ReportOrder = reader.ReadInt32();
                                    continue;
                                case 13:
                                    ____result.IncludeInDeviceScheduleReport = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Boolean?>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 14:
                                    ____result.IncludeInDecibelLossReport = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Boolean?>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 15:
                                    ____result.TTapWirefill = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Boolean?>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 16:
                                    ____result.MaxCircuitLength = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Decimal?>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 17:
                                    ____result.MinVoltage = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Decimal?>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 18:
                                    ____result.CurrentThreshhold = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Decimal?>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 19:
                                    ____result.WattThreshhold = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Decimal?>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 20:
                                    ____result.LockAddresses = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Boolean?>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 21:
                                    ____result.ShowEOL = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Boolean?>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 22:
                                    ____result.EOLValueString = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<string>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 23:
                                    // CircuitTemplateGroupId is a non-nullable Guid read through
                                    // the plain Guid formatter, not the nullable one used at 24.
                                    ____result.CircuitTemplateGroupId = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Guid>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 24:
                                    ____result.ClassGuid = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Guid?>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 25:
                                    ____result.UseSubPointAddressing = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Boolean?>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 26:
                                    ____result.MainCircuitTypeId = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Guid?>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 27:
                                    ____result.CircuitCategoryId = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Guid?>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 28:
                                    ____result.DefaultLayer = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<string>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 29:
                                    ____result.DefaultColorIndex = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Int32?>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 30:
                                    ____result.UsePowerLimitedCurrent = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Boolean?>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 31:
                                    ____result.PowerLimitedCurrent = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Decimal?>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 32:
                                    ____result.PowerLimitedStandbyCurrent = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Decimal?>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 33:
                                    ____result.UsePowerLimitedStandbyCurrent = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Boolean?>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 34:
                                    ____result.pnl_LoopTypeId = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Int32?>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 35:
                                    // Positions 35, 36 and 38 are double? and use the nullable
                                    // double formatter, which turns a nil into null.
                                    ____result.BatteryStandbyMultiplier = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Double?>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 36:
                                    ____result.BatteryAlarmMultiplier = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Double?>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 37:
                                    ____result.WarnVoltage = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Decimal?>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 38:
                                    ____result.MaxBranchLength = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Double?>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 39:
                                    ____result.ChannelCaps = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<string>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 40:
                                    // Index 40 is the last one Serialize writes, so a payload from
                                    // that method never reaches the default branch.
                                    ____result.CircuitLinesStyle = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Int32?>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                default:
                                    // Extra elements from a wider array are skipped whole, keeping
                                    // the reader aligned for whatever follows this object.
                                    reader.Skip();
                                    continue;
                            }
                        }

                        // Restores the depth raised by DepthStep before handing the object back.
                        reader.Depth--;
                        return ____result;
                    }
                }

                /// <summary>
                /// Handles SegmentType as a 5-element array: DrawingId, EntityHandle,
                /// AllowedTypeId, SegmentTypeId and SegmentId at indexes 0 to 4. Serialize and
                /// Deserialize both follow that order.
                /// </summary>
                internal sealed class SegmentTypeFormatter : MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.SegmentType>
                {
                    /// <summary>
                    /// Writes nil for a null value, otherwise a 5-element array. SegmentTypeId is
                    /// not first but at index 3, and its position must stay in step with case 3
                    /// below.
                    /// </summary>
                    public void Serialize(ref MessagePackWriter writer, global::jalnenex.MessagePack.Models.SegmentType value, MessagePackSerializerOptions options)
                    {
                        if (value == null)
                        {
                            writer.WriteNil();
                            return;
                        }
                        var formatterResolver = options.Resolver;
                        // The header count equals the five writes that follow.
                        writer.WriteArrayHeader(5);
                        // DrawingId is Guid?, so a missing drawing writes nil at index 0 rather
                        // than shortening the array. Null values never shift positions.
                        MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Guid?>(formatterResolver).Serialize(ref writer, value.DrawingId, options);
                        MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<string>(formatterResolver).Serialize(ref writer, value.EntityHandle, options);
                        MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Guid?>(formatterResolver).Serialize(ref writer, value.AllowedTypeId, options);
                        // SegmentTypeId at index 3 is the only non-nullable Guid in this type, so
                        // it is always written as a value.
                        MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Guid>(formatterResolver).Serialize(ref writer, value.SegmentTypeId, options);
                        MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Guid?>(formatterResolver).Serialize(ref writer, value.SegmentId, options);
                    }

                    /// <summary>
                    /// Reads positions 0 to 4 back into a new SegmentType. For a header of 2, only
                    /// DrawingId and EntityHandle are set, and the three ids keep their constructed
                    /// values.
                    /// </summary>
                    public global::jalnenex.MessagePack.Models.SegmentType Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
                    {
                        // A nil for the whole object becomes null, before any depth is counted.
                        if (reader.TryReadNil())
                        {
                            return null;
                        }
                        // Adds one nesting level, checked against the security limit and released
                        // before the return.
                        options.Security.DepthStep(ref reader);
                        var formatterResolver = options.Resolver;
                        // Number of elements the sender wrote, five when it came from Serialize
                        // above.
                        int length = reader.ReadArrayHeader();
                        var ____result = new global::jalnenex.MessagePack.Models.SegmentType();

                        // One pass per header element; indexes 0 to 4 are assigned and the rest
                        // skipped.
                        for (int i = 0; i < length; i++)
                        {
                            switch (i)
                            {
                                case 0:
                                    ____result.DrawingId = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Guid?>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 1:
                                    ____result.EntityHandle = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<string>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 2:
                                    ____result.AllowedTypeId = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Guid?>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 3:
                                    ____result.SegmentTypeId = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Guid>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                case 4:
                                    // Index 4, the last one Serialize writes.
                                    ____result.SegmentId = MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Guid?>(formatterResolver).Deserialize(ref reader, options);
                                    continue;
                                default:
                                    // Any sixth or later element is skipped so the reader ends
                                    // past this array.
                                    reader.Skip();
                                    continue;
                            }
                        }

                        // Balances the DepthStep above.
                        reader.Depth--;
                        return ____result;
                    }
                }

                internal sealed partial class PreviousSegmentsTableFormatter : MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.PreviousSegmentsTable>
                {
                    /// <summary>
                    /// Writes a PreviousSegmentsTable as nil when null, otherwise as a 5-element
                    /// array of Id, CircuitDeviceId, SegmentId, IsVirtual and CircuitId at indexes
                    /// 0 to 4. A reader must assign those indexes in the same order.
                    /// </summary>
                    public void Serialize(ref MessagePackWriter writer, global::jalnenex.MessagePack.Models.PreviousSegmentsTable value, MessagePackSerializerOptions options)
                    {
                        if (value == null)
                        {
                            writer.WriteNil();
                            return;
                        }
                        var formatterResolver = options.Resolver;
                        // Five elements follow. Nullable members write nil in place, so later
                        // indexes stay fixed.
                        writer.WriteArrayHeader(5);
                        // Id and SegmentId, at indexes 0 and 2, are non-nullable Guids and always
                        // carry a value.
                        MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Guid>(formatterResolver).Serialize(ref writer, value.Id, options);
                        MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Guid?>(formatterResolver).Serialize(ref writer, value.CircuitDeviceId, options);
                        MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Guid>(formatterResolver).Serialize(ref writer, value.SegmentId, options);
                        // IsVirtual is bool? and goes through the nullable bool formatter, so null
                        // is written as nil instead of false.
                        MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Boolean?>(formatterResolver).Serialize(ref writer, value.IsVirtual, options);
                        MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<System.Guid?>(formatterResolver).Serialize(ref writer, value.CircuitId, options);
                    }
                }
            }
        }
    }
}
