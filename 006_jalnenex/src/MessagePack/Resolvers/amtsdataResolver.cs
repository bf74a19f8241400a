/*
 * Converts seven model types to and from MessagePack arrays in which each property is identified
 * by its position in the array, not by its name. The formatters are nested inside amtsdataResolver
 * under classes named jalnenex, MessagePack and Models. Inside those classes the short names
 * jalnenex and MessagePack mean the nested classes, so every library and model type is written
 * with a global:: prefix. Serialize writes an array header with the property count, then each
 * property in a fixed order. Deserialize reads the header, reads each element by index into a
 * local, skips any index it does not know, and only then builds the model. The formatters share no
 * state, so the write order and the case numbers are the only contract between the two sides.
 */
using System;
using jalnenex.MessagePack.Models;
using MessagePack;

namespace MessagePack.Resolvers
{
    internal sealed partial class amtsdataResolver : global::MessagePack.IFormatterResolver
    {
        internal sealed partial class jalnenex
        {
            internal sealed partial class MessagePack
            {
                internal sealed partial class Models
                {
                    internal sealed partial class SegmentTableFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.SegmentTable>
                    {
                        /// <summary>
                        /// Rebuilds a SegmentTable from a MessagePack array of up to 26 positional
                        /// elements, or returns null when the next token is nil. Each index is
                        /// decoded into its own local first, and the model is created only after
                        /// the whole array has been read. A shorter array leaves the remaining
                        /// properties at their defaults. For example, an 8-element array fills
                        /// indices 0 to 7 (SegmentId through EntityHandle2) and leaves DrawingId1
                        /// and every later property null.
                        /// </summary>
                        public global::jalnenex.MessagePack.Models.SegmentTable Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            // A nil token stands for a null SegmentTable. TryReadNil consumes the
                            // token only when it is nil, so on the array path the header below is
                            // still unread.
                            if (reader.TryReadNil())
                            {
                                return null;
                            }

                            // Raises reader.Depth and throws when the security options' maximum
                            // object graph depth is exceeded. This must run before any nested
                            // value is read, and it is paired with the decrement just before the
                            // return.
                            options.Security.DepthStep(ref reader);
                            // Every typed formatter below is looked up through this resolver, so
                            // the options passed in decide how Guid, string, decimal and nullable
                            // values are decoded.
                            var formatterResolver = options.Resolver;
                            // The element count that the writer declared. The loop reads exactly
                            // this many values, so the reader ends positioned just past the array
                            // whatever its length.
                            var length = reader.ReadArrayHeader();
                            // Locals start at type defaults: Guid.Empty for the two Guid ids, and
                            // null for the strings and every nullable. Any index absent from the
                            // array keeps that value in the result.
                            var __SegmentId__ = default(System.Guid);
                            var __DrawingId__ = default(System.Guid);
                            var __EntityHandle__ = default(string);
                            // IsMissing, IsErased and IsVirtual can each end up true, false, or
                            // null when the element is nil or lies beyond the array's end.
                            var __IsMissing__ = default(bool?);
                            var __IsErased__ = default(bool?);
                            var __IsVirtual__ = default(bool?);
                            var __EntityHandle1__ = default(string);
                            var __EntityHandle2__ = default(string);
                            var __DrawingId1__ = default(System.Guid?);
                            var __DrawingId2__ = default(System.Guid?);
                            var __HideLabel__ = default(bool?);
                            var __LabelId__ = default(System.Guid?);
                            // Length and the four coordinates are decimal?, so each can be absent
                            // on its own without affecting the others.
                            var __Length__ = default(decimal?);
                            var __StartPointX__ = default(decimal?);
                            var __StartPointY__ = default(decimal?);
                            var __EndPointX__ = default(decimal?);
                            var __EndPointY__ = default(decimal?);
                            var __Label__ = default(string);
                            var __ConduitId__ = default(System.Guid?);
                            var __ShowFill__ = default(bool?);
                            var __ShowWireFill__ = default(bool?);
                            var __ShowConductorCount__ = default(bool?);
                            var __ShowLength__ = default(bool?);
                            var __IsLocked__ = default(bool?);
                            var __ShowConduitId__ = default(bool?);
                            var __LabelOverride__ = default(string);

