/*
 * Converts seven model types to and from MessagePack arrays in which each element's position
 * stands for one property. Each nested formatter pairs two methods. Serialize writes a
 * fixed-length array header and then the properties in one order. Deserialize reads them back by
 * index, so the two must keep the same order and count. Values other than a few plain bools and
 * ints go through formatters fetched from options.Resolver, so that resolver decides their wire
 * form. Deserialize accepts arrays shorter or longer than expected, and no state is kept between
 * calls except the depth counter carried on the reader.
 */
using System;
using MessagePack;

namespace MessagePack {
    using System;
    using global::MessagePack;
    
    #pragma warning disable 618
    #pragma warning disable 612
    #pragma warning disable 414
    #pragma warning disable 168

    #pragma warning restore 168
    #pragma warning restore 414
    #pragma warning restore 612
    #pragma warning restore 618
    internal partial class GeneratedMessagePackResolver : global::MessagePack.IFormatterResolver {
        internal partial class jalnenex {
            internal partial class MessagePack {
                internal partial class Models {
                    /// <summary>
                    /// Nested inside classes named after the parts of the model namespace. Within
                    /// this scope the bare name MessagePack binds to the enclosing nested class, so
                    /// every library type is written with a global:: prefix to reach the real
                    /// namespace. Handles DeviceTypeTemplateDevice as a three-element array made up
                    /// only of Guids.
                    /// </summary>
                    internal sealed class DeviceTypeTemplateDeviceFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.DeviceTypeTemplateDevice> {

                        /// <summary>
                        /// Writes either a single nil or an array of three Guids in this order:
                        /// index 0 DeviceTypeTemplateDeviceId, 1 DeviceId, 2
                        /// DeviceTypeTemplateGroupId. Deserialize below assigns by the same
                        /// indexes, so reordering these calls without changing its switch would
                        /// swap the ids on read.
                        /// </summary>
                        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::jalnenex.MessagePack.Models.DeviceTypeTemplateDevice value, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            // A null reference becomes one nil token rather than an empty array,
                            // and Deserialize turns that token back into null through TryReadNil.
                            if (value == null) {
                                writer.WriteNil();
                                return;
                            }
                            
                            // The resolver is read once and used for every property.
                            // GetFormatterWithVerify throws if it has no formatter for the
                            // requested type, so serialization fails before anything is written
                            // for that property.
                            var formatterResolver = options.Resolver;
                            // The header must announce exactly as many elements as the calls below
                            // write. A mismatch would leave a reader of the stream out of step
                            // with the data that follows this object.
                            writer.WriteArrayHeader(3);
                            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.DeviceTypeTemplateDeviceId, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.DeviceId, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.DeviceTypeTemplateGroupId, options);
                        }

                        /// <summary>
                        /// Rebuilds a DeviceTypeTemplateDevice from the array Serialize writes, or
                        /// from a nil token. Each Guid is read into a local first and the object is
                        /// created only after the whole array has been consumed.
                        /// </summary>
                        public global::jalnenex.MessagePack.Models.DeviceTypeTemplateDevice Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            // TryReadNil consumes the token only when it is nil. On that path
                            // nothing else is read and DepthStep is not called, so the reader's
                            // Depth needs no restoring.
                            if (reader.TryReadNil()) {
                                return null;
                            }

                            // DepthStep raises reader.Depth by one and throws when the limit
                            // configured in options.Security is exceeded. The reader.Depth--
                            // before returning undoes this rise, and that pairing must stay intact
                            // if steps are added in between.
                            options.Security.DepthStep(ref reader);
                            var formatterResolver = options.Resolver;
                            // The element count comes from the data, not from this formatter, so
                            // it may be smaller or larger than the three that Serialize writes.
                            var length = reader.ReadArrayHeader();
                            // Locals start as Guid.Empty, so any position absent from a short
                            // array ends up as an empty Guid on the result.
                            var __DeviceTypeTemplateDeviceId__ = default(global::System.Guid);
                            var __DeviceId__ = default(global::System.Guid);
                            var __DeviceTypeTemplateGroupId__ = default(global::System.Guid);
                            
                            // Trace: with a header of 2, indexes 0 and 1 are filled and
                            // DeviceTypeTemplateGroupId stays Guid.Empty. With a header of 5, all
                            // three are filled and indexes 3 and 4 fall to the default branch.
                            for (int i = 0; i < length; i++) {
                                switch (i) {
                                    case 0:
                                        __DeviceTypeTemplateDeviceId__ = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                                        break;
                                    case 1:
                                        __DeviceId__ = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                                        break;
                                    case 2:
                                        __DeviceTypeTemplateGroupId__ = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                                        break;
                                    default:
                                        // Skip consumes one whole element, including any nested
                                        // array or map inside it, so the reader ends exactly after
                                        // this object even when extra trailing elements were sent.
                                        reader.Skip();
                                        break;
                                }
                            }
                            
                            // The object is created through a parameterless constructor and filled
                            // through property setters, so the model type needs both. Creating it
                            // after the loop means a partly read array never yields a half-filled
                            // instance.
                            var ____result = new global::jalnenex.MessagePack.Models.DeviceTypeTemplateDevice();
                            ____result.DeviceTypeTemplateDeviceId = __DeviceTypeTemplateDeviceId__;
                            ____result.DeviceId = __DeviceId__;
                            ____result.DeviceTypeTemplateGroupId = __DeviceTypeTemplateGroupId__;
                            // Returns Depth to the value it had before DepthStep, so objects read
                            // afterwards at the same nesting level are checked against the same
                            // limit.
                            reader.Depth--;
                            return ____result;
                        }
                    }

