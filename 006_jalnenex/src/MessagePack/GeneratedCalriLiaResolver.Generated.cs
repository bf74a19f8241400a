/*
 * Converts DeviceTable objects to and from MessagePack as an array whose element positions, not
 * names, identify the properties. Serialize writes nil for a null object; otherwise it writes an
 * array header and then one value per property, each encoded by the formatter the options'
 * resolver returns for that property's type. Deserialize reverses this. Nil gives null; otherwise
 * it reads the header, creates an empty DeviceTable and assigns each element to the property whose
 * index matches its position. The two methods share no state, only the index-to-property mapping,
 * which must name the same property and type at each index in both.
 */
#pragma warning disable 618
#pragma warning disable 612
#pragma warning disable 414
#pragma warning disable 219
#pragma warning disable 168

namespace MessagePack
{
    using System;
    using global::MessagePack;

    internal partial class GeneratedMessagePackResolver : global::MessagePack.IFormatterResolver
    {
        internal partial class jalnenex
        {
            internal partial class MessagePack
            {
                internal partial class Models
                {
                    /// <summary>
                    /// Formatter for DeviceTable as a fixed-length MessagePack array of 89
                    /// positional fields. The field names are not written, only their order, so
                    /// writers and readers must agree on that order.
                    /// </summary>
                    internal sealed class DeviceTableFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.DeviceTable>
                    {
                        /// <summary>
                        /// Writes either nil or an 89-element array. Field values are written
                        /// through the resolver in the options, so custom resolvers can change how
                        /// individual types are encoded, but not their positions.
                        /// </summary>
                        public void Serialize(ref MessagePackWriter writer, global::jalnenex.MessagePack.Models.DeviceTable value, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            // A null object is written as a single nil token with no array header.
                            // Deserialize checks for exactly that token first, so null round-trips
                            // to null rather than to an empty DeviceTable.
                            if (value == null)
                            {
                                writer.WriteNil();
                                // Returning straight after the nil keeps a null object to exactly
                                // one token. Anything more written here would be read by the
                                // caller as its next value.
                                return;
                            }

                            // The resolver is read once and reused for all 89 fields.
                            // GetFormatterWithVerify throws when the resolver has no formatter for
                            // a requested type. The array header below is written before any of
                            // those lookups, so such a failure stops the output partway through
                            // the array.
                            IFormatterResolver formatterResolver = options.Resolver;
                            // The array header must equal the exact number of values written
                            // below, which is 89, one per field from index 0 to 88. If a field is
                            // added or removed without changing this count, readers get a header
                            // that doesn't match the elements that follow, and every value after
                            // the mismatch is misread.
                            writer.WriteArrayHeader(89);
                            // Index 0. The offset of each line from this one is its array index:
                            // BlockId on the next line is index 1 and pairs with case 1 in
                            // Deserialize. DeviceId is the only property written with a
                            // non-nullable formatter, so it always produces a Guid value and never
                            // nil.
                            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.DeviceId, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Serialize(ref writer, value.BlockId, options);
                            // Index 2. A null string, like a Nullable value without a value, is
                            // written as a nil element rather than left out. The element count
                            // therefore stays 89 no matter how many properties are empty.
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.PartNo, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Serialize(ref writer, value.ReportSequence, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.DefaultLayer, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Serialize(ref writer, value.DefaultColor, options);
                            // Index 6, the first decimal. The MessagePack format has no decimal
                            // type, so this value and every later decimal are encoded by whatever
                            // formatter the resolver supplies. A reader can decode them only with
                            // a matching formatter.
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Serialize(ref writer, value.DefaultScale, options);
                            // Index 7. A Nullable bool has three states on the wire, true, false
                            // and nil, so a reader can tell an unset flag from false.
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Serialize(ref writer, value.ExcludeFromReport, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Serialize(ref writer, value.ExcludeFromRiser, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Serialize(ref writer, value.PtpBlockId, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Description, options);
                            // Indexes 11 to 16 are six Nullable int fields: ManufacturerId,
                            // CategoryId, the three sub-category ids and ProductLineId.
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Serialize(ref writer, value.ManufacturerId, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Serialize(ref writer, value.CategoryId, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Serialize(ref writer, value.SubCategory1Id, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Serialize(ref writer, value.SubCategory2Id, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Serialize(ref writer, value.SubCategory3Id, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Serialize(ref writer, value.ProductLineId, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Serialize(ref writer, value.RiserBlockId, options);
                            // Indexes 18 to 26 are nine string fields in a row. Because they share
                            // a type, two of them swapped between writer and reader would still
                            // read without error, but each value would land in the other's
                            // property.
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Model, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Approvals, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ULC, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.UL, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.FM, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.CSFM, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.NYCBSA, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.NYCMEA, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Chicago, options);
                            // Index 27. The types do not follow any grouping: VoltageTypeId and
                            // PartTypeId are ints, and indexes 29 to 31 are bools. Each index has
                            // to be checked on its own against its case in Deserialize.
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Serialize(ref writer, value.VoltageTypeId, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Serialize(ref writer, value.PartTypeId, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Serialize(ref writer, value.IsPassThrough, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Serialize(ref writer, value.IncludeInBatteryCalc, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Serialize(ref writer, value.IncludeInOriginLoadingReport, options);
                            // Indexes 32 to 37 are six Nullable Guid fields whose names follow the
                            // same sequence as the int fields at indexes 11 to 16. They are
                            // separate positions, written independently, and nothing here keeps an
                            // id and its Guid consistent with each other.
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Serialize(ref writer, value.ManufacturerGuid, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Serialize(ref writer, value.CategoryGuid, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Serialize(ref writer, value.SubCategory1Guid, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Serialize(ref writer, value.SubCategory2Guid, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Serialize(ref writer, value.SubCategory3Guid, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Serialize(ref writer, value.ProductLineGuid, options);
                            // Index 38, then BlockOrientation at 39 and three strings at indexes
                            // 40 to 42.
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Serialize(ref writer, value.IsCeilingMount, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Serialize(ref writer, value.BlockOrientation, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Size, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Mounting, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Trim, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Serialize(ref writer, value.DefaultColumn, options);
                            // Indexes 44 and 45 are decimals. They are encoded the same way as
                            // DefaultScale, through the resolver's decimal formatter.
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Serialize(ref writer, value.ListPrice, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Serialize(ref writer, value.HoleQty, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.CreatedByUser, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.EditiedByUser, options);
                            // Indexes 48 and 49 are Nullable DateTime. How much of each DateTime
                            // survives the round trip is decided by the resolver's formatter for
                            // DateTime, not by this code.
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.DateTime>>().Serialize(ref writer, value.LastEditDateTime, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.DateTime>>().Serialize(ref writer, value.CreatedDateTime, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Notes, options);
                            // Indexes 51 to 56 mix types: decimals at 51 to 53 and 56, a string at
                            // 54 and a bool at 55. A reader that mistakes one of these positions
                            // for another type fails when its formatter meets the wrong kind of
                            // token.
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Serialize(ref writer, value.BatteryCalcCurrentAlarm, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Serialize(ref writer, value.AssemblyTotalAvailableCurrent, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Serialize(ref writer, value.AssemblyTotalAvailableWatts, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.AssemblyBatterySizeList, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Serialize(ref writer, value.GenerateBatteryCalculation, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Serialize(ref writer, value.BatteryCalcCurrentStdby, options);
                            // Index 57. SystemCompatibilityId is the only long in the array.
                            // MessagePack stores an integer in the smallest encoding that fits, so
                            // a small value takes no more space than an int field would.
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<long>>().Serialize(ref writer, value.SystemCompatibilityId, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Box, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Serialize(ref writer, value.DefaultColorIndex, options);
                            // Indexes 60 to 62 are decimals. Index 63 is a bool, and indexes 64
                            // and 65 are decimals again.
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Serialize(ref writer, value.AdditionalCurrentAlarm, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Serialize(ref writer, value.AdditionalCurrentStandby, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Serialize(ref writer, value.AdditionalWatts, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Serialize(ref writer, value.ResetCircuitVoltage, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Serialize(ref writer, value.MinimumVoltage, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Serialize(ref writer, value.RequiredVoltage, options);
                            // Indexes 66 and 67 are strings, index 68 is an int, index 69 is a
                            // string and index 70 is a bool.
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.PDFFilePath, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.DetailDWGFilePath, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Serialize(ref writer, value.AssemblyBatteryQuantity, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.AssemblyBatteryBoxCapacity, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Serialize(ref writer, value.ExcludeFromLegend, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Serialize(ref writer, value.AddressQuantity, options);
                            // Indexes 72 to 85 hold the pnl_ properties. Indexes 72 to 81 are ten
                            // Nullable int fields, followed by a bool at 82, an int at 83, a
                            // string at 84 and a bool at 85.
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Serialize(ref writer, value.pnl_FunctionTypeId, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Serialize(ref writer, value.pnl_PointTypeId, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Serialize(ref writer, value.pnl_FunctionTypeIdSub1, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Serialize(ref writer, value.pnl_FunctionTypeIdSub2, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Serialize(ref writer, value.pnl_FunctionTypeIdSub3, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Serialize(ref writer, value.pnl_FunctionTypeIdSub4, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Serialize(ref writer, value.pnl_PointTypeIdSub1, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Serialize(ref writer, value.pnl_PointTypeIdSub2, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Serialize(ref writer, value.pnl_PointTypeIdSub3, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Serialize(ref writer, value.pnl_PointTypeIdSub4, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Serialize(ref writer, value.pnl_UseSubAddress, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Serialize(ref writer, value.pnl_SubAddressStart, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.pnl_Model, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Serialize(ref writer, value.pnl_AllowCrossTypePassthrough, options);
                            // Indexes 86 and 87 are Nullable ints.
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Serialize(ref writer, value.RequiredConnectionQty, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Serialize(ref writer, value.UnitLoads, options);
                            // Index 88, the last element. A reader given an array that stops here
                            // or earlier leaves every property it knows beyond the end at the
                            // value the DeviceTable constructor gives it.
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ChannelRole, options);
                        }

                        /// <summary>
                        /// Rebuilds a DeviceTable by position. The loop is bounded by the count
                        /// found in the stream rather than by 89, so arrays of any length are
                        /// accepted. Positions 0 to 88 fill the matching properties, and properties
                        /// beyond the end of a short array are never assigned.
                        /// </summary>
                        public global::jalnenex.MessagePack.Models.DeviceTable Deserialize(ref MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            // TryReadNil consumes the token only when it is nil; otherwise the
                            // reader stays in place and the array header is read next.
                            if (reader.TryReadNil())
                            {
                                // This return happens before DepthStep, so there is no depth
                                // increment to undo on this path.
                                return null;
                            }

                            // DepthStep raises reader.Depth by one and throws once the depth
                            // exceeds the maximum allowed by the security options. The matching
                            // decrement comes after the loop, so nested values read by the field
                            // formatters are counted one level deeper than this object.
                            options.Security.DepthStep(ref reader);
                            // Each element is decoded by the formatter this resolver returns for
                            // the property's type. A value therefore reads back correctly only
                            // when that formatter matches the one that wrote it.
                            IFormatterResolver formatterResolver = options.Resolver;
                            // ReadArrayHeader throws if the next token is not an array, such as a
                            // map. Example: a 60-element array assigns indexes 0 to 59 and leaves
                            // 60 to 88 untouched, and a 95-element array assigns all 89 properties
                            // and skips 6 elements.
                            var length = reader.ReadArrayHeader();
                            // The object is created through its parameterless constructor before
                            // any element is read. Every property missing from the array keeps
                            // whatever that constructor sets, and for an empty array that is every
                            // property.
                            var ____result = new global::jalnenex.MessagePack.Models.DeviceTable();

                            // The variable i is both the loop counter and the position of the next
                            // element. Each iteration consumes exactly one complete element, which
                            // keeps i in step with the stream.
                            for (int i = 0; i < length; i++)
                            {
                                // The switch maps a position to a property. A case that reads with
                                // a different type than the writer used throws when the token
                                // doesn't fit, while a case that assigns a same-typed value to the
                                // wrong property misplaces data without any error.
                                switch (i)
                                {
                                    // Case 0 is the only case that uses a non-nullable formatter.
                                    // Every other case accepts nil and assigns null to its
                                    // property.
                                    case 0:
                                        ____result.DeviceId = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                                        // continue goes straight to the next position; no case
                                        // falls through to another.
                                        continue;
                                    case 1:
                                        ____result.BlockId = formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Deserialize(ref reader, options);
                                        continue;
                                    case 2:
                                        ____result.PartNo = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 3:
                                        ____result.ReportSequence = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                                        continue;
                                    case 4:
                                        ____result.DefaultLayer = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 5:
                                        ____result.DefaultColor = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                                        continue;
                                    case 6:
                                        ____result.DefaultScale = formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Deserialize(ref reader, options);
                                        continue;
                                    case 7:
                                        ____result.ExcludeFromReport = formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Deserialize(ref reader, options);
                                        continue;
                                    case 8:
                                        ____result.ExcludeFromRiser = formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Deserialize(ref reader, options);
                                        continue;
                                    case 9:
                                        ____result.PtpBlockId = formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Deserialize(ref reader, options);
                                        continue;
                                    case 10:
                                        ____result.Description = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 11:
                                        ____result.ManufacturerId = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                                        continue;
                                    case 12:
                                        ____result.CategoryId = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                                        continue;
                                    case 13:
                                        ____result.SubCategory1Id = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                                        continue;
                                    case 14:
                                        ____result.SubCategory2Id = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                                        continue;
                                    case 15:
                                        ____result.SubCategory3Id = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                                        continue;
                                    case 16:
                                        ____result.ProductLineId = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                                        continue;
                                    case 17:
                                        ____result.RiserBlockId = formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Deserialize(ref reader, options);
                                        continue;
                                    case 18:
                                        ____result.Model = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 19:
                                        ____result.Approvals = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 20:
                                        ____result.ULC = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 21:
                                        ____result.UL = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 22:
                                        ____result.FM = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 23:
                                        ____result.CSFM = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 24:
                                        ____result.NYCBSA = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 25:
                                        ____result.NYCMEA = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 26:
                                        ____result.Chicago = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 27:
                                        ____result.VoltageTypeId = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                                        continue;
                                    case 28:
                                        ____result.PartTypeId = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                                        continue;
                                    case 29:
                                        ____result.IsPassThrough = formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Deserialize(ref reader, options);
                                        continue;
                                    case 30:
                                        ____result.IncludeInBatteryCalc = formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Deserialize(ref reader, options);
                                        continue;
                                    case 31:
                                        ____result.IncludeInOriginLoadingReport = formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Deserialize(ref reader, options);
                                        continue;
                                    // Cases 32 to 37 read the Nullable Guid group, independently
                                    // of the int ids read by cases 11 to 16.
                                    case 32:
                                        ____result.ManufacturerGuid = formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Deserialize(ref reader, options);
                                        continue;
                                    case 33:
                                        ____result.CategoryGuid = formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Deserialize(ref reader, options);
                                        continue;
                                    case 34:
                                        ____result.SubCategory1Guid = formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Deserialize(ref reader, options);
                                        continue;
                                    case 35:
                                        ____result.SubCategory2Guid = formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Deserialize(ref reader, options);
                                        continue;
                                    case 36:
                                        ____result.SubCategory3Guid = formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Deserialize(ref reader, options);
                                        continue;
                                    case 37:
                                        ____result.ProductLineGuid = formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Deserialize(ref reader, options);
                                        continue;
                                    case 38:
                                        ____result.IsCeilingMount = formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Deserialize(ref reader, options);
                                        continue;
                                    case 39:
                                        ____result.BlockOrientation = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                                        continue;
                                    case 40:
                                        ____result.Size = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 41:
                                        ____result.Mounting = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 42:
                                        ____result.Trim = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 43:
                                        ____result.DefaultColumn = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                                        continue;
                                    case 44:
                                        ____result.ListPrice = formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Deserialize(ref reader, options);
                                        continue;
                                    case 45:
                                        ____result.HoleQty = formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Deserialize(ref reader, options);
                                        continue;
                                    case 46:
                                        ____result.CreatedByUser = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 47:
                                        ____result.EditiedByUser = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 48:
                                        ____result.LastEditDateTime = formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.DateTime>>().Deserialize(ref reader, options);
                                        continue;
                                    case 49:
                                        ____result.CreatedDateTime = formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.DateTime>>().Deserialize(ref reader, options);
                                        continue;
                                    case 50:
                                        ____result.Notes = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 51:
                                        ____result.BatteryCalcCurrentAlarm = formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Deserialize(ref reader, options);
                                        continue;
                                    case 52:
                                        ____result.AssemblyTotalAvailableCurrent = formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Deserialize(ref reader, options);
                                        continue;
                                    case 53:
                                        ____result.AssemblyTotalAvailableWatts = formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Deserialize(ref reader, options);
                                        continue;
                                    case 54:
                                        ____result.AssemblyBatterySizeList = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 55:
                                        ____result.GenerateBatteryCalculation = formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Deserialize(ref reader, options);
                                        continue;
                                    case 56:
                                        ____result.BatteryCalcCurrentStdby = formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Deserialize(ref reader, options);
                                        continue;
                                    // Case 57 must read with the same Nullable long type as the
                                    // writer. A narrower integer formatter would throw on a stored
                                    // value outside its range.
                                    case 57:
                                        ____result.SystemCompatibilityId = formatterResolver.GetFormatterWithVerify<global::System.Nullable<long>>().Deserialize(ref reader, options);
                                        continue;
                                    case 58:
                                        ____result.Box = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 59:
                                        ____result.DefaultColorIndex = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                                        continue;
                                    case 60:
                                        ____result.AdditionalCurrentAlarm = formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Deserialize(ref reader, options);
                                        continue;
                                    case 61:
                                        ____result.AdditionalCurrentStandby = formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Deserialize(ref reader, options);
                                        continue;
                                    case 62:
                                        ____result.AdditionalWatts = formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Deserialize(ref reader, options);
                                        continue;
                                    case 63:
                                        ____result.ResetCircuitVoltage = formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Deserialize(ref reader, options);
                                        continue;
                                    case 64:
                                        ____result.MinimumVoltage = formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Deserialize(ref reader, options);
                                        continue;
                                    case 65:
                                        ____result.RequiredVoltage = formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Deserialize(ref reader, options);
                                        continue;
                                    case 66:
                                        ____result.PDFFilePath = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 67:
                                        ____result.DetailDWGFilePath = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 68:
                                        ____result.AssemblyBatteryQuantity = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                                        continue;
                                    case 69:
                                        ____result.AssemblyBatteryBoxCapacity = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 70:
                                        ____result.ExcludeFromLegend = formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Deserialize(ref reader, options);
                                        continue;
                                    case 71:
                                        ____result.AddressQuantity = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                                        continue;
                                    // Cases 72 to 85 restore the pnl_ group in the order it was
                                    // written. The number on a case, not its place in the switch,
                                    // decides which element it reads.
                                    case 72:
                                        ____result.pnl_FunctionTypeId = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                                        continue;
                                    case 73:
                                        ____result.pnl_PointTypeId = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                                        continue;
                                    case 74:
                                        ____result.pnl_FunctionTypeIdSub1 = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                                        continue;
                                    case 75:
                                        ____result.pnl_FunctionTypeIdSub2 = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                                        continue;
                                    case 76:
                                        ____result.pnl_FunctionTypeIdSub3 = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                                        continue;
                                    case 77:
                                        ____result.pnl_FunctionTypeIdSub4 = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                                        continue;
                                    case 78:
                                        ____result.pnl_PointTypeIdSub1 = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                                        continue;
                                    case 79:
                                        ____result.pnl_PointTypeIdSub2 = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                                        continue;
                                    case 80:
                                        ____result.pnl_PointTypeIdSub3 = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                                        continue;
                                    case 81:
                                        ____result.pnl_PointTypeIdSub4 = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                                        continue;
                                    case 82:
                                        ____result.pnl_UseSubAddress = formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Deserialize(ref reader, options);
                                        continue;
                                    case 83:
                                        ____result.pnl_SubAddressStart = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                                        continue;
                                    case 84:
                                        ____result.pnl_Model = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 85:
                                        ____result.pnl_AllowCrossTypePassthrough = formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Deserialize(ref reader, options);
                                        continue;
                                    case 86:
                                        ____result.RequiredConnectionQty = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                                        continue;
                                    case 87:
                                        ____result.UnitLoads = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                                        continue;
                                    // Case 88 is the last known position. With a header of exactly
                                    // 89 the loop ends right after it, and the default branch is
                                    // never reached.
                                    case 88:
                                        ____result.ChannelRole = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    // Positions beyond 88 come from a writer with more fields than
                                    // this reader knows. They are skipped rather than rejected, so
                                    // a longer array still reads. New fields should therefore be
                                    // added only at the end, because inserting one in the middle
                                    // would shift every later index.
                                    default:
                                        // Skip reads past one complete element, including all
                                        // nested elements of an array or map, so i and the stream
                                        // stay in step for the next iteration.
                                        reader.Skip();
                                        continue;
                                }
                            }

                            // Undoes the DepthStep increment, so the reader's depth after this
                            // object is the same as before it.
                            reader.Depth--;
                            // The returned object may be only partly filled when the array was
                            // shorter than 89.
                            return ____result;
                        }
                    }

                }

            }

        }

    }
}

#pragma warning restore 168
#pragma warning restore 414
#pragma warning restore 618
#pragma warning restore 612
