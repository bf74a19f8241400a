/*
 * Converts several project model types to and from MessagePack. Each object is written as a
 * fixed-length array in which an element's position stands for a property, and arrays are read
 * back by position. Each Serialize writes nil for a null object; otherwise it writes an array
 * header with the property count, then one value per property in a fixed order. Each Deserialize
 * returns null on nil; otherwise it creates the object and fills its properties by array index,
 * bracketing that work with a reader depth step and a matching decrement. Guid, string, decimal,
 * DateTime and nullable values go through formatters looked up on options.Resolver, while plain
 * int and bool values go straight to the writer or reader. No property names are stored, so writer
 * and reader must agree on the index order.
 */
using System;
using MessagePack;

namespace MessagePack
{
    internal partial class GeneratedMessagePackResolver : global::MessagePack.IFormatterResolver
    {
        internal partial class jalnenex
        {
            internal partial class MessagePack
            {
                internal partial class Models
                {
                    /// <summary>
                    /// Maps a LockedAddress to a six-element array in this order: Id, CircuitId,
                    /// CircuitDeviceId, Address, TypeId and Guid. Deserialize switches on these
                    /// same indices, so reordering the writes without reordering the cases swaps
                    /// values between properties.
                    /// </summary>
                    internal sealed class LockedAddressFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.LockedAddress>
                    {
                        /// <summary>
                        /// Writes one array element per property in index order. A property that
                        /// holds no value still takes its slot as nil, so the element count never
                        /// depends on the data.
                        /// </summary>
                        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::jalnenex.MessagePack.Models.LockedAddress value, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            // A null object becomes a single nil marker with no array header.
                            // TryReadNil in Deserialize recognizes this and returns null.
                            if (value == null) { writer.WriteNil(); return; }

                            // Formatters for nested values come from the resolver carried in the
                            // options, not from this class. Whatever resolver the caller
                            // configured therefore decides how the Guid and nullable values below
                            // are encoded.
                            var formatterResolver = options.Resolver;
                            // The count 6 must equal the number of values written below. A reader
                            // uses it to know where this object ends, so an extra or missing write
                            // shifts every later value in the stream.
                            writer.WriteArrayHeader(6);
                            // Index 0. The nullable-int formatter writes nil when Id has no value
                            // and the integer otherwise, so both cases fill exactly one slot.
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Serialize(ref writer, value.Id, options);
                            // Index 1. CircuitId is a non-nullable Guid, so it always carries a
                            // value.
                            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.CircuitId, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Serialize(ref writer, value.CircuitDeviceId, options);
                            // Index 3. The writer's integer overload picks the shortest
                            // MessagePack integer form. For example, an Address of 5 takes one
                            // byte and 70000 takes five (a marker plus four bytes).
                            writer.Write(value.Address);
                            // Index 4. This slot is nil when TypeId is null.
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Serialize(ref writer, value.TypeId, options);
                            // Index 5, the last of the six values counted in the header.
                            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.Guid, options);
                        }

                        /// <summary>
                        /// Rebuilds a LockedAddress by reading array elements by position. It
                        /// accepts arrays shorter or longer than six elements, as the loop and its
                        /// default case show.
                        /// </summary>
                        public global::jalnenex.MessagePack.Models.LockedAddress Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            // A nil marker stands for a null object and is consumed here. The
                            // method returns before the depth step, so there is nothing to undo on
                            // this path.
                            if (reader.TryReadNil())
                            {
                                return null;
                            }

                            // Raises the reader's nesting depth and fails once it passes the
                            // maximum set in the options, which bounds recursion on deeply nested
                            // input. The Depth decrement before the return pairs with this step.
                            options.Security.DepthStep(ref reader);
                            var formatterResolver = options.Resolver;
                            // The element count comes from the data, not from this formatter, so
                            // the loop runs over whatever length the sender wrote.
                            var length = reader.ReadArrayHeader();
                            // Properties that the array does not reach keep whatever the
                            // parameterless constructor gives them. With a four-element array, for
                            // example, TypeId and Guid are never assigned.
                            var ____result = new global::jalnenex.MessagePack.Models.LockedAddress();

