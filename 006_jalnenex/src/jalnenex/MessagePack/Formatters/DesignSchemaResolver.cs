#pragma warning disable 618
#pragma warning disable 612
#pragma warning disable 414
#pragma warning disable 168

namespace jalnenex.MessagePack.Formatters {

    using global::System;
    using global::System.Collections.Generic;
    using global::System.Reflection;
    using global::System.Linq.Expressions;
    using global::System.Threading.Tasks;
    using global::MessagePack;

    internal sealed partial class DesignSchemaResolver : global::MessagePack.IFormatterResolver
    {
        internal sealed partial class FormatterHost
        {
            internal sealed partial class ModelFormatters
            {
                internal sealed partial class ManualFormatters
                {
                    /// <summary>
                    /// Reads Cable from an array of fields [0]-[13]; any further fields are skipped.
                    /// </summary>
                    internal sealed partial class CableFormatter : global::MessagePack.Formatters.IMessagePackFormatter<jalnenex.MessagePack.Models.Cable>
                    {
                        /// <summary>
                        /// Builds a Cable from the array at the reader's position and leaves the
                        /// reader just past that array. Elements are assigned strictly by position,
                        /// so the incoming array must follow the order in the switch below.
                        /// </summary>
                        public global::jalnenex.MessagePack.Models.Cable Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            // A nil token stands for a null Cable. It is consumed and null is
                            // returned before any depth accounting, so nothing needs undoing on
                            // this path.
                            if (reader.TryReadNil()) return null;
                            // Raises reader.Depth by one and throws if the security settings'
                            // nesting limit is exceeded, which bounds recursion on deeply nested
                            // input. The matching decrement comes after the loop.
                            options.Security.DepthStep(ref reader);
                            // Taken once so that every element below resolves its formatter from
                            // the same resolver the caller configured.
                            var formatterResolver = options.Resolver;
                            // Fails if the next token is not an array. len counts elements, not
                            // bytes, and drives the loop, so a short array simply leaves later
                            // properties unset. For example, len 3 sets only CableId, Manufacturer
                            // and PartNumber, and every other property keeps what the newly
                            // constructed Cable holds.
                            var len = reader.ReadArrayHeader();
                            // Created before any element is read, so a partial array still yields
                            // an object whose properties are filled in place as elements arrive.
                            var value = new global::jalnenex.MessagePack.Models.Cable();
                            // Every element up to len must be consumed exactly once, either by a
                            // formatter or by Skip. This keeps the reader aligned on the token
                            // that follows the array.
                            for (int i = 0; i < len; i++)
                            {
                                // Maps the element index to a property. The order of these cases
                                // is the wire contract and must not be rearranged.
                                switch (i)
                                {
                                    // CableId is a non-nullable Guid, so this element must decode
                                    // as a Guid. The nullable variants at indices 6, 7, 8, 11 and
                                    // 13 are the ones that accept nil.
                                    case 0: value.CableId = formatterResolver.GetFormatterWithVerify<System.Guid>().Deserialize(ref reader, options); break;
                                    // Strings go through the resolved string formatter, which maps
                                    // a nil element to a null string. The same applies at indices
                                    // 2, 9, 10 and 12.
                                    case 1: value.Manufacturer = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options); break;
                                    case 2: value.PartNumber = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options); break;
                                    // Both values at indices 3 and 4 are non-nullable decimals,
                                    // decoded by whatever decimal formatter the resolver supplies.
                                    case 3: value.CapacitancePfFt = formatterResolver.GetFormatterWithVerify<decimal>().Deserialize(ref reader, options); break;
                                    case 4: value.ResistanceMft = formatterResolver.GetFormatterWithVerify<decimal>().Deserialize(ref reader, options); break;
                                    // Read straight from the reader instead of through a
                                    // formatter. ReadInt32 accepts any MessagePack integer
                                    // encoding whose value fits in 32 bits and throws otherwise,
                                    // including on nil, so this slot must always carry an integer.
                                    case 5: value.AWG = reader.ReadInt32(); break;
                                    // A nullable decimal, so a nil element decodes to no value
                                    // rather than an error.
                                    case 6: value.NominalOD = formatterResolver.GetFormatterWithVerify<System.Nullable<decimal>>().Deserialize(ref reader, options); break;
                                    // Indices 7 and 8 are nullable ints, and nil leaves them
                                    // without a value.
                                    case 7: value.ManufacturerId = formatterResolver.GetFormatterWithVerify<System.Nullable<int>>().Deserialize(ref reader, options); break;
                                    case 8: value.ProductLineId = formatterResolver.GetFormatterWithVerify<System.Nullable<int>>().Deserialize(ref reader, options); break;
                                    case 9: value.Model = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options); break;
                                    case 10: value.Description = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options); break;
                                    // Conductors is a nullable int like indices 7 and 8. A nil
                                    // element means no conductor count was sent.
                                    case 11: value.Conductors = formatterResolver.GetFormatterWithVerify<System.Nullable<int>>().Deserialize(ref reader, options); break;
                                    case 12: value.Label = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options); break;
                                    // This is the last mapped index. With len 14 the loop ends
                                    // here and the whole array has been consumed.
                                    case 13: value.ManufacturerGuid = formatterResolver.GetFormatterWithVerify<System.Nullable<System.Guid>>().Deserialize(ref reader, options); break;
                                    // Unknown positions are consumed whole by Skip, including any
                                    // nested arrays or maps, so the reader stays aligned. For
                                    // example, with len 16 the values at indices 14 and 15 are
                                    // discarded and reading continues after the array.
                                    default: reader.Skip(); break;
                                }
                            }
                            // Undoes the DepthStep above, so the caller's depth count returns to
                            // its value before this Cable and sibling values are measured from the
                            // same level.
                            reader.Depth--;
                            // Returned even when the array held fewer than 14 elements; in that
                            // case the unread properties keep their constructed values.
                            return value;
                        }
                    }

                    /// <summary>
                    /// Writes DeviceTable as an array of 89 fields.
                    /// Serialization order: [0]=DeviceId, [1]=BlockId, [2]=PartNo, [3]=ReportSequence,
                    /// [4]=DefaultLayer, [5]=DefaultColor, [6]=DefaultScale, [7]=ExcludeFromReport,
                    /// [8]=ExcludeFromRiser, [9]=PtpBlockId, [10]=Description, [11]=ManufacturerId,
                    /// [12]=CategoryId, [13]=SubCategory1Id, [14]=SubCategory2Id, [15]=SubCategory3Id,
                    /// [16]=ProductLineId, [17]=RiserBlockId, [18]=Model, [19]=Approvals,
                    /// [20]=ULC, [21]=UL, [22]=FM, [23]=CSFM, [24]=NYCBSA, [25]=NYCMEA, [26]=Chicago,
                    /// [27]=VoltageTypeId, [28]=PartTypeId, [29]=IsPassThrough, [30]=IncludeInBatteryCalc,
                    /// [31]=IncludeInOriginLoadingReport, [32]=ManufacturerGuid, [33]=CategoryGuid,
                    /// [34]=SubCategory1Guid, [35]=SubCategory2Guid, [36]=SubCategory3Guid, [37]=ProductLineGuid,
                    /// [38]=IsCeilingMount, [39]=BlockOrientation, [40]=Size, [41]=Mounting, [42]=Trim,
                    /// [43]=DefaultColumn, [44]=ListPrice, [45]=HoleQty, [46]=CreatedByUser,
                    /// [47]=EditiedByUser, [48]=LastEditDateTime, [49]=CreatedDateTime, [50]=Notes,
                    /// [51]=BatteryCalcCurrentAlarm, [52]=AssemblyTotalAvailableCurrent,
                    /// [53]=AssemblyTotalAvailableWatts, [54]=AssemblyBatterySizeList,
                    /// [55]=GenerateBatteryCalculation, [56]=BatteryCalcCurrentStdby,
                    /// [57]=SystemCompatibilityId, [58]=Box, [59]=DefaultColorIndex,
                    /// [60]=AdditionalCurrentAlarm, [61]=AdditionalCurrentStandby, [62]=AdditionalWatts,
                    /// [63]=ResetCircuitVoltage, [64]=MinimumVoltage, [65]=RequiredVoltage,
                    /// [66]=PDFFilePath, [67]=DetailDWGFilePath, [68]=AssemblyBatteryQuantity,
                    /// [69]=AssemblyBatteryBoxCapacity, [70]=ExcludeFromLegend, [71]=AddressQuantity,
                    /// [72]=pnl_FunctionTypeId, [73]=pnl_PointTypeId, [74]=pnl_FunctionTypeIdSub1,
                    /// [75]=pnl_FunctionTypeIdSub2, [76]=pnl_FunctionTypeIdSub3, [77]=pnl_FunctionTypeIdSub4,
                    /// [78]=pnl_PointTypeIdSub1, [79]=pnl_PointTypeIdSub2, [80]=pnl_PointTypeIdSub3,
                    /// [81]=pnl_PointTypeIdSub4, [82]=pnl_UseSubAddress, [83]=pnl_SubAddressStart,
                    /// [84]=pnl_Model, [85]=pnl_AllowCrossTypePassthrough, [86]=RequiredConnectionQty,
                    /// [87]=UnitLoads, [88]=ChannelRole
                    /// </summary>
                    internal sealed partial class ManualDeviceTableFormatter : global::MessagePack.Formatters.IMessagePackFormatter<jalnenex.MessagePack.Models.DeviceTable>
                    {
                        /// <summary>
                        /// Writes a DeviceTable as one positional array, with the trailing index
                        /// comments giving each value's slot. The header count, the number of
                        /// writes and their order must all agree, or a reader will misassign or
                        /// misread every later field.
                        /// </summary>
                        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::jalnenex.MessagePack.Models.DeviceTable value, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            // A null DeviceTable is written as a single nil token instead of an
                            // array. A nil-aware reader, such as the Cable reader above, treats
                            // that token as null.
                            if (value == null) { writer.WriteNil(); return; }
                            // Taken from options once, so every field is written with the caller's
                            // configured formatters.
                            var formatterResolver = options.Resolver;
                            // Declares exactly 89 elements up front, and the array has no
                            // terminator. Adding or removing a field below therefore requires
                            // changing this count. For example, a 90th write with the header left
                            // at 89 would make the stream's next value appear to start inside this
                            // object.
                            writer.WriteArrayHeader(89);

                            // DeviceId is the only non-nullable field in the array, so slot 0
                            // always carries a Guid. Every later slot holds a string or a nullable
                            // value and is written as nil when empty.
                            formatterResolver.GetFormatterWithVerify<System.Guid>().Serialize(ref writer, value.DeviceId, options);          // [0]
                            // Nullable Guid slots (1, 9, 17 and 32 to 37) write the Guid when
                            // present and nil when absent.
                            formatterResolver.GetFormatterWithVerify<System.Nullable<System.Guid>>().Serialize(ref writer, value.BlockId, options);  // [1]
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.PartNo, options);                // [2]
                            formatterResolver.GetFormatterWithVerify<System.Nullable<int>>().Serialize(ref writer, value.ReportSequence, options);  // [3]
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.DefaultLayer, options);          // [4]
                            formatterResolver.GetFormatterWithVerify<System.Nullable<int>>().Serialize(ref writer, value.DefaultColor, options); // [5]
                            formatterResolver.GetFormatterWithVerify<System.Nullable<decimal>>().Serialize(ref writer, value.DefaultScale, options); // [6]
                            // Nullable bool slots (7, 8, 29 to 31, 38, 55, 63, 70, 82 and 85)
                            // carry three states: true, false, or nil for no value.
                            formatterResolver.GetFormatterWithVerify<System.Nullable<bool>>().Serialize(ref writer, value.ExcludeFromReport, options); // [7]
                            formatterResolver.GetFormatterWithVerify<System.Nullable<bool>>().Serialize(ref writer, value.ExcludeFromRiser, options); // [8]
                            formatterResolver.GetFormatterWithVerify<System.Nullable<System.Guid>>().Serialize(ref writer, value.PtpBlockId, options); // [9]
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Description, options);           // [10]
                            formatterResolver.GetFormatterWithVerify<System.Nullable<int>>().Serialize(ref writer, value.ManufacturerId, options); // [11]
                            formatterResolver.GetFormatterWithVerify<System.Nullable<int>>().Serialize(ref writer, value.CategoryId, options);  // [12]
                            formatterResolver.GetFormatterWithVerify<System.Nullable<int>>().Serialize(ref writer, value.SubCategory1Id, options); // [13]
                            formatterResolver.GetFormatterWithVerify<System.Nullable<int>>().Serialize(ref writer, value.SubCategory2Id, options); // [14]
                            formatterResolver.GetFormatterWithVerify<System.Nullable<int>>().Serialize(ref writer, value.SubCategory3Id, options); // [15]
                            formatterResolver.GetFormatterWithVerify<System.Nullable<int>>().Serialize(ref writer, value.ProductLineId, options); // [16]
                            formatterResolver.GetFormatterWithVerify<System.Nullable<System.Guid>>().Serialize(ref writer, value.RiserBlockId, options); // [17]
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Model, options);                // [18]
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Approvals, options);             // [19]
                            // Slots 20 through 26 are seven independent strings written in this
                            // fixed sequence. Each may be null, in which case it is written as
                            // nil.
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ULC, options);                   // [20]
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.UL, options);                    // [21]
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.FM, options);                    // [22]
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.CSFM, options);                  // [23]
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.NYCBSA, options);                // [24]
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.NYCMEA, options);                // [25]
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Chicago, options);               // [26]
                            formatterResolver.GetFormatterWithVerify<System.Nullable<int>>().Serialize(ref writer, value.VoltageTypeId, options); // [27]
                            formatterResolver.GetFormatterWithVerify<System.Nullable<int>>().Serialize(ref writer, value.PartTypeId, options); // [28]
                            formatterResolver.GetFormatterWithVerify<System.Nullable<bool>>().Serialize(ref writer, value.IsPassThrough, options); // [29]
                            formatterResolver.GetFormatterWithVerify<System.Nullable<bool>>().Serialize(ref writer, value.IncludeInBatteryCalc, options); // [30]
                            formatterResolver.GetFormatterWithVerify<System.Nullable<bool>>().Serialize(ref writer, value.IncludeInOriginLoadingReport, options); // [31]
                            formatterResolver.GetFormatterWithVerify<System.Nullable<System.Guid>>().Serialize(ref writer, value.ManufacturerGuid, options);   // [32]
                            formatterResolver.GetFormatterWithVerify<System.Nullable<System.Guid>>().Serialize(ref writer, value.CategoryGuid, options);        // [33]
                            formatterResolver.GetFormatterWithVerify<System.Nullable<System.Guid>>().Serialize(ref writer, value.SubCategory1Guid, options);    // [34]
                            formatterResolver.GetFormatterWithVerify<System.Nullable<System.Guid>>().Serialize(ref writer, value.SubCategory2Guid, options);    // [35]
                            formatterResolver.GetFormatterWithVerify<System.Nullable<System.Guid>>().Serialize(ref writer, value.SubCategory3Guid, options);    // [36]
                            formatterResolver.GetFormatterWithVerify<System.Nullable<System.Guid>>().Serialize(ref writer, value.ProductLineGuid, options);     // [37]
                            formatterResolver.GetFormatterWithVerify<System.Nullable<bool>>().Serialize(ref writer, value.IsCeilingMount, options); // [38]
                            formatterResolver.GetFormatterWithVerify<System.Nullable<int>>().Serialize(ref writer, value.BlockOrientation, options); // [39]
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Size, options);                  // [40]
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Mounting, options);              // [41]
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Trim, options);                  // [42]
                            formatterResolver.GetFormatterWithVerify<System.Nullable<int>>().Serialize(ref writer, value.DefaultColumn, options); // [43]
                            // ListPrice and HoleQty both go through the nullable decimal
                            // formatter, so slot 45 is encoded as a decimal, not as an integer.
                            formatterResolver.GetFormatterWithVerify<System.Nullable<decimal>>().Serialize(ref writer, value.ListPrice, options); // [44]
                            formatterResolver.GetFormatterWithVerify<System.Nullable<decimal>>().Serialize(ref writer, value.HoleQty, options); // [45]
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.CreatedByUser, options);         // [46]
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.EditiedByUser, options);         // [47]
                            // The timestamps at slots 48 and 49 use the resolver's nullable
                            // DateTime formatter and get whatever encoding that formatter applies.
                            // Nil is written when no timestamp is set.
                            formatterResolver.GetFormatterWithVerify<System.Nullable<System.DateTime>>().Serialize(ref writer, value.LastEditDateTime, options); // [48]
                            formatterResolver.GetFormatterWithVerify<System.Nullable<System.DateTime>>().Serialize(ref writer, value.CreatedDateTime, options);   // [49]
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Notes, options);                 // [50]
                            formatterResolver.GetFormatterWithVerify<System.Nullable<decimal>>().Serialize(ref writer, value.BatteryCalcCurrentAlarm, options); // [51]
                            formatterResolver.GetFormatterWithVerify<System.Nullable<decimal>>().Serialize(ref writer, value.AssemblyTotalAvailableCurrent, options); // [52]
                            formatterResolver.GetFormatterWithVerify<System.Nullable<decimal>>().Serialize(ref writer, value.AssemblyTotalAvailableWatts, options); // [53]
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.AssemblyBatterySizeList, options); // [54]
                            formatterResolver.GetFormatterWithVerify<System.Nullable<bool>>().Serialize(ref writer, value.GenerateBatteryCalculation, options); // [55]
                            formatterResolver.GetFormatterWithVerify<System.Nullable<decimal>>().Serialize(ref writer, value.BatteryCalcCurrentStdby, options); // [56]
                            // SystemCompatibilityId is the only 64-bit integer in the array. A
                            // reader must decode slot 57 as a long, because values beyond the
                            // Int32 range would not fit an int.
                            formatterResolver.GetFormatterWithVerify<System.Nullable<long>>().Serialize(ref writer, value.SystemCompatibilityId, options); // [57]
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Box, options);                   // [58]
                            formatterResolver.GetFormatterWithVerify<System.Nullable<int>>().Serialize(ref writer, value.DefaultColorIndex, options); // [59]
                            formatterResolver.GetFormatterWithVerify<System.Nullable<decimal>>().Serialize(ref writer, value.AdditionalCurrentAlarm, options); // [60]
                            formatterResolver.GetFormatterWithVerify<System.Nullable<decimal>>().Serialize(ref writer, value.AdditionalCurrentStandby, options); // [61]
                            formatterResolver.GetFormatterWithVerify<System.Nullable<decimal>>().Serialize(ref writer, value.AdditionalWatts, options); // [62]
                            // ResetCircuitVoltage is written through the nullable bool formatter,
                            // so slot 63 carries true, false or nil rather than a number.
                            formatterResolver.GetFormatterWithVerify<System.Nullable<bool>>().Serialize(ref writer, value.ResetCircuitVoltage, options); // [63]
                            formatterResolver.GetFormatterWithVerify<System.Nullable<decimal>>().Serialize(ref writer, value.MinimumVoltage, options); // [64]
                            formatterResolver.GetFormatterWithVerify<System.Nullable<decimal>>().Serialize(ref writer, value.RequiredVoltage, options); // [65]
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.PDFFilePath, options);           // [66]
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.DetailDWGFilePath, options);      // [67]
                            formatterResolver.GetFormatterWithVerify<System.Nullable<int>>().Serialize(ref writer, value.AssemblyBatteryQuantity, options); // [68]
                            // AssemblyBatteryBoxCapacity is a string, while
                            // AssemblyBatteryQuantity in slot 68 is a nullable int. A reader must
                            // match the type of each slot exactly.
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.AssemblyBatteryBoxCapacity, options); // [69]
                            formatterResolver.GetFormatterWithVerify<System.Nullable<bool>>().Serialize(ref writer, value.ExcludeFromLegend, options); // [70]
                            formatterResolver.GetFormatterWithVerify<System.Nullable<int>>().Serialize(ref writer, value.AddressQuantity, options); // [71]
                            // Slots 72 to 85 form the pnl_ group. Slots 72 and 73 are the base
                            // function and point types, slots 74 to 77 are function subtypes 1 to
                            // 4, and slots 78 to 81 are point subtypes 1 to 4, all nullable ints.
                            formatterResolver.GetFormatterWithVerify<System.Nullable<int>>().Serialize(ref writer, value.pnl_FunctionTypeId, options); // [72]
                            formatterResolver.GetFormatterWithVerify<System.Nullable<int>>().Serialize(ref writer, value.pnl_PointTypeId, options); // [73]
                            formatterResolver.GetFormatterWithVerify<System.Nullable<int>>().Serialize(ref writer, value.pnl_FunctionTypeIdSub1, options); // [74]
                            formatterResolver.GetFormatterWithVerify<System.Nullable<int>>().Serialize(ref writer, value.pnl_FunctionTypeIdSub2, options); // [75]
                            formatterResolver.GetFormatterWithVerify<System.Nullable<int>>().Serialize(ref writer, value.pnl_FunctionTypeIdSub3, options); // [76]
                            formatterResolver.GetFormatterWithVerify<System.Nullable<int>>().Serialize(ref writer, value.pnl_FunctionTypeIdSub4, options); // [77]
                            formatterResolver.GetFormatterWithVerify<System.Nullable<int>>().Serialize(ref writer, value.pnl_PointTypeIdSub1, options); // [78]
                            formatterResolver.GetFormatterWithVerify<System.Nullable<int>>().Serialize(ref writer, value.pnl_PointTypeIdSub2, options); // [79]
                            formatterResolver.GetFormatterWithVerify<System.Nullable<int>>().Serialize(ref writer, value.pnl_PointTypeIdSub3, options); // [80]
                            formatterResolver.GetFormatterWithVerify<System.Nullable<int>>().Serialize(ref writer, value.pnl_PointTypeIdSub4, options); // [81]
                            // The sub-address flag and its start value sit in adjacent slots 82
                            // and 83, and each can be nil independently of the other.
                            formatterResolver.GetFormatterWithVerify<System.Nullable<bool>>().Serialize(ref writer, value.pnl_UseSubAddress, options); // [82]
                            formatterResolver.GetFormatterWithVerify<System.Nullable<int>>().Serialize(ref writer, value.pnl_SubAddressStart, options); // [83]
                            // pnl_Model is the only string in the pnl_ group.
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.pnl_Model, options);             // [84]
                            formatterResolver.GetFormatterWithVerify<System.Nullable<bool>>().Serialize(ref writer, value.pnl_AllowCrossTypePassthrough, options); // [85]
                            // RequiredConnectionQty and UnitLoads in slots 86 and 87 are nullable
                            // ints and are written as nil when unset.
                            formatterResolver.GetFormatterWithVerify<System.Nullable<int>>().Serialize(ref writer, value.RequiredConnectionQty, options); // [86]
                            formatterResolver.GetFormatterWithVerify<System.Nullable<int>>().Serialize(ref writer, value.UnitLoads, options); // [87]
                            // This is the 89th write, index 88. After it the declared array is
                            // complete and the writer sits just past this DeviceTable.
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ChannelRole, options);          // [88]
                        }
                    }
                }
            }
        }
    }
}