                    /// <summary>
                    /// Handles DeviceTypeTemplateGroup as a five-element array mixing strings, a
                    /// Guid and one plain bool.
                    /// </summary>
                    internal sealed class DeviceTypeTemplateGroupFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.DeviceTypeTemplateGroup> {

                        /// <summary>
                        /// Order on the wire is index 0 TemplateName, 1 DeviceTypeTemplateGroupId,
                        /// 2 SingleSelectionOnly, 3 SelectionGroup, 4 PartsList. The switch in
                        /// Deserialize relies on this exact order.
                        /// </summary>
                        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::jalnenex.MessagePack.Models.DeviceTypeTemplateGroup value, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            // Null becomes a single nil token, which Deserialize returns as null.
                            if (value == null) {
                                writer.WriteNil();
                                return;
                            }
                            
                            var formatterResolver = options.Resolver;
                            // Five values follow. A new property added at the end stays readable
                            // by older data: a five-element array simply leaves the new index at
                            // its default.
                            writer.WriteArrayHeader(5);
                            // The string formatter is fetched through the resolver, so a null
                            // TemplateName is handed to it as is, and the result depends on that
                            // formatter.
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.TemplateName, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.DeviceTypeTemplateGroupId, options);
                            // The bool is written directly by the writer as a MessagePack true or
                            // false, without a resolver lookup, because SingleSelectionOnly is a
                            // non-nullable bool.
                            writer.Write(value.SingleSelectionOnly);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.SelectionGroup, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.PartsList, options);
                        }

                        /// <summary>
                        /// Rebuilds a DeviceTypeTemplateGroup by index. Strings default to null,
                        /// the Guid to Guid.Empty and the flag to false when the array is too short
                        /// to contain them.
                        /// </summary>
                        public global::jalnenex.MessagePack.Models.DeviceTypeTemplateGroup Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            // A nil in place of the array yields null before DepthStep is reached,
                            // keeping the depth counter unchanged.
                            if (reader.TryReadNil()) {
                                return null;
                            }

                            // Counts this object against the nesting limit from options.Security.
                            // The reader.Depth-- at the end balances it.
                            options.Security.DepthStep(ref reader);
                            var formatterResolver = options.Resolver;
                            // The count read here drives the loop, not the five that Serialize
                            // writes.
                            var length = reader.ReadArrayHeader();
                            var __TemplateName__ = default(string);
                            var __DeviceTypeTemplateGroupId__ = default(global::System.Guid);
                            // Stays false when the array ends before index 2, so an absent flag is
                            // indistinguishable from a written false after deserializing.
                            var __SingleSelectionOnly__ = default(bool);
                            var __SelectionGroup__ = default(string);
                            var __PartsList__ = default(string);
                            
                            // Trace: a header of 3 fills TemplateName, the id and
                            // SingleSelectionOnly, leaving SelectionGroup and PartsList null. A
                            // header of 6 fills all five and skips index 5.
                            for (int i = 0; i < length; i++) {
                                switch (i) {
                                    case 0:
                                        __TemplateName__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    case 1:
                                        __DeviceTypeTemplateGroupId__ = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                                        break;
                                    case 2:
                                        // ReadBoolean expects a true or false token at this
                                        // position. A nil here makes the read throw instead of
                                        // producing false, which matches Serialize, since it never
                                        // writes nil for this field.
                                        __SingleSelectionOnly__ = reader.ReadBoolean();
                                        break;
                                    case 3:
                                        __SelectionGroup__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    case 4:
                                        __PartsList__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    // Positions past index 4 are consumed whole and discarded, so
                                    // the reader stays aligned for whatever follows this object.
                                    default:
                                        reader.Skip();
                                        break;
                                }
                            }
                            
                            // Assignment happens only after the loop, so every property receives
                            // either its read value or the default from its local.
                            var ____result = new global::jalnenex.MessagePack.Models.DeviceTypeTemplateGroup();
                            ____result.TemplateName = __TemplateName__;
                            ____result.DeviceTypeTemplateGroupId = __DeviceTypeTemplateGroupId__;
                            ____result.SingleSelectionOnly = __SingleSelectionOnly__;
                            ____result.SelectionGroup = __SelectionGroup__;
                            ____result.PartsList = __PartsList__;
                            // Undoes the DepthStep rise before the result leaves this method.
                            reader.Depth--;
                            return ____result;
                        }
                    }

                    /// <summary>
                    /// Handles Drawing as a seven-element array in which a Guid, a string, a
                    /// decimal and nullable flags and units share one positional layout.
                    /// </summary>
                    internal sealed class DrawingFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.Drawing> {

                        /// <summary>
                        /// Order on the wire: 0 DrawingId, 1 Path, 2 Elevation, 3 IsMissing, 4
                        /// IsRemoved, 5 DrawingUnits, 6 DrawingUnitsName. Inserting a property in
                        /// the middle would shift every later index, so data written before the
                        /// change would land in the wrong properties.
                        /// </summary>
                        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::jalnenex.MessagePack.Models.Drawing value, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            // Null becomes a single nil token rather than an array of seven
                            // elements.
                            if (value == null) {
                                writer.WriteNil();
                                return;
                            }
                            
                            var formatterResolver = options.Resolver;
                            // Seven elements, matching the seven calls below and the seven cases
                            // in Deserialize.
                            writer.WriteArrayHeader(7);
                            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.DrawingId, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Path, options);
                            // Elevation is a non-nullable decimal, so a value is always written
                            // here. Its wire form is whatever the resolver's decimal formatter
                            // produces.
                            formatterResolver.GetFormatterWithVerify<decimal>().Serialize(ref writer, value.Elevation, options);
                            // The bool? and int? properties go through nullable formatters, so a
                            // null in these properties has its own representation and can come
                            // back as null rather than false or zero.
                            formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.IsMissing, options);
                            formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.IsRemoved, options);
                            formatterResolver.GetFormatterWithVerify<int?>().Serialize(ref writer, value.DrawingUnits, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.DrawingUnitsName, options);
                        }

                        /// <summary>
                        /// Rebuilds a Drawing by position. A missing Elevation becomes 0m, and
                        /// missing nullable fields and strings become null.
                        /// </summary>
                        public global::jalnenex.MessagePack.Models.Drawing Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            if (reader.TryReadNil()) {
                                return null;
                            }

                            // Raises the reader's depth for this object and throws if the
                            // configured maximum nesting is exceeded.
                            options.Security.DepthStep(ref reader);
                            var formatterResolver = options.Resolver;
                            // The array length read here may differ from seven. Fewer elements
                            // leave defaults and more are skipped.
                            var length = reader.ReadArrayHeader();
                            var __DrawingId__ = default(global::System.Guid);
                            var __Path__ = default(string);
                            // The default for decimal is 0, so a two-element array yields a
                            // Drawing with Elevation 0 and only DrawingId and Path filled.
                            var __Elevation__ = default(decimal);
                            // Nullable locals start as null, which is also the value a nil element
                            // decodes to, so an absent IsMissing and a written null look the same
                            // on the result.
                            var __IsMissing__ = default(bool?);
                            var __IsRemoved__ = default(bool?);
                            var __DrawingUnits__ = default(int?);
                            var __DrawingUnitsName__ = default(string);
                            
                            // Trace: a header of 4 fills DrawingId, Path, Elevation and IsMissing,
                            // and leaves IsRemoved, DrawingUnits and DrawingUnitsName null.
                            for (int i = 0; i < length; i++) {
                                switch (i) {
                                    case 0:
                                        __DrawingId__ = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                                        break;
                                    case 1:
                                        __Path__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    case 2:
                                        // The decimal formatter must read the same form its
                                        // Serialize counterpart wrote, so both sides need the same
                                        // resolver for decimals to round-trip.
                                        __Elevation__ = formatterResolver.GetFormatterWithVerify<decimal>().Deserialize(ref reader, options);
                                        break;
                                    case 3:
                                        __IsMissing__ = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                                        break;
                                    case 4:
                                        __IsRemoved__ = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                                        break;
                                    case 5:
                                        __DrawingUnits__ = formatterResolver.GetFormatterWithVerify<int?>().Deserialize(ref reader, options);
                                        break;
                                    case 6:
                                        __DrawingUnitsName__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    // Any element after index 6 is skipped whole, including nested
                                    // content, so newer writers with extra trailing fields can
                                    // still be read.
                                    default:
                                        reader.Skip();
                                        break;
                                }
                            }
                            
                            // Built through the parameterless constructor after all elements are
                            // consumed, then filled property by property from the locals.
                            var ____result = new global::jalnenex.MessagePack.Models.Drawing();
                            ____result.DrawingId = __DrawingId__;
                            ____result.Path = __Path__;
                            ____result.Elevation = __Elevation__;
                            ____result.IsMissing = __IsMissing__;
                            ____result.IsRemoved = __IsRemoved__;
                            ____result.DrawingUnits = __DrawingUnits__;
                            ____result.DrawingUnitsName = __DrawingUnitsName__;
                            // Balances the DepthStep at the start of this method.
                            reader.Depth--;
                            return ____result;
                        }
                    }

                    /// <summary>
                    /// Handles EntitiesTable as a thirty-one-element array, the largest layout
                    /// here. It holds ids and a handle, six coordinates, and then mostly nullable
                    /// flags, numbers and strings.
                    /// </summary>
                    internal sealed class EntitiesTableFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.EntitiesTable> {

                        /// <summary>
                        /// Writes positions 0 to 30 in one fixed order. Identity comes first
                        /// (DrawingId, EntityHandle, DeviceId), then LocX, LocY, MinX, MinY, MaxX,
                        /// MaxY at 3 to 8, then flags, labels and block settings up to
                        /// VerticalConstraintGroup at 30. Each position must match its case in
                        /// Deserialize.
                        /// </summary>
                        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::jalnenex.MessagePack.Models.EntitiesTable value, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            // Null becomes one nil token, which Deserialize maps back to null.
                            if (value == null) {
                                writer.WriteNil();
                                return;
                            }
                            
                            var formatterResolver = options.Resolver;
                            // The header value of 31 must stay equal to the number of Serialize
                            // calls below. Appending a property means raising it and adding a
                            // matching case 31.
                            writer.WriteArrayHeader(31);
                            // The two Guids at indexes 0 and 2 are plain Guid. Unlike the nullable
                            // fields after them, there is no null state for them to carry.
                            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.DrawingId, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.EntityHandle, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.DeviceId, options);
                            // The six coordinates at indexes 3 to 8 are non-nullable decimals, so
                            // each is always present in the output, even when it holds 0.
                            formatterResolver.GetFormatterWithVerify<decimal>().Serialize(ref writer, value.LocX, options);
                            formatterResolver.GetFormatterWithVerify<decimal>().Serialize(ref writer, value.LocY, options);
                            formatterResolver.GetFormatterWithVerify<decimal>().Serialize(ref writer, value.MinX, options);
                            formatterResolver.GetFormatterWithVerify<decimal>().Serialize(ref writer, value.MinY, options);
                            formatterResolver.GetFormatterWithVerify<decimal>().Serialize(ref writer, value.MaxX, options);
                            formatterResolver.GetFormatterWithVerify<decimal>().Serialize(ref writer, value.MaxY, options);
                            // From index 9 on, almost every value is nullable or a string, so
                            // unset values keep their null state across serialization instead of
                            // becoming false or 0.
                            formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.IsMissing, options);
                            formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.IsErased, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Group, options);
                            // Elevation here is decimal? at index 12, unlike the non-nullable
                            // Elevation in Drawing, so a null elevation survives the round trip.
                            formatterResolver.GetFormatterWithVerify<decimal?>().Serialize(ref writer, value.Elevation, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Label, options);
                            formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.IsSelected, options);
                            formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.IsExisting, options);
                            formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.ExcludeFromBOM, options);
                            formatterResolver.GetFormatterWithVerify<decimal?>().Serialize(ref writer, value.RiserColumn, options);
                            formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.SuppressPanelLabel, options);
                            formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.SuppressNodeLabel, options);
                            formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.SuppressCircuitLabel, options);
                            formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.SuppressAddressLabel, options);
                            formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.SuppressWattsLabel, options);
                            formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.SuppressCandelaLabel, options);
                            formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.ShowDecibelsLabel, options);
                            // BlockRotation and BlockScale sit at indexes 25 and 26 as nullable
                            // decimals, each through the resolver's decimal? formatter.
                            formatterResolver.GetFormatterWithVerify<decimal?>().Serialize(ref writer, value.BlockRotation, options);
                            formatterResolver.GetFormatterWithVerify<decimal?>().Serialize(ref writer, value.BlockScale, options);
                            formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.ApplySubAddressing, options);
                            formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.SuppressEOL, options);
                            formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.ShowBranchNo, options);
                            // VerticalConstraintGroup is the last element, index 30. Anything
                            // appended after it must also be added to the header count and to the
                            // switch in Deserialize.
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.VerticalConstraintGroup, options);
                        }

                        /// <summary>
                        /// Rebuilds an EntitiesTable by index. Each of the 31 locals keeps its type
                        /// default until its position is read, so a short array yields a partly
                        /// filled object rather than an error.
                        /// </summary>
                        public global::jalnenex.MessagePack.Models.EntitiesTable Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            if (reader.TryReadNil()) {
                                return null;
                            }

                            // Raises the nesting depth for this object and throws if the
                            // configured limit from options.Security is passed.
                            options.Security.DepthStep(ref reader);
                            var formatterResolver = options.Resolver;
                            // The loop is bounded by this count from the data, which can be
                            // smaller or larger than 31.
                            var length = reader.ReadArrayHeader();
                            // Thirty-one locals mirror the thirty-one positions. Guids default to
                            // Guid.Empty, decimals to 0, nullable values and strings to null.
                            var __DrawingId__ = default(global::System.Guid);
                            var __EntityHandle__ = default(string);
                            var __DeviceId__ = default(global::System.Guid);
                            // Coordinates default to 0, so a nine-element array fills everything
                            // through MaxY and leaves every later field null.
                            var __LocX__ = default(decimal);
                            var __LocY__ = default(decimal);
                            var __MinX__ = default(decimal);
                            var __MinY__ = default(decimal);
                            var __MaxX__ = default(decimal);
                            var __MaxY__ = default(decimal);
                            // From here on the locals are nullable or strings, so positions never
                            // reached in a short array end up null on the result.
                            var __IsMissing__ = default(bool?);
                            var __IsErased__ = default(bool?);
                            var __Group__ = default(string);
                            var __Elevation__ = default(decimal?);
                            var __Label__ = default(string);
                            var __IsSelected__ = default(bool?);
                            var __IsExisting__ = default(bool?);
                            var __ExcludeFromBOM__ = default(bool?);
                            var __RiserColumn__ = default(decimal?);
                            var __SuppressPanelLabel__ = default(bool?);
                            var __SuppressNodeLabel__ = default(bool?);
                            var __SuppressCircuitLabel__ = default(bool?);
                            var __SuppressAddressLabel__ = default(bool?);
                            var __SuppressWattsLabel__ = default(bool?);
                            var __SuppressCandelaLabel__ = default(bool?);
                            var __ShowDecibelsLabel__ = default(bool?);
                            var __BlockRotation__ = default(decimal?);
                            var __BlockScale__ = default(decimal?);
                            var __ApplySubAddressing__ = default(bool?);
                            var __SuppressEOL__ = default(bool?);
                            var __ShowBranchNo__ = default(bool?);
                            var __VerticalConstraintGroup__ = default(string);
                            
                            // Trace: a header of 13 fills indexes 0 to 12, through Elevation, and
                            // leaves Label, every flag, both block values and
                            // VerticalConstraintGroup null. A header of 33 fills all 31 and skips
                            // two.
                            for (int i = 0; i < length; i++) {
                                switch (i) {
                                    case 0:
                                        __DrawingId__ = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                                        break;
                                    case 1:
                                        __EntityHandle__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    case 2:
                                        __DeviceId__ = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                                        break;
                                    case 3:
                                        __LocX__ = formatterResolver.GetFormatterWithVerify<decimal>().Deserialize(ref reader, options);
                                        break;
                                    case 4:
                                        __LocY__ = formatterResolver.GetFormatterWithVerify<decimal>().Deserialize(ref reader, options);
                                        break;
                                    case 5:
                                        __MinX__ = formatterResolver.GetFormatterWithVerify<decimal>().Deserialize(ref reader, options);
                                        break;
                                    case 6:
                                        __MinY__ = formatterResolver.GetFormatterWithVerify<decimal>().Deserialize(ref reader, options);
                                        break;
                                    case 7:
                                        __MaxX__ = formatterResolver.GetFormatterWithVerify<decimal>().Deserialize(ref reader, options);
                                        break;
                                    case 8:
                                        __MaxY__ = formatterResolver.GetFormatterWithVerify<decimal>().Deserialize(ref reader, options);
                                        break;
                                    case 9:
                                        __IsMissing__ = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                                        break;
                                    case 10:
                                        __IsErased__ = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                                        break;
                                    case 11:
                                        __Group__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    case 12:
                                        // Reads the nullable Elevation at index 12, the only
                                        // decimal? before the block settings. A nil here leaves it
                                        // null.
                                        __Elevation__ = formatterResolver.GetFormatterWithVerify<decimal?>().Deserialize(ref reader, options);
                                        break;
                                    case 13:
                                        __Label__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    case 14:
                                        __IsSelected__ = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                                        break;
                                    case 15:
                                        __IsExisting__ = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                                        break;
                                    case 16:
                                        __ExcludeFromBOM__ = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                                        break;
                                    case 17:
                                        __RiserColumn__ = formatterResolver.GetFormatterWithVerify<decimal?>().Deserialize(ref reader, options);
                                        break;
                                    case 18:
                                        __SuppressPanelLabel__ = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                                        break;
                                    case 19:
                                        __SuppressNodeLabel__ = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                                        break;
                                    case 20:
                                        __SuppressCircuitLabel__ = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                                        break;
                                    case 21:
                                        __SuppressAddressLabel__ = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                                        break;
                                    case 22:
                                        __SuppressWattsLabel__ = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                                        break;
                                    case 23:
                                        __SuppressCandelaLabel__ = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                                        break;
                                    case 24:
                                        __ShowDecibelsLabel__ = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                                        break;
                                    case 25:
                                        // BlockRotation and BlockScale at indexes 25 and 26 use
                                        // the same nullable decimal formatter as Serialize, which
                                        // keeps their wire forms consistent.
                                        __BlockRotation__ = formatterResolver.GetFormatterWithVerify<decimal?>().Deserialize(ref reader, options);
                                        break;
                                    case 26:
                                        __BlockScale__ = formatterResolver.GetFormatterWithVerify<decimal?>().Deserialize(ref reader, options);
                                        break;
                                    case 27:
                                        __ApplySubAddressing__ = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                                        break;
                                    case 28:
                                        __SuppressEOL__ = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                                        break;
                                    case 29:
                                        __ShowBranchNo__ = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                                        break;
                                    // The last known position. A writer that sends more elements
                                    // reaches the default branch for each extra one.
                                    case 30:
                                        __VerticalConstraintGroup__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    // Skip reads past one entire element of any type, so unknown
                                    // trailing fields do not leave the reader in the middle of
                                    // this object.
                                    default:
                                        reader.Skip();
                                        break;
                                }
                            }
                            
                            // The instance is created after the whole array is consumed and gets
                            // all 31 properties assigned, including those still at their defaults.
                            var ____result = new global::jalnenex.MessagePack.Models.EntitiesTable();
                            ____result.DrawingId = __DrawingId__;
                            ____result.EntityHandle = __EntityHandle__;
                            ____result.DeviceId = __DeviceId__;
                            ____result.LocX = __LocX__;
                            ____result.LocY = __LocY__;
                            ____result.MinX = __MinX__;
                            ____result.MinY = __MinY__;
                            ____result.MaxX = __MaxX__;
                            ____result.MaxY = __MaxY__;
                            ____result.IsMissing = __IsMissing__;
                            ____result.IsErased = __IsErased__;
                            ____result.Group = __Group__;
                            ____result.Elevation = __Elevation__;
                            ____result.Label = __Label__;
                            ____result.IsSelected = __IsSelected__;
                            ____result.IsExisting = __IsExisting__;
                            ____result.ExcludeFromBOM = __ExcludeFromBOM__;
                            ____result.RiserColumn = __RiserColumn__;
                            ____result.SuppressPanelLabel = __SuppressPanelLabel__;
                            ____result.SuppressNodeLabel = __SuppressNodeLabel__;
                            ____result.SuppressCircuitLabel = __SuppressCircuitLabel__;
                            ____result.SuppressAddressLabel = __SuppressAddressLabel__;
                            ____result.SuppressWattsLabel = __SuppressWattsLabel__;
                            ____result.SuppressCandelaLabel = __SuppressCandelaLabel__;
                            ____result.ShowDecibelsLabel = __ShowDecibelsLabel__;
                            ____result.BlockRotation = __BlockRotation__;
                            ____result.BlockScale = __BlockScale__;
                            ____result.ApplySubAddressing = __ApplySubAddressing__;
                            ____result.SuppressEOL = __SuppressEOL__;
                            ____result.ShowBranchNo = __ShowBranchNo__;
                            ____result.VerticalConstraintGroup = __VerticalConstraintGroup__;
                            // Returns reader.Depth to its value before DepthStep so later objects
                            // are measured from the same level.
                            reader.Depth--;
                            return ____result;
                        }
                    }

                    /// <summary>
                    /// Handles EntityPropertiesTable as a seven-element array, with IsAttribute as
                    /// a plain bool written without the resolver.
                    /// </summary>
                    internal sealed class EntityPropertiesTableFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.EntityPropertiesTable> {

                        /// <summary>
                        /// Order on the wire: 0 EntityPropertyId, 1 EntityPropertyName, 2
                        /// EntityPropertyValue, 3 IsAttribute, 4 DrawingId, 5 EntityHandle, 6
                        /// LabelOrder.
                        /// </summary>
                        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::jalnenex.MessagePack.Models.EntityPropertiesTable value, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            if (value == null) {
                                writer.WriteNil();
                                return;
                            }
                            
                            var formatterResolver = options.Resolver;
                            // Seven elements, matching the seven writes below.
                            writer.WriteArrayHeader(7);
                            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.EntityPropertyId, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.EntityPropertyName, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.EntityPropertyValue, options);
                            // Written directly as a MessagePack true or false because IsAttribute
                            // is a non-nullable bool. There is no null state for it to carry.
                            writer.Write(value.IsAttribute);
                            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.DrawingId, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.EntityHandle, options);
                            // LabelOrder is int?, so a null order round-trips as null instead of
                            // becoming 0.
                            formatterResolver.GetFormatterWithVerify<int?>().Serialize(ref writer, value.LabelOrder, options);
                        }

                        /// <summary>
                        /// Rebuilds an EntityPropertiesTable by index. Short arrays leave later
                        /// properties at their defaults: Guid.Empty, null or false.
                        /// </summary>
                        public global::jalnenex.MessagePack.Models.EntityPropertiesTable Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            if (reader.TryReadNil()) {
                                return null;
                            }

                            // Counts this object against the configured depth limit. The
                            // reader.Depth-- before the return balances it.
                            options.Security.DepthStep(ref reader);
                            var formatterResolver = options.Resolver;
                            // The count is taken from the data, so older or newer writers with
                            // fewer or more elements are still accepted.
                            var length = reader.ReadArrayHeader();
                            var __EntityPropertyId__ = default(global::System.Guid);
                            var __EntityPropertyName__ = default(string);
                            var __EntityPropertyValue__ = default(string);
                            // IsAttribute stays false when the array ends before index 3, for
                            // example with a three-element array holding only the id, name and
                            // value.
                            var __IsAttribute__ = default(bool);
                            var __DrawingId__ = default(global::System.Guid);
                            var __EntityHandle__ = default(string);
                            var __LabelOrder__ = default(int?);
                            
                            // Trace: a header of 5 fills indexes 0 to 4, through DrawingId, and
                            // leaves EntityHandle and LabelOrder null.
                            for (int i = 0; i < length; i++) {
                                switch (i) {
                                    case 0:
                                        __EntityPropertyId__ = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                                        break;
                                    case 1:
                                        __EntityPropertyName__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    case 2:
                                        __EntityPropertyValue__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    case 3:
                                        // ReadBoolean requires a true or false token. A nil at
                                        // index 3 throws rather than reading as false.
                                        __IsAttribute__ = reader.ReadBoolean();
                                        break;
                                    case 4:
                                        __DrawingId__ = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                                        break;
                                    case 5:
                                        __EntityHandle__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    case 6:
                                        __LabelOrder__ = formatterResolver.GetFormatterWithVerify<int?>().Deserialize(ref reader, options);
                                        break;
                                    // Extra trailing elements are consumed whole and ignored.
                                    default:
                                        reader.Skip();
                                        break;
                                }
                            }
                            
                            // Built only after the loop, then filled from the locals in
                            // declaration order.
                            var ____result = new global::jalnenex.MessagePack.Models.EntityPropertiesTable();
                            ____result.EntityPropertyId = __EntityPropertyId__;
                            ____result.EntityPropertyName = __EntityPropertyName__;
                            ____result.EntityPropertyValue = __EntityPropertyValue__;
                            ____result.IsAttribute = __IsAttribute__;
                            ____result.DrawingId = __DrawingId__;
                            ____result.EntityHandle = __EntityHandle__;
                            ____result.LabelOrder = __LabelOrder__;
                            // Undoes the depth rise from DepthStep.
                            reader.Depth--;
                            return ____result;
                        }
                    }

                    /// <summary>
                    /// Handles LabelTable as a six-element array with two required Guids, a handle,
                    /// two nullable flags and a nullable Guid.
                    /// </summary>
                    internal sealed class LabelTableFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.LabelTable> {

                        /// <summary>
                        /// Order on the wire: 0 LabelId, 1 DrawingId, 2 EntityHandle, 3 IsMissing,
                        /// 4 IsErased, 5 SegmentId.
                        /// </summary>
                        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::jalnenex.MessagePack.Models.LabelTable value, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            if (value == null) {
                                writer.WriteNil();
                                return;
                            }
                            
                            var formatterResolver = options.Resolver;
                            // Six elements, matching the six writes and the six switch cases in
                            // Deserialize.
                            writer.WriteArrayHeader(6);
                            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.LabelId, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.DrawingId, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.EntityHandle, options);
                            formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.IsMissing, options);
                            formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.IsErased, options);
                            // SegmentId is Guid?, unlike LabelId and DrawingId, so a label with no
                            // segment serializes a null state that comes back as null, not
                            // Guid.Empty.
                            formatterResolver.GetFormatterWithVerify<global::System.Guid?>().Serialize(ref writer, value.SegmentId, options);
                        }

                        /// <summary>
                        /// Rebuilds a LabelTable by index. Missing Guids become Guid.Empty, except
                        /// SegmentId, which becomes null.
                        /// </summary>
                        public global::jalnenex.MessagePack.Models.LabelTable Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            if (reader.TryReadNil()) {
                                return null;
                            }

                            // Raises the depth counter and throws past the configured maximum. The
                            // decrement at the end balances it.
                            options.Security.DepthStep(ref reader);
                            var formatterResolver = options.Resolver;
                            // Length comes from the data and drives the loop below.
                            var length = reader.ReadArrayHeader();
                            var __LabelId__ = default(global::System.Guid);
                            var __DrawingId__ = default(global::System.Guid);
                            var __EntityHandle__ = default(string);
                            var __IsMissing__ = default(bool?);
                            var __IsErased__ = default(bool?);
                            // Starts as null, so a five-element array, written before SegmentId
                            // existed or trimmed, produces a label with no segment.
                            var __SegmentId__ = default(global::System.Guid?);
                            
                            // Trace: a header of 3 fills LabelId, DrawingId and EntityHandle, and
                            // leaves IsMissing, IsErased and SegmentId null.
                            for (int i = 0; i < length; i++) {
                                switch (i) {
                                    case 0:
                                        __LabelId__ = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                                        break;
                                    case 1:
                                        __DrawingId__ = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                                        break;
                                    case 2:
                                        __EntityHandle__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    case 3:
                                        __IsMissing__ = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                                        break;
                                    case 4:
                                        __IsErased__ = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                                        break;
                                    case 5:
                                        // Uses the nullable Guid formatter, the counterpart of the
                                        // one Serialize uses at index 5, so null and non-null ids
                                        // both round-trip.
                                        __SegmentId__ = formatterResolver.GetFormatterWithVerify<global::System.Guid?>().Deserialize(ref reader, options);
                                        break;
                                    default:
                                        reader.Skip();
                                        break;
                                }
                            }
                            
                            // Created and filled only after every element has been consumed.
                            var ____result = new global::jalnenex.MessagePack.Models.LabelTable();
                            ____result.LabelId = __LabelId__;
                            ____result.DrawingId = __DrawingId__;
                            ____result.EntityHandle = __EntityHandle__;
                            ____result.IsMissing = __IsMissing__;
                            ____result.IsErased = __IsErased__;
                            ____result.SegmentId = __SegmentId__;
                            // Restores reader.Depth before returning.
                            reader.Depth--;
                            return ____result;
                        }
                    }

                    /// <summary>
                    /// Formatter for LimitType as a 21-element positional array. AddressStart,
                    /// AddressOdd and AddressEven are written directly as a non-nullable int and
                    /// bools, and the remaining flags are nullable.
                    /// </summary>
                    internal sealed class LimitTypeFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.LimitType> {

                        /// <summary>
                        /// Writes nil for null, otherwise the 21 elements in order. AddressStart,
                        /// AddressOdd and AddressEven at indexes 2 to 4 go straight to the writer,
                        /// and every other element goes through the resolver.
                        /// </summary>
                        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::jalnenex.MessagePack.Models.LimitType value, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            // A null LimitType becomes one nil token, mapped back to null by
                            // Deserialize.
                            if (value == null) {
                                writer.WriteNil();
                                return;
                            }
                            
                            // Fetched once. Each GetFormatterWithVerify call below throws if the
                            // resolver cannot supply the requested formatter.
                            var formatterResolver = options.Resolver;
                            // The count of 21 must stay equal to the number of writes below and to
                            // the highest switch index plus one.
                            writer.WriteArrayHeader(21);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.TypeName, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.TypeId, options);
                            // MessagePackWriter.Write(int) chooses the shortest integer encoding
                            // for the value, so small address starts take fewer bytes than large
                            // ones.
                            writer.Write(value.AddressStart);
                            // AddressOdd and AddressEven are non-nullable bools written as plain
                            // true or false tokens.
                            writer.Write(value.AddressOdd);
                            writer.Write(value.AddressEven);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.AddressFormat, options);
                            formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.PassthroughVoltage, options);
                            formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.PassthroughCurrent, options);
                            formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.PassthroughLength, options);
                            formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.PassthroughWatts, options);
                            formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.IgnoreCompatibilityCheck, options);
                            formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.PassthroughAddressing, options);
                            // Nullable<double> and double? are the same type, so these go through
                            // the same nullable double formatter as the double? locals in
                            // Deserialize.
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<double>>().Serialize(ref writer, value.BatteryStandbyMultiplier, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<double>>().Serialize(ref writer, value.BatteryAlarmMultiplier, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Serialize(ref writer, value.MaxDevicesBetweenIsolators, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Serialize(ref writer, value.MaxRepeatersInSeries, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<double>>().Serialize(ref writer, value.CommsUnitLoadAmps, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<double>>().Serialize(ref writer, value.CommsSourceOhms, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<double>>().Serialize(ref writer, value.CommsActiveAmps, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.CommsDropLimits, options);
                            // DipSwitchBits is the last position, index 20. Appending a field
                            // means raising the header count and adding case 21 in Deserialize.
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Serialize(ref writer, value.DipSwitchBits, options);
                        }

                        /// <summary>
                        /// Rebuilds a LimitType by index. AddressStart defaults to 0 and the two
                        /// address flags to false, while every nullable or string field defaults to
                        /// null when its position is absent.
                        /// </summary>
                        public global::jalnenex.MessagePack.Models.LimitType Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            if (reader.TryReadNil()) {
                                return null;
                            }

                            // Counts this object against the nesting limit from options.Security.
                            // The reader.Depth-- before the return undoes it.
                            options.Security.DepthStep(ref reader);
                            var formatterResolver = options.Resolver;
                            // The loop is bounded by this count, so shorter arrays leave trailing
                            // defaults and longer ones are skipped past index 20.
                            var length = reader.ReadArrayHeader();
                            var __TypeName__ = default(string);
                            var __TypeId__ = default(global::System.Guid);
                            // A short array such as one of two elements leaves AddressStart at 0
                            // and both address flags false.
                            var __AddressStart__ = default(int);
                            var __AddressOdd__ = default(bool);
                            var __AddressEven__ = default(bool);
                            var __AddressFormat__ = default(string);
                            var __PassthroughVoltage__ = default(bool?);
                            var __PassthroughCurrent__ = default(bool?);
                            var __PassthroughLength__ = default(bool?);
                            var __PassthroughWatts__ = default(bool?);
                            var __IgnoreCompatibilityCheck__ = default(bool?);
                            var __PassthroughAddressing__ = default(bool?);
                            var __BatteryStandbyMultiplier__ = default(double?);
                            var __BatteryAlarmMultiplier__ = default(double?);
                            var __MaxDevicesBetweenIsolators__ = default(int?);
                            var __MaxRepeatersInSeries__ = default(int?);
                            var __CommsUnitLoadAmps__ = default(double?);
                            var __CommsSourceOhms__ = default(double?);
                            var __CommsActiveAmps__ = default(double?);
                            var __CommsDropLimits__ = default(string);
                            var __DipSwitchBits__ = default(int?);
                            
                            // Trace: a header of 6 fills TypeName through AddressFormat and leaves
                            // every Passthrough flag, multiplier, limit, comms value and
                            // DipSwitchBits null.
                            for (int i = 0; i < length; i++) {
                                switch (i) {
                                    case 0:
                                        __TypeName__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    case 1:
                                        __TypeId__ = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                                        break;
                                    case 2:
                                        // ReadInt32 accepts any MessagePack integer token and
                                        // throws if the stored value does not fit in an int. A nil
                                        // here also throws, since AddressStart is not nullable.
                                        __AddressStart__ = reader.ReadInt32();
                                        break;
                                    case 3:
                                        // Both address flags at indexes 3 and 4 require a true or
                                        // false token. A nil in either position makes ReadBoolean
                                        // throw.
                                        __AddressOdd__ = reader.ReadBoolean();
                                        break;
                                    case 4:
                                        __AddressEven__ = reader.ReadBoolean();
                                        break;
                                    case 5:
                                        __AddressFormat__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    case 6:
                                        __PassthroughVoltage__ = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                                        break;
                                    case 7:
                                        __PassthroughCurrent__ = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                                        break;
                                    case 8:
                                        __PassthroughLength__ = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                                        break;
                                    case 9:
                                        __PassthroughWatts__ = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                                        break;
                                    case 10:
                                        __IgnoreCompatibilityCheck__ = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                                        break;
                                    case 11:
                                        __PassthroughAddressing__ = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                                        break;
                                    case 12:
                                        // Indexes 12 to 20 are all nullable or strings, so a nil
                                        // in any of them gives null rather than 0 on the result.
                                        __BatteryStandbyMultiplier__ = formatterResolver.GetFormatterWithVerify<global::System.Nullable<double>>().Deserialize(ref reader, options);
                                        break;
                                    case 13:
                                        __BatteryAlarmMultiplier__ = formatterResolver.GetFormatterWithVerify<global::System.Nullable<double>>().Deserialize(ref reader, options);
                                        break;
                                    case 14:
                                        __MaxDevicesBetweenIsolators__ = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                                        break;
                                    case 15:
                                        __MaxRepeatersInSeries__ = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                                        break;
                                    case 16:
                                        __CommsUnitLoadAmps__ = formatterResolver.GetFormatterWithVerify<global::System.Nullable<double>>().Deserialize(ref reader, options);
                                        break;
                                    case 17:
                                        __CommsSourceOhms__ = formatterResolver.GetFormatterWithVerify<global::System.Nullable<double>>().Deserialize(ref reader, options);
                                        break;
                                    case 18:
                                        __CommsActiveAmps__ = formatterResolver.GetFormatterWithVerify<global::System.Nullable<double>>().Deserialize(ref reader, options);
                                        break;
                                    case 19:
                                        __CommsDropLimits__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    case 20:
                                        __DipSwitchBits__ = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                                        break;
                                    // Positions past index 20 are skipped whole, keeping the
                                    // reader aligned after this object.
                                    default:
                                        reader.Skip();
                                        break;
                                }
                            }
                            
                            // Created after every element is consumed, then each of the 21
                            // properties is assigned from its local.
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
                            // Balances DepthStep so the depth counter is the same as before this
                            // LimitType was read.
                            reader.Depth--;
                            return ____result;
                        }
                    }
                }
            }
        }
    }
}