                            // Each pass must consume exactly one element, either into a property
                            // or through Skip, so the reader stays lined up with the next value.
                            for (int i = 0; i < length; i++)
                            {
                                switch (i)
                                {
                                    case 0:
                                        ____result.Id = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                                        break;
                                    case 1:
                                        ____result.CircuitId = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                                        break;
                                    case 2:
                                        ____result.CircuitDeviceId = formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Deserialize(ref reader, options);
                                        break;
                                    case 3:
                                        // Index 3 is read as a plain integer to match the integer
                                        // write in Serialize. A nil in this slot is not turned
                                        // into a default.
                                        ____result.Address = reader.ReadInt32();
                                        break;
                                    case 4:
                                        ____result.TypeId = formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Deserialize(ref reader, options);
                                        break;
                                    case 5:
                                        ____result.Guid = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                                        break;
                                    // Elements past index 5 are read and discarded. An
                                    // eight-element array therefore fills all six properties and
                                    // skips indices 6 and 7 without desynchronizing the stream.
                                    default:
                                        reader.Skip();
                                        break;
                                }
                            }

                            // Undoes the DepthStep above, so objects read after this one start at
                            // the same depth as this one did.
                            reader.Depth--;
                            return ____result;
                        }
                    }

                    /// <summary>
                    /// Maps a MainCircuitType to a two-element array, with MainCircuitTypeId at
                    /// index 0 and MainCircuitTypeName at index 1.
                    /// </summary>
                    internal sealed class MainCircuitTypeFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.MainCircuitType>
                    {
                        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::jalnenex.MessagePack.Models.MainCircuitType value, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            // A null object is written as a lone nil, which the Deserialize below
                            // turns back into null.
                            if (value == null) { writer.WriteNil(); return; }