                            // The index i is the only key. The element at position i belongs to
                            // the property whose case number is i, so the writer must emit
                            // properties in exactly this order.
                            for (int i = 0; i < length; i++)
                            {
                                // The case numbers run without gaps from 0 to 25. Inserting a
                                // property in the middle would renumber every later case and
                                // misread arrays written in the old layout.
                                switch (i)
                                {
                                    case 0:
                                        // GetFormatterWithVerify throws if the resolver has no
                                        // formatter for the type, so a misconfigured resolver
                                        // fails here instead of producing a partly filled object.
                                        __SegmentId__ = formatterResolver.GetFormatterWithVerify<System.Guid>().Deserialize(ref reader, options);
                                        break;
                                    case 1:
                                        __DrawingId__ = formatterResolver.GetFormatterWithVerify<System.Guid>().Deserialize(ref reader, options);
                                        break;
                                    case 2:
                                        __EntityHandle__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    case 3:
                                        // A nullable bool goes through the resolver's formatter,
                                        // which turns a nil element into null. A plain ReadBoolean
                                        // would throw on nil.
                                        __IsMissing__ = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                                        break;
                                    case 4:
                                        __IsErased__ = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                                        break;
                                    case 5:
                                        __IsVirtual__ = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                                        break;
                                    case 6:
                                        __EntityHandle1__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    case 7:
                                        __EntityHandle2__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    case 8:
                                        // Indices 8 and 9 hold optional drawing ids; a nil element
                                        // in either decodes to null.
                                        __DrawingId1__ = formatterResolver.GetFormatterWithVerify<System.Guid?>().Deserialize(ref reader, options);
                                        break;
                                    case 9:
                                        __DrawingId2__ = formatterResolver.GetFormatterWithVerify<System.Guid?>().Deserialize(ref reader, options);
                                        break;
                                    case 10:
                                        __HideLabel__ = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                                        break;
                                    case 11:
                                        __LabelId__ = formatterResolver.GetFormatterWithVerify<System.Guid?>().Deserialize(ref reader, options);
                                        break;
                                    case 12:
                                        // The decimal? values at indices 12 to 16 (Length, then
                                        // StartPointX, StartPointY, EndPointX, EndPointY) decode
                                        // independently, so a nil in one leaves only that property
                                        // null. Swapping two of these cases would silently swap
                                        // the coordinates.
                                        __Length__ = formatterResolver.GetFormatterWithVerify<decimal?>().Deserialize(ref reader, options);
                                        break;
                                    case 13:
                                        __StartPointX__ = formatterResolver.GetFormatterWithVerify<decimal?>().Deserialize(ref reader, options);
                                        break;
                                    case 14:
                                        __StartPointY__ = formatterResolver.GetFormatterWithVerify<decimal?>().Deserialize(ref reader, options);
                                        break;
                                    case 15:
                                        __EndPointX__ = formatterResolver.GetFormatterWithVerify<decimal?>().Deserialize(ref reader, options);
                                        break;
                                    case 16:
                                        __EndPointY__ = formatterResolver.GetFormatterWithVerify<decimal?>().Deserialize(ref reader, options);
                                        break;
                                    case 17:
                                        __Label__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    case 18:
                                        __ConduitId__ = formatterResolver.GetFormatterWithVerify<System.Guid?>().Deserialize(ref reader, options);
                                        break;
                                    case 19:
                                        // The display flags at indices 19 to 24 follow the same
                                        // three-way rule as the earlier bool? values.
                                        __ShowFill__ = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                                        break;
                                    case 20:
                                        __ShowWireFill__ = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                                        break;
                                    case 21:
                                        __ShowConductorCount__ = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                                        break;
                                    case 22:
                                        __ShowLength__ = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                                        break;
                                    case 23:
                                        __IsLocked__ = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                                        break;
                                    case 24:
                                        __ShowConduitId__ = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                                        break;
                                    case 25:
                                        __LabelOverride__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    default:
                                        // Any index of 26 or above is passed over whole by Skip,
                                        // nested content included, so an array longer than this
                                        // reader knows still decodes. For example, a 28-element
                                        // array loses indices 26 and 27 without error.
                                        reader.Skip();
                                        break;
                                }
                            }

                            // The model is constructed only after every element has been consumed,
                            // so a throw while reading an element leaves no half-filled
                            // SegmentTable.
                            var ____result = new global::jalnenex.MessagePack.Models.SegmentTable();
                            // Each property is copied from its local. A new model property needs a
                            // local, a case with the next free index and an assignment here;
                            // otherwise it keeps whatever the model's constructor gives it.
                            ____result.SegmentId = __SegmentId__;
                            ____result.DrawingId = __DrawingId__;
                            ____result.EntityHandle = __EntityHandle__;
                            ____result.IsMissing = __IsMissing__;
                            ____result.IsErased = __IsErased__;
                            ____result.IsVirtual = __IsVirtual__;
                            ____result.EntityHandle1 = __EntityHandle1__;
                            ____result.EntityHandle2 = __EntityHandle2__;
                            ____result.DrawingId1 = __DrawingId1__;
                            ____result.DrawingId2 = __DrawingId2__;
                            ____result.HideLabel = __HideLabel__;
                            ____result.LabelId = __LabelId__;
                            ____result.Length = __Length__;
                            ____result.StartPointX = __StartPointX__;
                            ____result.StartPointY = __StartPointY__;
                            ____result.EndPointX = __EndPointX__;
                            ____result.EndPointY = __EndPointY__;
                            ____result.Label = __Label__;
                            ____result.ConduitId = __ConduitId__;
                            ____result.ShowFill = __ShowFill__;
                            ____result.ShowWireFill = __ShowWireFill__;
                            ____result.ShowConductorCount = __ShowConductorCount__;
                            ____result.ShowLength = __ShowLength__;
                            ____result.IsLocked = __IsLocked__;
                            ____result.ShowConduitId = __ShowConduitId__;
                            ____result.LabelOverride = __LabelOverride__;
                            // Undoes the DepthStep increment, so values read after this one start
                            // from the caller's depth.
                            reader.Depth--;
                            // The returned object holds every decoded value, including nulls for
                            // elements that were nil or absent.
                            return ____result;
                        }
                    }

                    /// <summary>
                    /// Formats the Option settings model as a 14-element positional array. The
                    /// Serialize order and the Deserialize case numbers must change together.
                    /// </summary>
                    internal sealed class OptionFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.Option>
                    {

                        /// <summary>
                        /// Writes nil for a null Option; otherwise writes a 14-element array. The
                        /// header count must equal the number of values written below, because a
                        /// reader relies on that count to know where the array ends.
                        /// </summary>
                        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::jalnenex.MessagePack.Models.Option value, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            if (value == null)
                            {
                                writer.WriteNil();
                                return;
                            }


                            // Decimal, string and nullable values are written through the
                            // resolver's formatters, while the int and bool properties go straight
                            // to the writer.
                            var formatterResolver = options.Resolver;
                            // The literal 14 matches the fourteen writes that follow. Adding a
                            // property means raising this number as well, or every later value in
                            // the stream shifts.
                            writer.WriteArrayHeader(14);
                            // Index 0: OptionId is written with the writer's integer encoding, and
                            // Deserialize reads it back with ReadInt32.
                            writer.Write(value.OptionId);
                            // TextSize, WireOveragePercent and TableWidth are non-nullable
                            // decimals at indices 1, 5 and 6, so they always hold a number, never
                            // nil.
                            formatterResolver.GetFormatterWithVerify<decimal>().Serialize(ref writer, value.TextSize, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Font, options);
                            // Indices 3 and 4 are plain bools written directly. Deserialize reads
                            // them with ReadBoolean, which accepts only a true or false token.
                            writer.Write(value.IsBold);
                            writer.Write(value.IsNumeric);
                            formatterResolver.GetFormatterWithVerify<decimal>().Serialize(ref writer, value.WireOveragePercent, options);
                            formatterResolver.GetFormatterWithVerify<decimal>().Serialize(ref writer, value.TableWidth, options);
                            // From index 7 onward every property is nullable or a string, so any
                            // of them may be written as nil and still read back as null.
                            formatterResolver.GetFormatterWithVerify<int?>().Serialize(ref writer, value.Units, options);
                            formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.CalculateWirefill, options);
                            // Delimiter is a string at index 9; a null delimiter is written as
                            // nil, not as an empty string.
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Delimiter, options);
                            formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.ShowWirepathLabelAtDevices, options);
                            formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.ShowPropertiesOnSingleLine, options);
                            formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.ShowQtyInWireLabel, options);
                            formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.IgnoreWattsForCurrent, options);
                        }

                        /// <summary>
                        /// Reads an Option back from the array that Serialize writes, or returns
                        /// null for nil. Positions missing from a short array keep their defaults.
                        /// For example, a 7-element array leaves Units and every later property
                        /// null.
                        /// </summary>
                        public global::jalnenex.MessagePack.Models.Option Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            if (reader.TryReadNil())
                            {
                                return null;
                            }

                            // Paired with the Depth decrement before the return, so nested reads
                            // stay within the configured depth limit.
                            options.Security.DepthStep(ref reader);
                            var formatterResolver = options.Resolver;
                            // A count below 14 is accepted; it only means the trailing properties
                            // are not read.
                            var length = reader.ReadArrayHeader();
                            // Non-nullable locals default to 0, 0m and false. An Option read from
                            // a short array therefore cannot be told apart from one that actually
                            // stored those values.
                            var __OptionId__ = default(int);
                            var __TextSize__ = default(decimal);
                            var __Font__ = default(string);
                            var __IsBold__ = default(bool);
                            var __IsNumeric__ = default(bool);
                            var __WireOveragePercent__ = default(decimal);
                            var __TableWidth__ = default(decimal);
                            var __Units__ = default(int?);
                            var __CalculateWirefill__ = default(bool?);
                            var __Delimiter__ = default(string);
                            var __ShowWirepathLabelAtDevices__ = default(bool?);
                            var __ShowPropertiesOnSingleLine__ = default(bool?);
                            var __ShowQtyInWireLabel__ = default(bool?);
                            var __IgnoreWattsForCurrent__ = default(bool?);

                            // Each pass consumes exactly one element, either into a local or
                            // through Skip, so the reader stays aligned with the array.
                            for (int i = 0; i < length; i++)
                            {
                                switch (i)
                                {
                                    case 0:
                                        // ReadInt32 accepts any MessagePack integer that fits in
                                        // an int. It throws on a nil element or on a value out of
                                        // range, so index 0 must be a real number.
                                        __OptionId__ = reader.ReadInt32();
                                        break;
                                    case 1:
                                        __TextSize__ = formatterResolver.GetFormatterWithVerify<decimal>().Deserialize(ref reader, options);
                                        break;
                                    case 2:
                                        __Font__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    case 3:
                                        // ReadBoolean throws unless the token is true or false. A
                                        // nil here fails the whole Option read, unlike the bool?
                                        // indices from 8 on.
                                        __IsBold__ = reader.ReadBoolean();
                                        break;
                                    case 4:
                                        __IsNumeric__ = reader.ReadBoolean();
                                        break;
                                    case 5:
                                        __WireOveragePercent__ = formatterResolver.GetFormatterWithVerify<decimal>().Deserialize(ref reader, options);
                                        break;
                                    case 6:
                                        __TableWidth__ = formatterResolver.GetFormatterWithVerify<decimal>().Deserialize(ref reader, options);
                                        break;
                                    case 7:
                                        __Units__ = formatterResolver.GetFormatterWithVerify<int?>().Deserialize(ref reader, options);
                                        break;
                                    case 8:
                                        __CalculateWirefill__ = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                                        break;
                                    case 9:
                                        __Delimiter__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    case 10:
                                        __ShowWirepathLabelAtDevices__ = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                                        break;
                                    case 11:
                                        __ShowPropertiesOnSingleLine__ = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                                        break;
                                    case 12:
                                        __ShowQtyInWireLabel__ = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                                        break;
                                    case 13:
                                        __IgnoreWattsForCurrent__ = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                                        break;
                                    default:
                                        // Indices 14 and above are skipped whole, so an array with
                                        // extra trailing elements still decodes into the fourteen
                                        // properties known here.
                                        reader.Skip();
                                        break;
                                }
                            }

                            // Built only after the loop, once every element has been read or
                            // skipped.
                            var ____result = new global::jalnenex.MessagePack.Models.Option();
                            ____result.OptionId = __OptionId__;
                            ____result.TextSize = __TextSize__;
                            ____result.Font = __Font__;
                            ____result.IsBold = __IsBold__;
                            ____result.IsNumeric = __IsNumeric__;
                            ____result.WireOveragePercent = __WireOveragePercent__;
                            ____result.TableWidth = __TableWidth__;
                            ____result.Units = __Units__;
                            ____result.CalculateWirefill = __CalculateWirefill__;
                            ____result.Delimiter = __Delimiter__;
                            ____result.ShowWirepathLabelAtDevices = __ShowWirepathLabelAtDevices__;
                            ____result.ShowPropertiesOnSingleLine = __ShowPropertiesOnSingleLine__;
                            ____result.ShowQtyInWireLabel = __ShowQtyInWireLabel__;
                            ____result.IgnoreWattsForCurrent = __IgnoreWattsForCurrent__;
                            // Restores the depth raised by DepthStep before the finished Option is
                            // returned.
                            reader.Depth--;
                            return ____result;
                        }
                    }

                    /// <summary>
                    /// Formats EntityPropertiesTable as a 7-element positional array: an id, a name
                    /// and value string pair, a flag, a drawing id, an entity handle and an
                    /// optional order.
                    /// </summary>
                    internal sealed class EntityPropertiesTableFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.EntityPropertiesTable>
                    {

                        /// <summary>
                        /// Writes nil for null; otherwise writes the header of 7 and then seven
                        /// values in index order 0 to 6, with IsAttribute written directly as a
                        /// boolean at index 3.
                        /// </summary>
                        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::jalnenex.MessagePack.Models.EntityPropertiesTable value, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            if (value == null)
                            {
                                writer.WriteNil();
                                return;
                            }


                            var formatterResolver = options.Resolver;
                            // Must stay equal to the seven writes below. A mismatch would misalign
                            // every value that follows in the stream.
                            writer.WriteArrayHeader(7);
                            formatterResolver.GetFormatterWithVerify<System.Guid>().Serialize(ref writer, value.EntityPropertyId, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.EntityPropertyName, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.EntityPropertyValue, options);
                            writer.Write(value.IsAttribute);
                            formatterResolver.GetFormatterWithVerify<System.Guid>().Serialize(ref writer, value.DrawingId, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.EntityHandle, options);
                            // LabelOrder is int?, so a null is written as nil and reads back as
                            // null.
                            formatterResolver.GetFormatterWithVerify<int?>().Serialize(ref writer, value.LabelOrder, options);
                        }

                        /// <summary>
                        /// Reads the 7-element array, or returns null on nil. Missing trailing
                        /// positions leave defaults: Guid.Empty for the two ids, false for
                        /// IsAttribute, and null for the strings and LabelOrder.
                        /// </summary>
                        public global::jalnenex.MessagePack.Models.EntityPropertiesTable Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            if (reader.TryReadNil())
                            {
                                return null;
                            }

                            options.Security.DepthStep(ref reader);
                            var formatterResolver = options.Resolver;
                            // The declared count bounds the loop; a count of 0 yields an object
                            // made entirely of defaults.
                            var length = reader.ReadArrayHeader();
                            var __EntityPropertyId__ = default(System.Guid);
                            var __EntityPropertyName__ = default(string);
                            var __EntityPropertyValue__ = default(string);
                            var __IsAttribute__ = default(bool);
                            var __DrawingId__ = default(System.Guid);
                            var __EntityHandle__ = default(string);
                            var __LabelOrder__ = default(int?);

                            for (int i = 0; i < length; i++)
                            {
                                switch (i)
                                {
                                    case 0:
                                        __EntityPropertyId__ = formatterResolver.GetFormatterWithVerify<System.Guid>().Deserialize(ref reader, options);
                                        break;
                                    case 1:
                                        __EntityPropertyName__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    case 2:
                                        __EntityPropertyValue__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    case 3:
                                        // ReadBoolean requires a real boolean token, so index 3
                                        // cannot be nil, which matches the direct bool write in
                                        // Serialize.
                                        __IsAttribute__ = reader.ReadBoolean();
                                        break;
                                    case 4:
                                        __DrawingId__ = formatterResolver.GetFormatterWithVerify<System.Guid>().Deserialize(ref reader, options);
                                        break;
                                    case 5:
                                        __EntityHandle__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    case 6:
                                        __LabelOrder__ = formatterResolver.GetFormatterWithVerify<int?>().Deserialize(ref reader, options);
                                        break;
                                    default:
                                        // Elements beyond index 6 are skipped, so extra trailing
                                        // data is ignored instead of failing the read.
                                        reader.Skip();
                                        break;
                                }
                            }

                            // Created once all elements are consumed, so the reader is already
                            // past the array when the properties are assigned.
                            var ____result = new global::jalnenex.MessagePack.Models.EntityPropertiesTable();
                            ____result.EntityPropertyId = __EntityPropertyId__;
                            ____result.EntityPropertyName = __EntityPropertyName__;
                            ____result.EntityPropertyValue = __EntityPropertyValue__;
                            ____result.IsAttribute = __IsAttribute__;
                            ____result.DrawingId = __DrawingId__;
                            ____result.EntityHandle = __EntityHandle__;
                            ____result.LabelOrder = __LabelOrder__;
                            // Balances the DepthStep above before the result leaves the method.
                            reader.Depth--;
                            return ____result;
                        }
                    }

                    /// <summary>
                    /// Formats AssemblyConfiguration as six positional elements: four Guids, then
                    /// the entity handle and the node name.
                    /// </summary>
                    internal sealed class AssemblyConfigurationFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.AssemblyConfiguration>
                    {

                        /// <summary>
                        /// Writes nil for a null value; otherwise every element goes through a
                        /// resolver formatter, so the options' resolver controls the encoding of
                        /// all six.
                        /// </summary>
                        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::jalnenex.MessagePack.Models.AssemblyConfiguration value, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            if (value == null)
                            {
                                writer.WriteNil();
                                return;
                            }


                            var formatterResolver = options.Resolver;
                            // The count 6 must equal the number of writes that follow, in the same
                            // order as the cases in Deserialize.
                            writer.WriteArrayHeader(6);
                            formatterResolver.GetFormatterWithVerify<System.Guid>().Serialize(ref writer, value.AssemblyConfigurationId, options);
                            // AssemblyDeviceId and SubPartDeviceId sit at adjacent indices 1 and 2
                            // with the same type, so swapping these two lines would swap the ids
                            // on read with no error.
                            formatterResolver.GetFormatterWithVerify<System.Guid>().Serialize(ref writer, value.AssemblyDeviceId, options);
                            formatterResolver.GetFormatterWithVerify<System.Guid>().Serialize(ref writer, value.SubPartDeviceId, options);
                            formatterResolver.GetFormatterWithVerify<System.Guid>().Serialize(ref writer, value.DrawingId, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.EntityHandle, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.NodeName, options);
                        }

                        /// <summary>
                        /// Reads the six elements back into locals in the same order. An array
                        /// shorter than six leaves the later Guids as Guid.Empty and the strings
                        /// null; for example, four elements give all the ids but no EntityHandle or
                        /// NodeName.
                        /// </summary>
                        public global::jalnenex.MessagePack.Models.AssemblyConfiguration Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            if (reader.TryReadNil())
                            {
                                return null;
                            }

                            options.Security.DepthStep(ref reader);
                            var formatterResolver = options.Resolver;
                            // The element count drives the loop; indices past 5 fall to the Skip
                            // branch.
                            var length = reader.ReadArrayHeader();
                            var __AssemblyConfigurationId__ = default(System.Guid);
                            var __AssemblyDeviceId__ = default(System.Guid);
                            var __SubPartDeviceId__ = default(System.Guid);
                            var __DrawingId__ = default(System.Guid);
                            var __EntityHandle__ = default(string);
                            var __NodeName__ = default(string);

                            for (int i = 0; i < length; i++)
                            {
                                switch (i)
                                {
                                    case 0:
                                        __AssemblyConfigurationId__ = formatterResolver.GetFormatterWithVerify<System.Guid>().Deserialize(ref reader, options);
                                        break;
                                    case 1:
                                        __AssemblyDeviceId__ = formatterResolver.GetFormatterWithVerify<System.Guid>().Deserialize(ref reader, options);
                                        break;
                                    case 2:
                                        __SubPartDeviceId__ = formatterResolver.GetFormatterWithVerify<System.Guid>().Deserialize(ref reader, options);
                                        break;
                                    case 3:
                                        __DrawingId__ = formatterResolver.GetFormatterWithVerify<System.Guid>().Deserialize(ref reader, options);
                                        break;
                                    case 4:
                                        __EntityHandle__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    case 5:
                                        __NodeName__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    default:
                                        // Unknown trailing elements are consumed whole so that the
                                        // reader ends after the array.
                                        reader.Skip();
                                        break;
                                }
                            }

                            var ____result = new global::jalnenex.MessagePack.Models.AssemblyConfiguration();
                            ____result.AssemblyConfigurationId = __AssemblyConfigurationId__;
                            ____result.AssemblyDeviceId = __AssemblyDeviceId__;
                            ____result.SubPartDeviceId = __SubPartDeviceId__;
                            ____result.DrawingId = __DrawingId__;
                            ____result.EntityHandle = __EntityHandle__;
                            ____result.NodeName = __NodeName__;
                            // Restores the depth raised at entry.
                            reader.Depth--;
                            return ____result;
                        }
                    }

                    /// <summary>
                    /// Formats DefaultBlockDefinition as a 10-element array that mixes raw byte
                    /// payloads, an id, a name, four optional bounds and an optional flag.
                    /// </summary>
                    internal sealed class DefaultBlockDefinitionFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.DefaultBlockDefinition>
                    {

                        /// <summary>
                        /// Writes the values in index order. The three byte[] properties at indices
                        /// 1, 3 and 8 are written directly as MessagePack binary, and a null array
                        /// is written as nil.
                        /// </summary>
                        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::jalnenex.MessagePack.Models.DefaultBlockDefinition value, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            if (value == null)
                            {
                                writer.WriteNil();
                                return;
                            }


                            var formatterResolver = options.Resolver;
                            // Ten writes follow. The count and the position of each write must
                            // match the case numbers in Deserialize.
                            writer.WriteArrayHeader(10);
                            formatterResolver.GetFormatterWithVerify<System.Guid>().Serialize(ref writer, value.BlockId, options);
                            writer.Write(value.BlockDefinition);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.BlockName, options);
                            writer.Write(value.BlockImage);
                            // MinX, MinY, MaxX and MaxY sit at indices 4 to 7 in that order.
                            // Swapping two of these writes would swap the bounds on read with no
                            // error.
                            formatterResolver.GetFormatterWithVerify<decimal?>().Serialize(ref writer, value.MinX, options);
                            formatterResolver.GetFormatterWithVerify<decimal?>().Serialize(ref writer, value.MinY, options);
                            formatterResolver.GetFormatterWithVerify<decimal?>().Serialize(ref writer, value.MaxX, options);
                            formatterResolver.GetFormatterWithVerify<decimal?>().Serialize(ref writer, value.MaxY, options);
                            writer.Write(value.BlockImage_L);
                            // IsCompressed is bool? and is written through the resolver, so a null
                            // becomes nil. Nothing here compresses or decompresses the byte
                            // arrays.
                            formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.IsCompressed, options);
                        }

                        /// <summary>
                        /// Reads the ten elements back, or returns null on nil. Byte elements are
                        /// copied into new arrays, and any element past index 9 is skipped.
                        /// </summary>
                        public global::jalnenex.MessagePack.Models.DefaultBlockDefinition Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            if (reader.TryReadNil())
                            {
                                return null;
                            }

                            options.Security.DepthStep(ref reader);
                            var formatterResolver = options.Resolver;
                            // A short array leaves the byte arrays, the bounds and IsCompressed
                            // null and BlockId as Guid.Empty.
                            var length = reader.ReadArrayHeader();
                            var __BlockId__ = default(System.Guid);
                            var __BlockDefinition__ = default(byte[]);
                            var __BlockName__ = default(string);
                            var __BlockImage__ = default(byte[]);
                            var __MinX__ = default(decimal?);
                            var __MinY__ = default(decimal?);
                            var __MaxX__ = default(decimal?);
                            var __MaxY__ = default(decimal?);
                            var __BlockImage_L__ = default(byte[]);
                            var __IsCompressed__ = default(bool?);

                            for (int i = 0; i < length; i++)
                            {
                                switch (i)
                                {
                                    case 0:
                                        __BlockId__ = formatterResolver.GetFormatterWithVerify<System.Guid>().Deserialize(ref reader, options);
                                        break;
                                    case 1:
                                        // ReadBytes returns a null sequence for a nil element, and
                                        // the helper turns that into a null array. Otherwise the
                                        // bytes are copied into a new array, so the result does
                                        // not refer to the reader's buffer.
                                        __BlockDefinition__ = global::MessagePack.Internal.CodeGenHelpers.GetArrayFromNullableSequence(reader.ReadBytes());
                                        break;
                                    case 2:
                                        __BlockName__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    case 3:
                                        __BlockImage__ = global::MessagePack.Internal.CodeGenHelpers.GetArrayFromNullableSequence(reader.ReadBytes());
                                        break;
                                    case 4:
                                        __MinX__ = formatterResolver.GetFormatterWithVerify<decimal?>().Deserialize(ref reader, options);
                                        break;
                                    case 5:
                                        __MinY__ = formatterResolver.GetFormatterWithVerify<decimal?>().Deserialize(ref reader, options);
                                        break;
                                    case 6:
                                        __MaxX__ = formatterResolver.GetFormatterWithVerify<decimal?>().Deserialize(ref reader, options);
                                        break;
                                    case 7:
                                        __MaxY__ = formatterResolver.GetFormatterWithVerify<decimal?>().Deserialize(ref reader, options);
                                        break;
                                    case 8:
                                        // BlockImage_L at index 8 follows the same nil-to-null and
                                        // copy rule as the other two byte fields.
                                        __BlockImage_L__ = global::MessagePack.Internal.CodeGenHelpers.GetArrayFromNullableSequence(reader.ReadBytes());
                                        break;
                                    case 9:
                                        __IsCompressed__ = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                                        break;
                                    default:
                                        reader.Skip();
                                        break;
                                }
                            }

                            // Built after the loop, so the byte arrays assigned here are already
                            // independent copies.
                            var ____result = new global::jalnenex.MessagePack.Models.DefaultBlockDefinition();
                            ____result.BlockId = __BlockId__;
                            ____result.BlockDefinition = __BlockDefinition__;
                            ____result.BlockName = __BlockName__;
                            ____result.BlockImage = __BlockImage__;
                            ____result.MinX = __MinX__;
                            ____result.MinY = __MinY__;
                            ____result.MaxX = __MaxX__;
                            ____result.MaxY = __MaxY__;
                            ____result.BlockImage_L = __BlockImage_L__;
                            ____result.IsCompressed = __IsCompressed__;
                            // Balances the DepthStep taken on entry.
                            reader.Depth--;
                            return ____result;
                        }
                    }

                    /// <summary>
                    /// Formats CircuitLimit as a 10-element array of ids, optional limit
                    /// quantities, an optional address start and two optional flags.
                    /// </summary>
                    internal sealed class CircuitLimitFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.CircuitLimit>
                    {

                        /// <summary>
                        /// Writes nil for null; otherwise writes ten values through resolver
                        /// formatters. CircuitId and LimitId are plain Guids, while TypeId and
                        /// LimitTemplateId are Guid? and can be written as nil.
                        /// </summary>
                        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::jalnenex.MessagePack.Models.CircuitLimit value, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            if (value == null)
                            {
                                writer.WriteNil();
                                return;
                            }


                            var formatterResolver = options.Resolver;
                            // Ten writes follow, and their order defines indices 0 to 9 for the
                            // reader.
                            writer.WriteArrayHeader(10);
                            formatterResolver.GetFormatterWithVerify<System.Guid>().Serialize(ref writer, value.CircuitId, options);
                            formatterResolver.GetFormatterWithVerify<System.Guid?>().Serialize(ref writer, value.TypeId, options);
                            formatterResolver.GetFormatterWithVerify<System.Guid>().Serialize(ref writer, value.LimitId, options);
                            // QuantityLimit, QuantityThreshhold and UnitLoadLimit are decimal? at
                            // indices 3, 4 and 9. Because UnitLoadLimit is last, a nine-element
                            // array simply leaves it null on read.
                            formatterResolver.GetFormatterWithVerify<decimal?>().Serialize(ref writer, value.QuantityLimit, options);
                            formatterResolver.GetFormatterWithVerify<decimal?>().Serialize(ref writer, value.QuantityThreshhold, options);
                            formatterResolver.GetFormatterWithVerify<System.Guid?>().Serialize(ref writer, value.LimitTemplateId, options);
                            // AddressStartOverride is int?, so a missing override is written as
                            // nil instead of 0.
                            formatterResolver.GetFormatterWithVerify<int?>().Serialize(ref writer, value.AddressStartOverride, options);
                            formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.IsHidden, options);
                            formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.IsLocked, options);
                            formatterResolver.GetFormatterWithVerify<decimal?>().Serialize(ref writer, value.UnitLoadLimit, options);
                        }

                        /// <summary>
                        /// Reads up to ten elements, or returns null on nil. For example, a
                        /// three-element array yields CircuitId, TypeId and LimitId, with every
                        /// quantity, the override and both flags null.
                        /// </summary>
                        public global::jalnenex.MessagePack.Models.CircuitLimit Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            if (reader.TryReadNil())
                            {
                                return null;
                            }

                            options.Security.DepthStep(ref reader);
                            var formatterResolver = options.Resolver;
                            // Any count is accepted; positions beyond the count keep their
                            // defaults, and positions beyond 9 are skipped.
                            var length = reader.ReadArrayHeader();
                            var __CircuitId__ = default(System.Guid);
                            var __TypeId__ = default(System.Guid?);
                            var __LimitId__ = default(System.Guid);
                            var __QuantityLimit__ = default(decimal?);
                            var __QuantityThreshhold__ = default(decimal?);
                            var __LimitTemplateId__ = default(System.Guid?);
                            var __AddressStartOverride__ = default(int?);
                            var __IsHidden__ = default(bool?);
                            var __IsLocked__ = default(bool?);
                            var __UnitLoadLimit__ = default(decimal?);

                            for (int i = 0; i < length; i++)
                            {
                                switch (i)
                                {
                                    case 0:
                                        __CircuitId__ = formatterResolver.GetFormatterWithVerify<System.Guid>().Deserialize(ref reader, options);
                                        break;
                                    case 1:
                                        __TypeId__ = formatterResolver.GetFormatterWithVerify<System.Guid?>().Deserialize(ref reader, options);
                                        break;
                                    case 2:
                                        __LimitId__ = formatterResolver.GetFormatterWithVerify<System.Guid>().Deserialize(ref reader, options);
                                        break;
                                    case 3:
                                        __QuantityLimit__ = formatterResolver.GetFormatterWithVerify<decimal?>().Deserialize(ref reader, options);
                                        break;
                                    case 4:
                                        __QuantityThreshhold__ = formatterResolver.GetFormatterWithVerify<decimal?>().Deserialize(ref reader, options);
                                        break;
                                    case 5:
                                        __LimitTemplateId__ = formatterResolver.GetFormatterWithVerify<System.Guid?>().Deserialize(ref reader, options);
                                        break;
                                    case 6:
                                        __AddressStartOverride__ = formatterResolver.GetFormatterWithVerify<int?>().Deserialize(ref reader, options);
                                        break;
                                    case 7:
                                        __IsHidden__ = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                                        break;
                                    case 8:
                                        __IsLocked__ = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                                        break;
                                    case 9:
                                        __UnitLoadLimit__ = formatterResolver.GetFormatterWithVerify<decimal?>().Deserialize(ref reader, options);
                                        break;
                                    default:
                                        // Extra elements past index 9 are consumed whole so that
                                        // the reader stays aligned.
                                        reader.Skip();
                                        break;
                                }
                            }

                            // All ten properties are assigned from locals, so absent elements
                            // become Guid.Empty or null here.
                            var ____result = new global::jalnenex.MessagePack.Models.CircuitLimit();
                            ____result.CircuitId = __CircuitId__;
                            ____result.TypeId = __TypeId__;
                            ____result.LimitId = __LimitId__;
                            ____result.QuantityLimit = __QuantityLimit__;
                            ____result.QuantityThreshhold = __QuantityThreshhold__;
                            ____result.LimitTemplateId = __LimitTemplateId__;
                            ____result.AddressStartOverride = __AddressStartOverride__;
                            ____result.IsHidden = __IsHidden__;
                            ____result.IsLocked = __IsLocked__;
                            ____result.UnitLoadLimit = __UnitLoadLimit__;
                            // Balances the DepthStep taken on entry.
                            reader.Depth--;
                            return ____result;
                        }
                    }

                    /// <summary>
                    /// Formats ProjectRevision as a 7-element array with ids, revision text fields,
                    /// a date and an int SortOrder at the end.
                    /// </summary>
                    internal sealed class ProjectRevisionFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.ProjectRevision>
                    {

                        /// <summary>
                        /// Writes nil for null; otherwise writes seven values. RevisionDate goes
                        /// through the resolver's DateTime formatter, so how the date is stored is
                        /// decided by that formatter.
                        /// </summary>
                        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::jalnenex.MessagePack.Models.ProjectRevision value, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            if (value == null)
                            {
                                writer.WriteNil();
                                return;
                            }


                            var formatterResolver = options.Resolver;
                            // The count 7 must match the writes below, with SortOrder as the final
                            // element at index 6.
                            writer.WriteArrayHeader(7);
                            formatterResolver.GetFormatterWithVerify<System.Guid>().Serialize(ref writer, value.ProjectRevisionId, options);
                            formatterResolver.GetFormatterWithVerify<System.Guid?>().Serialize(ref writer, value.ProjectId, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.RevisionNumber, options);
                            formatterResolver.GetFormatterWithVerify<System.DateTime>().Serialize(ref writer, value.RevisionDate, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Description, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.IssuedBy, options);
                            // SortOrder is a plain int written directly, and the reader expects an
                            // integer token at index 6.
                            writer.Write(value.SortOrder);
                        }

                        /// <summary>
                        /// Reads the seven elements back, or returns null on nil. When the array
                        /// stops early, SortOrder defaults to 0 and RevisionDate to
                        /// DateTime.MinValue.
                        /// </summary>
                        public global::jalnenex.MessagePack.Models.ProjectRevision Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            if (reader.TryReadNil())
                            {
                                return null;
                            }

                            options.Security.DepthStep(ref reader);
                            var formatterResolver = options.Resolver;
                            // The loop below runs exactly this many times; a count above 7 sends
                            // the extra indices to Skip.
                            var length = reader.ReadArrayHeader();
                            var __ProjectRevisionId__ = default(System.Guid);
                            var __ProjectId__ = default(System.Guid?);
                            var __RevisionNumber__ = default(string);
                            var __RevisionDate__ = default(System.DateTime);
                            var __Description__ = default(string);
                            var __IssuedBy__ = default(string);
                            var __SortOrder__ = default(int);

                            for (int i = 0; i < length; i++)
                            {
                                switch (i)
                                {
                                    case 0:
                                        __ProjectRevisionId__ = formatterResolver.GetFormatterWithVerify<System.Guid>().Deserialize(ref reader, options);
                                        break;
                                    case 1:
                                        __ProjectId__ = formatterResolver.GetFormatterWithVerify<System.Guid?>().Deserialize(ref reader, options);
                                        break;
                                    case 2:
                                        __RevisionNumber__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    case 3:
                                        // Decoded through the same resolver formatter that
                                        // Serialize used, so both sides agree on the date
                                        // encoding.
                                        __RevisionDate__ = formatterResolver.GetFormatterWithVerify<System.DateTime>().Deserialize(ref reader, options);
                                        break;
                                    case 4:
                                        __Description__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    case 5:
                                        __IssuedBy__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    case 6:
                                        // ReadInt32 throws on nil or on an integer outside the int
                                        // range at index 6.
                                        __SortOrder__ = reader.ReadInt32();
                                        break;
                                    default:
                                        reader.Skip();
                                        break;
                                }
                            }

                            // Built only after the whole array has been consumed.
                            var ____result = new global::jalnenex.MessagePack.Models.ProjectRevision();
                            ____result.ProjectRevisionId = __ProjectRevisionId__;
                            ____result.ProjectId = __ProjectId__;
                            ____result.RevisionNumber = __RevisionNumber__;
                            ____result.RevisionDate = __RevisionDate__;
                            ____result.Description = __Description__;
                            ____result.IssuedBy = __IssuedBy__;
                            ____result.SortOrder = __SortOrder__;
                            // Restores the depth raised at entry before the revision is returned.
                            reader.Depth--;
                            return ____result;
                        }
                    }
                }
            }
        }
    }
}