                            // Nested formatters come from the caller's resolver, so the Guid and
                            // string encodings follow the options passed in.
                            var formatterResolver = options.Resolver;
                            // Exactly two values follow. Changing this count without changing the
                            // writes below breaks every reader of the stream.
                            writer.WriteArrayHeader(2);
                            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.MainCircuitTypeId, options);
                            // The string formatter writes nil for a null name, so a null
                            // MainCircuitTypeName still occupies index 1.
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.MainCircuitTypeName, options);
                        }

                        /// <summary>
                        /// Reads the two positional elements back into a new MainCircuitType and
                        /// skips any extra elements.
                        /// </summary>
                        public global::jalnenex.MessagePack.Models.MainCircuitType Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            // Nil means the object itself was null. The method returns before any
                            // depth change.
                            if (reader.TryReadNil())
                            {
                                return null;
                            }

                            // Counts this object toward the nesting limit. The Depth decrement at
                            // the end reverses it.
                            options.Security.DepthStep(ref reader);
                            var formatterResolver = options.Resolver;
                            // The length is taken from the stream. A one-element array sets only
                            // MainCircuitTypeId and leaves the name at its constructor value.
                            var length = reader.ReadArrayHeader();
                            var ____result = new global::jalnenex.MessagePack.Models.MainCircuitType();

                            for (int i = 0; i < length; i++)
                            {
                                switch (i)
                                {
                                    case 0:
                                        ____result.MainCircuitTypeId = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                                        break;
                                    case 1:
                                        // The string formatter returns null when this slot is nil.
                                        ____result.MainCircuitTypeName = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    default:
                                        // Indices 2 and above are consumed and ignored, keeping
                                        // the reader aligned for whatever follows this object.
                                        reader.Skip();
                                        break;
                                }
                            }

                            // Restores the depth raised by DepthStep before handing the object
                            // back.
                            reader.Depth--;
                            return ____result;
                        }
                    }

                    /// <summary>
                    /// Maps a Manufacturer to a three-element array: ManufacturerId,
                    /// ManufacturerName and ManufacturerGuid.
                    /// </summary>
                    internal sealed class ManufacturerFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.Manufacturer>
                    {
                        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::jalnenex.MessagePack.Models.Manufacturer value, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            // Null becomes a single nil marker instead of an array.
                            if (value == null) { writer.WriteNil(); return; }

                            var formatterResolver = options.Resolver;
                            // Three values follow; the header must match the count of the writes
                            // below.
                            writer.WriteArrayHeader(3);
                            // Index 0. The slot is nil when ManufacturerId has no value and the
                            // integer otherwise.
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Serialize(ref writer, value.ManufacturerId, options);
                            // Index 1. A null name is written as nil.
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ManufacturerName, options);
                            // Index 2. This Guid is non-nullable, so the slot always holds a
                            // value.
                            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.ManufacturerGuid, options);
                        }

                        /// <summary>
                        /// Fills a new Manufacturer from a positional array of any length and
                        /// ignores elements beyond index 2.
                        /// </summary>
                        public global::jalnenex.MessagePack.Models.Manufacturer Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            // A nil in place of the array yields a null Manufacturer with no depth
                            // bookkeeping.
                            if (reader.TryReadNil())
                            {
                                return null;
                            }

                            // Each nested object adds one level. Input nested past the configured
                            // maximum fails here.
                            options.Security.DepthStep(ref reader);
                            var formatterResolver = options.Resolver;
                            var length = reader.ReadArrayHeader();
                            // Properties the array does not reach keep their constructor values. A
                            // two-element array, for example, leaves ManufacturerGuid unassigned.
                            var ____result = new global::jalnenex.MessagePack.Models.Manufacturer();

                            for (int i = 0; i < length; i++)
                            {
                                switch (i)
                                {
                                    case 0:
                                        // The nullable formatter maps a nil element back to a
                                        // ManufacturerId with no value.
                                        ____result.ManufacturerId = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                                        break;
                                    case 1:
                                        ____result.ManufacturerName = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    case 2:
                                        ____result.ManufacturerGuid = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                                        break;
                                    default:
                                        // Extra trailing elements are skipped one at a time, so
                                        // each pass still consumes a single element.
                                        reader.Skip();
                                        break;
                                }
                            }

                            // Paired with DepthStep; leaving it out would make later sibling
                            // objects appear one level deeper than they are.
                            reader.Depth--;
                            return ____result;
                        }
                    }

                    /// <summary>
                    /// Maps a NodeMap to a seven-element array: DrawingId, EntityHandle, Estimate,
                    /// PreviousDrawingId, PreviousEntityHandle, NodeOrder and Done.
                    /// </summary>
                    internal sealed class NodeMapFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.NodeMap>
                    {
                        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::jalnenex.MessagePack.Models.NodeMap value, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            // A null NodeMap is encoded as nil and decoded back to null.
                            if (value == null) { writer.WriteNil(); return; }

                            var formatterResolver = options.Resolver;
                            // The header count 7 must equal the seven writes that follow it.
                            writer.WriteArrayHeader(7);
                            // Index 0. DrawingId is a non-nullable Guid, while PreviousDrawingId
                            // at index 3 is nullable and may be nil.
                            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.DrawingId, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.EntityHandle, options);
                            // Index 2. decimal has no native MessagePack type, so its encoding is
                            // left to the resolver's decimal formatter. The reading side must
                            // resolve the same formatter to get the value back.
                            formatterResolver.GetFormatterWithVerify<decimal>().Serialize(ref writer, value.Estimate, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Serialize(ref writer, value.PreviousDrawingId, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.PreviousEntityHandle, options);
                            // Index 5. The slot is nil when NodeOrder has no value.
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Serialize(ref writer, value.NodeOrder, options);
                            // Index 6. Done is a plain bool written directly as a one-byte true or
                            // false, never nil.
                            writer.Write(value.Done);
                        }

                        /// <summary>
                        /// Rebuilds a NodeMap element by element and tolerates shorter or longer
                        /// arrays.
                        /// </summary>
                        public global::jalnenex.MessagePack.Models.NodeMap Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            // Nil means the NodeMap was null. It is consumed here, and the method
                            // returns before the depth step.
                            if (reader.TryReadNil())
                            {
                                return null;
                            }

                            // Enters one nesting level, bounded by the maximum depth in the
                            // options.
                            options.Security.DepthStep(ref reader);
                            var formatterResolver = options.Resolver;
                            var length = reader.ReadArrayHeader();
                            // With a six-element array, the loop stops after NodeOrder and Done
                            // keeps the constructor's value.
                            var ____result = new global::jalnenex.MessagePack.Models.NodeMap();

                            for (int i = 0; i < length; i++)
                            {
                                switch (i)
                                {
                                    case 0:
                                        ____result.DrawingId = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                                        break;
                                    case 1:
                                        ____result.EntityHandle = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    case 2:
                                        // Uses the same resolver-supplied decimal formatter that
                                        // Serialize used for index 2.
                                        ____result.Estimate = formatterResolver.GetFormatterWithVerify<decimal>().Deserialize(ref reader, options);
                                        break;
                                    case 3:
                                        ____result.PreviousDrawingId = formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Deserialize(ref reader, options);
                                        break;
                                    case 4:
                                        ____result.PreviousEntityHandle = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    case 5:
                                        ____result.NodeOrder = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                                        break;
                                    case 6:
                                        // Read as a plain boolean to mirror the direct bool write.
                                        // A nil in this slot is not read as false.
                                        ____result.Done = reader.ReadBoolean();
                                        break;
                                    default:
                                        // Elements from index 7 onward are skipped.
                                        reader.Skip();
                                        break;
                                }
                            }

                            // Leaves the reader at the depth it had before this object.
                            reader.Depth--;
                            return ____result;
                        }
                    }

                    /// <summary>
                    /// Maps an Option to a fourteen-element array, with OptionId at index 0 and
                    /// IgnoreWattsForCurrent at index 13.
                    /// </summary>
                    internal sealed class OptionFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.Option>
                    {
                        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::jalnenex.MessagePack.Models.Option value, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            // A null Option becomes a single nil marker.
                            if (value == null) { writer.WriteNil(); return; }

                            var formatterResolver = options.Resolver;
                            // Fourteen values follow. This count and the order of the writes below
                            // define the layout that Deserialize's cases expect.
                            writer.WriteArrayHeader(14);
                            // Index 0. OptionId is a plain integer written in its shortest
                            // MessagePack form.
                            writer.Write(value.OptionId);
                            // Index 1. The decimal is encoded by whichever decimal formatter the
                            // resolver supplies.
                            formatterResolver.GetFormatterWithVerify<decimal>().Serialize(ref writer, value.TextSize, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Font, options);
                            // Indices 3 and 4. IsBold and IsNumeric are plain bools written
                            // directly, so neither slot can be nil.
                            writer.Write(value.IsBold);
                            writer.Write(value.IsNumeric);
                            formatterResolver.GetFormatterWithVerify<decimal>().Serialize(ref writer, value.WireOveragePercent, options);
                            formatterResolver.GetFormatterWithVerify<decimal>().Serialize(ref writer, value.TableWidth, options);
                            // Index 7. The slot is nil when Units has no value.
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Serialize(ref writer, value.Units, options);
                            // Indices 8 and 10 through 13 are nullable bools, so each slot holds
                            // one of three states: nil, true or false.
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Serialize(ref writer, value.CalculateWirefill, options);
                            // Index 9. A null Delimiter is written as nil.
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Delimiter, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Serialize(ref writer, value.ShowWirepathLabelAtDevices, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Serialize(ref writer, value.ShowPropertiesOnSingleLine, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Serialize(ref writer, value.ShowQtyInWireLabel, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Serialize(ref writer, value.IgnoreWattsForCurrent, options);
                        }

                        /// <summary>
                        /// Reads an Option back from its positional array; missing trailing
                        /// elements leave properties unset and extra ones are skipped.
                        /// </summary>
                        public global::jalnenex.MessagePack.Models.Option Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            // Nil stands for a null Option and is consumed here.
                            if (reader.TryReadNil())
                            {
                                return null;
                            }

                            // Counts this object toward the nesting limit until the decrement at
                            // the end.
                            options.Security.DepthStep(ref reader);
                            var formatterResolver = options.Resolver;
                            var length = reader.ReadArrayHeader();
                            // A ten-element array, for example, sets OptionId through Delimiter
                            // (indices 0 to 9). The four flags at indices 10 to 13 then keep their
                            // constructor values.
                            var ____result = new global::jalnenex.MessagePack.Models.Option();

                            for (int i = 0; i < length; i++)
                            {
                                switch (i)
                                {
                                    case 0:
                                        // Read as a plain integer to match the direct integer
                                        // write at index 0.
                                        ____result.OptionId = reader.ReadInt32();
                                        break;
                                    case 1:
                                        ____result.TextSize = formatterResolver.GetFormatterWithVerify<decimal>().Deserialize(ref reader, options);
                                        break;
                                    case 2:
                                        ____result.Font = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    case 3:
                                        // IsBold and IsNumeric are read as plain booleans,
                                        // mirroring their direct writes.
                                        ____result.IsBold = reader.ReadBoolean();
                                        break;
                                    case 4:
                                        ____result.IsNumeric = reader.ReadBoolean();
                                        break;
                                    case 5:
                                        ____result.WireOveragePercent = formatterResolver.GetFormatterWithVerify<decimal>().Deserialize(ref reader, options);
                                        break;
                                    case 6:
                                        ____result.TableWidth = formatterResolver.GetFormatterWithVerify<decimal>().Deserialize(ref reader, options);
                                        break;
                                    case 7:
                                        ____result.Units = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                                        break;
                                    case 8:
                                        // The nullable formatter restores nil as a
                                        // CalculateWirefill with no value, keeping it distinct
                                        // from false.
                                        ____result.CalculateWirefill = formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Deserialize(ref reader, options);
                                        break;
                                    case 9:
                                        ____result.Delimiter = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    case 10:
                                        ____result.ShowWirepathLabelAtDevices = formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Deserialize(ref reader, options);
                                        break;
                                    case 11:
                                        ____result.ShowPropertiesOnSingleLine = formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Deserialize(ref reader, options);
                                        break;
                                    case 12:
                                        ____result.ShowQtyInWireLabel = formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Deserialize(ref reader, options);
                                        break;
                                    case 13:
                                        ____result.IgnoreWattsForCurrent = formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Deserialize(ref reader, options);
                                        break;
                                    default:
                                        // Elements beyond index 13 are read and discarded so the
                                        // reader stays aligned.
                                        reader.Skip();
                                        break;
                                }
                            }

                            // Restores the depth raised by DepthStep.
                            reader.Depth--;
                            return ____result;
                        }
                    }

                    /// <summary>
                    /// Maps a PreviousSegmentsTable to a five-element array: Id, CircuitDeviceId,
                    /// SegmentId, IsVirtual and CircuitId.
                    /// </summary>
                    internal sealed class PreviousSegmentsTableFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.PreviousSegmentsTable>
                    {
                        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::jalnenex.MessagePack.Models.PreviousSegmentsTable value, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            // A null table row is written as nil.
                            if (value == null) { writer.WriteNil(); return; }

                            var formatterResolver = options.Resolver;
                            // The header must stay equal to the five writes that follow.
                            writer.WriteArrayHeader(5);
                            // Index 0. Id is a non-nullable Guid, as is SegmentId at index 2;
                            // CircuitDeviceId and CircuitId are nullable and may be nil.
                            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.Id, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Serialize(ref writer, value.CircuitDeviceId, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.SegmentId, options);
                            // Index 3. IsVirtual is a nullable bool, so nil, true and false are
                            // all possible.
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Serialize(ref writer, value.IsVirtual, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Serialize(ref writer, value.CircuitId, options);
                        }

                        /// <summary>
                        /// Rebuilds a PreviousSegmentsTable from a positional array of any length.
                        /// </summary>
                        public global::jalnenex.MessagePack.Models.PreviousSegmentsTable Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            // Nil yields null before any depth change.
                            if (reader.TryReadNil())
                            {
                                return null;
                            }

                            // Enters one nesting level for this object.
                            options.Security.DepthStep(ref reader);
                            var formatterResolver = options.Resolver;
                            var length = reader.ReadArrayHeader();
                            // With a three-element array, for example, IsVirtual and CircuitId are
                            // never assigned and keep their constructor values.
                            var ____result = new global::jalnenex.MessagePack.Models.PreviousSegmentsTable();

                            for (int i = 0; i < length; i++)
                            {
                                switch (i)
                                {
                                    case 0:
                                        ____result.Id = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                                        break;
                                    case 1:
                                        ____result.CircuitDeviceId = formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Deserialize(ref reader, options);
                                        break;
                                    case 2:
                                        ____result.SegmentId = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                                        break;
                                    case 3:
                                        ____result.IsVirtual = formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Deserialize(ref reader, options);
                                        break;
                                    case 4:
                                        // Index 4 is read as a nullable Guid, so a nil element
                                        // leaves CircuitId without a value.
                                        ____result.CircuitId = formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Deserialize(ref reader, options);
                                        break;
                                    default:
                                        // Any index past 4 is skipped.
                                        reader.Skip();
                                        break;
                                }
                            }

                            // Balances the DepthStep taken at the start.
                            reader.Depth--;
                            return ____result;
                        }
                    }

                    /// <summary>
                    /// Maps a ProductLine to a three-element array: ProductLineId, ProductLineName
                    /// and ProductLineGuid.
                    /// </summary>
                    internal sealed class ProductLineFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.ProductLine>
                    {
                        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::jalnenex.MessagePack.Models.ProductLine value, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            // A null ProductLine is written as nil.
                            if (value == null) { writer.WriteNil(); return; }

                            var formatterResolver = options.Resolver;
                            // The header count must match the three writes below.
                            writer.WriteArrayHeader(3);
                            // Index 0. The slot is nil when ProductLineId has no value.
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Serialize(ref writer, value.ProductLineId, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ProductLineName, options);
                            // Index 2. This Guid is non-nullable and always holds a value.
                            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.ProductLineGuid, options);
                        }

                        /// <summary>
                        /// Reads the three positional elements back into a new ProductLine.
                        /// </summary>
                        public global::jalnenex.MessagePack.Models.ProductLine Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            // Nil in place of the array gives back null.
                            if (reader.TryReadNil())
                            {
                                return null;
                            }

                            // Counts this object against the maximum nesting depth.
                            options.Security.DepthStep(ref reader);
                            var formatterResolver = options.Resolver;
                            var length = reader.ReadArrayHeader();
                            // Elements missing from a short array leave their properties at
                            // constructor values.
                            var ____result = new global::jalnenex.MessagePack.Models.ProductLine();

                            for (int i = 0; i < length; i++)
                            {
                                switch (i)
                                {
                                    case 0:
                                        ____result.ProductLineId = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                                        break;
                                    case 1:
                                        ____result.ProductLineName = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    case 2:
                                        ____result.ProductLineGuid = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                                        break;
                                    default:
                                        // Trailing elements past index 2 are consumed and ignored.
                                        reader.Skip();
                                        break;
                                }
                            }

                            // Restores the reader's depth before returning.
                            reader.Depth--;
                            return ____result;
                        }
                    }

                    /// <summary>
                    /// Maps a ProjectCode to an eight-element array: ProjectCodeId, ProjectId,
                    /// Category, Document, Edition, IsAutoAdded, IsRemovedByUser and SortOrder.
                    /// </summary>
                    internal sealed class ProjectCodeFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.ProjectCode>
                    {
                        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::jalnenex.MessagePack.Models.ProjectCode value, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            // A null ProjectCode becomes a single nil marker.
                            if (value == null) { writer.WriteNil(); return; }

                            var formatterResolver = options.Resolver;
                            // Eight values follow. The last three are written directly by the
                            // writer, not through the resolver.
                            writer.WriteArrayHeader(8);
                            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.ProjectCodeId, options);
                            // Index 1. ProjectId is nullable and written as nil when unset, unlike
                            // ProjectCodeId at index 0.
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Serialize(ref writer, value.ProjectId, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Category, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Document, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Edition, options);
                            // Indices 5 and 6. Plain bools are written directly as true or false
                            // and are never nil.
                            writer.Write(value.IsAutoAdded);
                            writer.Write(value.IsRemovedByUser);
                            // Index 7. SortOrder is a plain integer written in its shortest form;
                            // a SortOrder of 3, for example, fits in one byte.
                            writer.Write(value.SortOrder);
                        }

                        /// <summary>
                        /// Rebuilds a ProjectCode from its positional array and tolerates extra or
                        /// missing trailing elements.
                        /// </summary>
                        public global::jalnenex.MessagePack.Models.ProjectCode Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            // Nil means the ProjectCode was null.
                            if (reader.TryReadNil())
                            {
                                return null;
                            }

                            // Enters one nesting level; the Depth decrement at the end leaves it.
                            options.Security.DepthStep(ref reader);
                            var formatterResolver = options.Resolver;
                            var length = reader.ReadArrayHeader();
                            // A six-element array, for example, stops after IsAutoAdded, so
                            // IsRemovedByUser and SortOrder keep their constructor values.
                            var ____result = new global::jalnenex.MessagePack.Models.ProjectCode();

                            for (int i = 0; i < length; i++)
                            {
                                switch (i)
                                {
                                    case 0:
                                        ____result.ProjectCodeId = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                                        break;
                                    case 1:
                                        ____result.ProjectId = formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Deserialize(ref reader, options);
                                        break;
                                    case 2:
                                        ____result.Category = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    case 3:
                                        ____result.Document = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    case 4:
                                        ____result.Edition = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    case 5:
                                        // The flags at indices 5 and 6 are read as plain booleans
                                        // to match their direct writes.
                                        ____result.IsAutoAdded = reader.ReadBoolean();
                                        break;
                                    case 6:
                                        ____result.IsRemovedByUser = reader.ReadBoolean();
                                        break;
                                    case 7:
                                        // Read as a plain integer to mirror the direct integer
                                        // write at index 7.
                                        ____result.SortOrder = reader.ReadInt32();
                                        break;
                                    default:
                                        // Indices 8 and above are skipped.
                                        reader.Skip();
                                        break;
                                }
                            }

                            // Returns the reader to the depth it had before this object.
                            reader.Depth--;
                            return ____result;
                        }
                    }

                    internal sealed partial class ProjectInfoFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.ProjectInfo>
                    {
                        /// <summary>
                        /// Writes a ProjectInfo as a 62-element positional array. Each property's
                        /// index is its place in this sequence, so any reader has to use the same
                        /// order.
                        /// </summary>
                        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::jalnenex.MessagePack.Models.ProjectInfo value, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            // A null ProjectInfo is encoded as nil with no array header.
                            if (value == null) { writer.WriteNil(); return; }

                            // Nested string, Guid, DateTime and nullable values are encoded by
                            // formatters from the caller's resolver.
                            var formatterResolver = options.Resolver;
                            // The header must equal the number of values written below: 62 here,
                            // one per line from ProjectName through DesignNarrativeIsDraft. A
                            // reader trusts this count to know where the object ends, so a
                            // mismatch corrupts everything that follows in the stream.
                            writer.WriteArrayHeader(62);
                            // Index 0. Each line below adds one to the index, so the final write
                            // of SprinklerStandard lands at index 61, the 62nd value.
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ProjectName, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ProjectType, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ProjectAddress, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ProjectCitytStateZip, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ProjectNumber, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ProjectApprovedBy, options);
                            // Indices 6 and 7 are nullable DateTime values. Each is nil when
                            // unset, and its encoding is left to the resolver's DateTime
                            // formatter.
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.DateTime>>().Serialize(ref writer, value.ProjectApprovedByDate, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.DateTime>>().Serialize(ref writer, value.ProjectCreatedDate, options);
                            // Index 8. The site map image goes through a writer overload chosen by
                            // the property's type rather than through a resolver formatter, so the
                            // options cannot change its encoding. ContractorLogoImage at index 20
                            // and ClientLogoImage at index 22 are written the same way.
                            writer.Write(value.ProjectSiteMapImage);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ProjectSiteMapTitle, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Serialize(ref writer, value.ProjectNorthArrowId, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Serialize(ref writer, value.ProjectTitleBlockId, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ContractorTitle, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ContractorName, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ContractorAddress, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ContractorCityStateZip, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ContractorPhone, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ContractorContactName, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ContractorContactPhone, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ContractorLicenseNumber, options);
                            writer.Write(value.ContractorLogoImage);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ContractNumber, options);
                            writer.Write(value.ClientLogoImage);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.EngineerCompany, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.EngineerAddress, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.EngineerCityStateZip, options);
                            // Index 26. ProjectId is a non-nullable Guid, so this slot always
                            // holds a value while the string slots around it may be nil.
                            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.ProjectId, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.IndustryType, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ConstructionType, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.OccupancyClassification, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ProjectCity, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ProjectState, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ProjectZip, options);
                            // Indices 33 to 36 are plain strings for the four code fields; each is
                            // nil when its property is null.
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.NfpaCode, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.IfcCode, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.IbcCode, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.NecCode, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ScopeOfWork, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ContractorCity, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ContractorState, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ContractorZip, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.EngineerCity, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.EngineerState, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.EngineerZip, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.OwnerName, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.OwnerPhone, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.OwnerEmail, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.OwnerAddress, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.OwnerCity, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.OwnerState, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.OwnerZip, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.OccupancySubgroup, options);
                            // Index 52. The slot is nil when OccupancyLoad has no value.
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Serialize(ref writer, value.OccupancyLoad, options);
                            // Index 53. EnhancedLanguage is a nullable bool with three possible
                            // states; DesignNarrativeIsDraft at index 55 works the same way.
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Serialize(ref writer, value.EnhancedLanguage, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.DesignNarrative, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Serialize(ref writer, value.DesignNarrativeIsDraft, options);
                            // Index 56. IssuePhase is the first of the six values after
                            // DesignNarrativeIsDraft, and all six are included in the count of 62.
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.IssuePhase, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.AhjName, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Sprinklered, options);
                            // Index 59. The slot is nil when Stories has no value.
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Serialize(ref writer, value.Stories, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.DeferredSubmittals, options);
                            // Index 61, the last slot. A new property has to be appended after
                            // this line with the header count raised to match; inserting it
                            // earlier would move every later index.
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.SprinklerStandard, options);
                        }
                    }
                }
            }
        }
    }
}
