/*
 * Formatters for seven model types encode each object as a positional MessagePack array, so an
 * element's index alone decides which property it belongs to. Serialize writes nil for a null
 * object; otherwise it writes an array header with a fixed count and then each member in index
 * order, mostly through formatters taken from options.Resolver. Deserialize reverses this: it
 * reads nil back as null, raises the reader depth, and walks the array by index with a switch,
 * skipping positions it does not know. It then lowers the depth again. Writer and reader must
 * agree on every index; reordering either side shifts all later properties.
 */
#pragma warning disable 618
#pragma warning disable 612
#pragma warning disable 414
#pragma warning disable 168
namespace MessagePack.Resolvers {
	using System;
	using System.Buffers;
	using MessagePack;

	internal sealed partial class GeneratedResolver : global::MessagePack.IFormatterResolver {

		internal sealed partial class jalnenex {

			internal sealed partial class MessagePack {

				internal sealed partial class Models {

                    internal sealed partial class DeviceDetailFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.DeviceDetail>
                    {

                        /// <summary>
                        /// Writes DeviceDetail as a six-element array in the order DeviceId,
                        /// DetailId, FileName, Title, FileBytes, FileExtension, matching cases 0 to
                        /// 5 of Deserialize below.
                        /// </summary>
                        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::jalnenex.MessagePack.Models.DeviceDetail value, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            // A null object becomes a single nil token with no array header, which
                            // TryReadNil in Deserialize turns back into null.
                            if (value == null)
                            {
                                writer.WriteNil();
                                return;
                            }

                            // The resolver is fetched once and reused for each member;
                            // GetFormatterWithVerify throws when the resolver has no formatter for
                            // the requested type.
                            IFormatterResolver formatterResolver = options.Resolver;
                            // The count 6 must equal the number of values written after it; a
                            // mismatch would make a reader treat the next object's data as part of
                            // this one, or run short.
                            writer.WriteArrayHeader(6);
                            // DeviceId is a nullable Guid, so a null here still occupies slot 0 as
                            // a nil value and keeps every later member at its expected index.
                            formatterResolver.GetFormatterWithVerify<global::System.Guid?>().Serialize(ref writer, value.DeviceId, options);
                            // DetailId is a non-nullable Guid and always carries a value in slot
                            // 1.
                            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.DetailId, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.FileName, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Title, options);
                            // FileBytes goes straight to the writer rather than through the
                            // resolver; Deserialize reads slot 4 back with ReadBytes to match.
                            writer.Write(value.FileBytes);
                            // FileExtension is the last element, index 5, closing the six
                            // announced by the header.
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.FileExtension, options);
                        }

                        /// <summary>
                        /// Rebuilds a DeviceDetail from the array Serialize produces, collecting
                        /// each member into a local and creating the object only after the whole
                        /// array has been read.
                        /// </summary>
                        public global::jalnenex.MessagePack.Models.DeviceDetail Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            // TryReadNil consumes the nil token and returns true only when the
                            // value is nil, so a null object returns here before any depth
                            // bookkeeping is done.
                            if (reader.TryReadNil())
                            {
                                return null;
                            }

                            // DepthStep increases reader.Depth and enforces the nesting limit set
                            // in options.Security; it is paired with the Depth decrement just
                            // before the return, so both must stay on the same path.
                            options.Security.DepthStep(ref reader);
                            var formatterResolver = options.Resolver;
                            // The loop trusts the length read from the data, not the six written
                            // by Serialize, so shorter or longer arrays are accepted.
                            var length = reader.ReadArrayHeader();
                            // Each local starts at its type's default, which is what the object
                            // receives for any index the array lacks; for an array of length 4,
                            // FileBytes and FileExtension stay null.
                            var __DeviceId__ = default(global::System.Guid?);
                            var __DetailId__ = default(global::System.Guid);
                            var __FileName__ = default(string);
                            var __Title__ = default(string);
                            var __FileBytes__ = default(byte[]);
                            var __FileExtension__ = default(string);

                            // The index i is the only thing linking a value to a property; values
                            // are consumed strictly in order, one per iteration.
                            for (int i = 0; i < length; i++)
                            {
                                switch (i)
                                {
                                    case 0:
                                        // A nil in slot 0 yields a null DeviceId through the
                                        // nullable Guid formatter.
                                        __DeviceId__ = formatterResolver.GetFormatterWithVerify<global::System.Guid?>().Deserialize(ref reader, options);
                                        break;
                                    case 1:
                                        __DetailId__ = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                                        break;
                                    case 2:
                                        __FileName__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    case 3:
                                        __Title__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    case 4:
                                        // ReadBytes yields a nullable byte sequence, null when the
                                        // slot is nil; GetArrayFromNullableSequence turns that
                                        // into a byte array, or null for the nil case.
                                        __FileBytes__ = global::MessagePack.Internal.CodeGenHelpers.GetArrayFromNullableSequence(reader.ReadBytes());
                                        break;
                                    case 5:
                                        __FileExtension__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    // Any index past 5 is read and discarded with Skip so the
                                    // reader stays aligned; an array of length 8 has its elements
                                    // 6 and 7 skipped.
                                    default:
                                        reader.Skip();
                                        break;
                                }
                            }

                            // The object is constructed only after the loop, then every property
                            // is assigned from its local, including those the array did not
                            // supply, which get the defaults set above.
                            var ____result = new global::jalnenex.MessagePack.Models.DeviceDetail();
                            ____result.DeviceId = __DeviceId__;
                            ____result.DetailId = __DetailId__;
                            ____result.FileName = __FileName__;
                            ____result.Title = __Title__;
                            ____result.FileBytes = __FileBytes__;
                            ____result.FileExtension = __FileExtension__;
                            // Undoes the DepthStep taken at entry so the depth seen by the
                            // enclosing formatter is unchanged after this object.
                            reader.Depth--;
                            return ____result;
                        }
                    }

                    /// <summary>
                    /// Formatter for CircuitLimitTemplate as a seven-element array: three Guid
                    /// values followed by nullable decimal and int limits, each at a fixed index.
                    /// </summary>
                    internal sealed class CircuitLimitTemplateFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.CircuitLimitTemplate>
                    {

                        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::jalnenex.MessagePack.Models.CircuitLimitTemplate value, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            if (value == null)
                            {
                                writer.WriteNil();
                                return;
                            }

                            IFormatterResolver formatterResolver = options.Resolver;
                            // Seven values follow, indices 0 to 6, matching cases 0 to 6 of
                            // Deserialize.
                            writer.WriteArrayHeader(7);
                            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.CircuitTemplateId, options);
                            // TypeId is nullable, so a missing value is written as nil and still
                            // uses index 1.
                            formatterResolver.GetFormatterWithVerify<global::System.Guid?>().Serialize(ref writer, value.TypeId, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.LimitTemplateId, options);
                            // The three nullable decimals at indices 3, 4 and 6 each write nil
                            // when empty, keeping their positions.
                            formatterResolver.GetFormatterWithVerify<decimal?>().Serialize(ref writer, value.QuantityLimit, options);
                            formatterResolver.GetFormatterWithVerify<decimal?>().Serialize(ref writer, value.QuantityThreshhold, options);
                            // AddressStartOverride is a nullable int at index 5, between the limit
                            // values.
                            formatterResolver.GetFormatterWithVerify<int?>().Serialize(ref writer, value.AddressStartOverride, options);
                            formatterResolver.GetFormatterWithVerify<decimal?>().Serialize(ref writer, value.UnitLoadLimit, options);
                        }

                        /// <summary>
                        /// Reads a CircuitLimitTemplate back, setting properties directly on a new
                        /// instance as each indexed value is read.
                        /// </summary>
                        public global::jalnenex.MessagePack.Models.CircuitLimitTemplate Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            // A nil token returns null without calling DepthStep, so no depth
                            // adjustment is needed on this path.
                            if (reader.TryReadNil())
                            {
                                return null;
                            }

                            // Increases the reader depth under the configured security limit;
                            // balanced by the decrement before the return.
                            options.Security.DepthStep(ref reader);
                            var formatterResolver = options.Resolver;
                            var length = reader.ReadArrayHeader();
                            // Unlike DeviceDetail, the object is created before the loop, so any
                            // index absent from the array leaves the value the parameterless
                            // constructor gave that property.
                            var ____result = new global::jalnenex.MessagePack.Models.CircuitLimitTemplate();

                            // An array of length 9 fills indices 0 to 6 and sends 7 and 8 to the
                            // default branch; an array of length 3 sets only the three Guid
                            // properties.
                            for (int i = 0; i < length; i++)
                            {
                                switch (i)
                                {
                                    case 0:
                                        ____result.CircuitTemplateId = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                                        break;
                                    case 1:
                                        ____result.TypeId = formatterResolver.GetFormatterWithVerify<global::System.Guid?>().Deserialize(ref reader, options);
                                        break;
                                    case 2:
                                        ____result.LimitTemplateId = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                                        break;
                                    case 3:
                                        ____result.QuantityLimit = formatterResolver.GetFormatterWithVerify<decimal?>().Deserialize(ref reader, options);
                                        break;
                                    case 4:
                                        ____result.QuantityThreshhold = formatterResolver.GetFormatterWithVerify<decimal?>().Deserialize(ref reader, options);
                                        break;
                                    case 5:
                                        ____result.AddressStartOverride = formatterResolver.GetFormatterWithVerify<int?>().Deserialize(ref reader, options);
                                        break;
                                    case 6:
                                        ____result.UnitLoadLimit = formatterResolver.GetFormatterWithVerify<decimal?>().Deserialize(ref reader, options);
                                        break;
                                    default:
                                        // Unknown trailing elements are skipped whole, nested
                                        // content included, so the stream position remains correct
                                        // for whatever follows.
                                        reader.Skip();
                                        break;
                                }
                            }

                            // Restores the depth raised at entry.
                            reader.Depth--;
                            return ____result;
                        }
                    }

                    /// <summary>
                    /// Formatter for SegmentCircuits as a six-element array in which index 2 is a
                    /// reserved slot that always holds nil and is never mapped to a property.
                    /// </summary>
                    internal sealed class SegmentCircuitsFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.SegmentCircuits>
                    {

                        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::jalnenex.MessagePack.Models.SegmentCircuits value, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            if (value == null)
                            {
                                writer.WriteNil();
                                return;
                            }

                            IFormatterResolver formatterResolver = options.Resolver;
                            // The header counts six elements, the nil placeholder at index 2
                            // included.
                            writer.WriteArrayHeader(6);
                            // DrawingId is nullable here and writes nil for null at index 0.
                            formatterResolver.GetFormatterWithVerify<global::System.Guid?>().Serialize(ref writer, value.DrawingId, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.EntityHandle, options);
                            // The placeholder keeps AllowedCircuitId at index 3, SegmentCircuitId
                            // at 4 and SegmentId at 5; without it those values would shift down
                            // one and land in the wrong properties on read.
                            writer.WriteNil();
                            formatterResolver.GetFormatterWithVerify<global::System.Guid?>().Serialize(ref writer, value.AllowedCircuitId, options);
                            // SegmentCircuitId is the only non-nullable Guid in this array.
                            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.SegmentCircuitId, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Guid?>().Serialize(ref writer, value.SegmentId, options);
                        }

                        /// <summary>
                        /// Reads SegmentCircuits, assigning properties by index and discarding the
                        /// reserved slot.
                        /// </summary>
                        public global::jalnenex.MessagePack.Models.SegmentCircuits Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            if (reader.TryReadNil())
                            {
                                return null;
                            }

                            // Depth is raised here and lowered before the return, mirroring the
                            // other readers.
                            options.Security.DepthStep(ref reader);
                            var formatterResolver = options.Resolver;
                            // The length is taken from the data, so an array cut short leaves the
                            // later properties at their constructor values.
                            var length = reader.ReadArrayHeader();
                            // The instance exists before the loop, so skipped or absent indices do
                            // not touch its properties.
                            var ____result = new global::jalnenex.MessagePack.Models.SegmentCircuits();

                            for (int i = 0; i < length; i++)
                            {
                                switch (i)
                                {
                                    case 0:
                                        ____result.DrawingId = formatterResolver.GetFormatterWithVerify<global::System.Guid?>().Deserialize(ref reader, options);
                                        break;
                                    case 1:
                                        ____result.EntityHandle = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    // There is no case 2: the placeholder value falls through to
                                    // the default branch and is consumed by Skip, so index 3 lines
                                    // up with AllowedCircuitId.
                                    case 3:
                                        ____result.AllowedCircuitId = formatterResolver.GetFormatterWithVerify<global::System.Guid?>().Deserialize(ref reader, options);
                                        break;
                                    case 4:
                                        ____result.SegmentCircuitId = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                                        break;
                                    case 5:
                                        ____result.SegmentId = formatterResolver.GetFormatterWithVerify<global::System.Guid?>().Deserialize(ref reader, options);
                                        break;
                                    // Handles both index 2 and any index beyond 5, reading each
                                    // value and discarding it.
                                    default:
                                        reader.Skip();
                                        break;
                                }
                            }

                            // Balances the DepthStep at the top of this method.
                            reader.Depth--;
                            return ____result;
                        }
                    }

                    /// <summary>
                    /// Formatter for NodeMap as a seven-element array; its final member is a plain
                    /// bool written and read directly rather than through the resolver.
                    /// </summary>
                    internal sealed class NodeMapFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.NodeMap>
                    {

                        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::jalnenex.MessagePack.Models.NodeMap value, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            if (value == null)
                            {
                                writer.WriteNil();
                                return;
                            }

                            IFormatterResolver formatterResolver = options.Resolver;
                            // Seven values, indices 0 to 6, in the order read by the switch in
                            // Deserialize.
                            writer.WriteArrayHeader(7);
                            // In this type DrawingId is a non-nullable Guid, unlike
                            // SegmentCircuits where the same name is nullable.
                            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.DrawingId, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.EntityHandle, options);
                            // Estimate is a non-nullable decimal at index 2 and always carries a
                            // value.
                            formatterResolver.GetFormatterWithVerify<decimal>().Serialize(ref writer, value.Estimate, options);
                            // PreviousDrawingId and PreviousEntityHandle at indices 3 and 4 may be
                            // nil, since one is a nullable Guid and the other a string.
                            formatterResolver.GetFormatterWithVerify<global::System.Guid?>().Serialize(ref writer, value.PreviousDrawingId, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.PreviousEntityHandle, options);
                            formatterResolver.GetFormatterWithVerify<int?>().Serialize(ref writer, value.NodeOrder, options);
                            // Done is written with the writer's bool overload as a true or false
                            // token at index 6.
                            writer.Write(value.Done);
                        }

                        /// <summary>
                        /// Reads a NodeMap, setting properties on a new instance as each index is
                        /// reached.
                        /// </summary>
                        public global::jalnenex.MessagePack.Models.NodeMap Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            if (reader.TryReadNil())
                            {
                                return null;
                            }

                            // Raises depth under the security limit; lowered again before the
                            // return.
                            options.Security.DepthStep(ref reader);
                            var formatterResolver = options.Resolver;
                            var length = reader.ReadArrayHeader();
                            // Properties for indices missing from the array keep their constructor
                            // values.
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
                                        ____result.Estimate = formatterResolver.GetFormatterWithVerify<decimal>().Deserialize(ref reader, options);
                                        break;
                                    case 3:
                                        ____result.PreviousDrawingId = formatterResolver.GetFormatterWithVerify<global::System.Guid?>().Deserialize(ref reader, options);
                                        break;
                                    case 4:
                                        ____result.PreviousEntityHandle = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    case 5:
                                        // NodeOrder comes back null when index 5 holds nil.
                                        ____result.NodeOrder = formatterResolver.GetFormatterWithVerify<int?>().Deserialize(ref reader, options);
                                        break;
                                    case 6:
                                        // ReadBoolean reads the index 6 value directly into the
                                        // non-nullable Done property, matching the direct write in
                                        // Serialize.
                                        ____result.Done = reader.ReadBoolean();
                                        break;
                                    default:
                                        // Indices past 6 are skipped so the reader remains
                                        // aligned.
                                        reader.Skip();
                                        break;
                                }
                            }

                            // Restores the depth raised at the start of this method.
                            reader.Depth--;
                            return ____result;
                        }
                    }

                    /// <summary>
                    /// Formatter for VoltageType as a three-element array of a nullable int, a
                    /// string and a Guid.
                    /// </summary>
                    internal sealed class VoltageTypeFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.VoltageType>
                    {

                        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::jalnenex.MessagePack.Models.VoltageType value, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            if (value == null)
                            {
                                writer.WriteNil();
                                return;
                            }

                            IFormatterResolver formatterResolver = options.Resolver;
                            // Three elements, indices 0 to 2, matching the three cases in
                            // Deserialize.
                            writer.WriteArrayHeader(3);
                            // VoltageTypeId is nullable, so an empty value writes nil at index 0.
                            formatterResolver.GetFormatterWithVerify<int?>().Serialize(ref writer, value.VoltageTypeId, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.VoltageType1, options);
                            // VoltageTypeGuid is non-nullable and always fills index 2.
                            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.VoltageTypeGuid, options);
                        }

                        /// <summary>
                        /// Reads a VoltageType by index into a new instance.
                        /// </summary>
                        public global::jalnenex.MessagePack.Models.VoltageType Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            if (reader.TryReadNil())
                            {
                                return null;
                            }

                            // Depth is raised here and lowered before returning.
                            options.Security.DepthStep(ref reader);
                            var formatterResolver = options.Resolver;
                            var length = reader.ReadArrayHeader();
                            // If the array holds only one element, VoltageType1 and
                            // VoltageTypeGuid keep their constructor values.
                            var ____result = new global::jalnenex.MessagePack.Models.VoltageType();

                            for (int i = 0; i < length; i++)
                            {
                                switch (i)
                                {
                                    case 0:
                                        ____result.VoltageTypeId = formatterResolver.GetFormatterWithVerify<int?>().Deserialize(ref reader, options);
                                        break;
                                    case 1:
                                        ____result.VoltageType1 = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    case 2:
                                        ____result.VoltageTypeGuid = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                                        break;
                                    default:
                                        // Any fourth or later element is discarded.
                                        reader.Skip();
                                        break;
                                }
                            }

                            // Balances the DepthStep taken at entry.
                            reader.Depth--;
                            return ____result;
                        }
                    }

                    /// <summary>
                    /// Formatter for EntitiesTable as a 31-element array, indices 0 to 30, mixing
                    /// identifiers, coordinates and many nullable bool flags.
                    /// </summary>
                    internal sealed class EntitiesTableFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.EntitiesTable>
                    {

                        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::jalnenex.MessagePack.Models.EntitiesTable value, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            if (value == null)
                            {
                                writer.WriteNil();
                                return;
                            }

                            IFormatterResolver formatterResolver = options.Resolver;
                            // The count 31 must stay equal to the number of writes that follow;
                            // adding a member means raising it and adding a matching case 31 in
                            // Deserialize.
                            writer.WriteArrayHeader(31);
                            // Indices 0 to 2 hold DrawingId, EntityHandle and DeviceId; both Guids
                            // are non-nullable here.
                            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.DrawingId, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.EntityHandle, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.DeviceId, options);
                            // Indices 3 to 8 hold the six non-nullable decimals LocX, LocY, MinX,
                            // MinY, MaxX and MaxY, in that order.
                            formatterResolver.GetFormatterWithVerify<decimal>().Serialize(ref writer, value.LocX, options);
                            formatterResolver.GetFormatterWithVerify<decimal>().Serialize(ref writer, value.LocY, options);
                            formatterResolver.GetFormatterWithVerify<decimal>().Serialize(ref writer, value.MinX, options);
                            formatterResolver.GetFormatterWithVerify<decimal>().Serialize(ref writer, value.MinY, options);
                            formatterResolver.GetFormatterWithVerify<decimal>().Serialize(ref writer, value.MaxX, options);
                            formatterResolver.GetFormatterWithVerify<decimal>().Serialize(ref writer, value.MaxY, options);
                            // From here on most flags are nullable bools, so an unset flag is
                            // written as nil rather than false and reads back as null.
                            formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.IsMissing, options);
                            formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.IsErased, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Group, options);
                            // Elevation at index 12 is a nullable decimal between the string Group
                            // and the string Label.
                            formatterResolver.GetFormatterWithVerify<decimal?>().Serialize(ref writer, value.Elevation, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Label, options);
                            formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.IsSelected, options);
                            formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.IsExisting, options);
                            formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.ExcludeFromBOM, options);
                            // RiserColumn at index 17 is a nullable decimal placed among the bool
                            // flags; moving it would shift each later flag.
                            formatterResolver.GetFormatterWithVerify<decimal?>().Serialize(ref writer, value.RiserColumn, options);
                            formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.SuppressPanelLabel, options);
                            formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.SuppressNodeLabel, options);
                            formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.SuppressCircuitLabel, options);
                            formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.SuppressAddressLabel, options);
                            formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.SuppressWattsLabel, options);
                            formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.SuppressCandelaLabel, options);
                            formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.ShowDecibelsLabel, options);
                            // BlockRotation and BlockScale occupy indices 25 and 26 as nullable
                            // decimals.
                            formatterResolver.GetFormatterWithVerify<decimal?>().Serialize(ref writer, value.BlockRotation, options);
                            formatterResolver.GetFormatterWithVerify<decimal?>().Serialize(ref writer, value.BlockScale, options);
                            formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.ApplySubAddressing, options);
                            formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.SuppressEOL, options);
                            formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.ShowBranchNo, options);
                            // VerticalConstraintGroup is the last element, index 30.
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.VerticalConstraintGroup, options);
                        }

                        /// <summary>
                        /// Reads an EntitiesTable by index into a new instance, one case per
                        /// position from 0 to 30.
                        /// </summary>
                        public global::jalnenex.MessagePack.Models.EntitiesTable Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            if (reader.TryReadNil())
                            {
                                return null;
                            }

                            // Raises depth under the security limit; the matching decrement is
                            // just before the return.
                            options.Security.DepthStep(ref reader);
                            var formatterResolver = options.Resolver;
                            // The actual length may differ from 31; an array of 20 elements sets
                            // indices 0 to 19 and leaves the other properties untouched.
                            var length = reader.ReadArrayHeader();
                            // The instance is created first so each case can assign its property
                            // as soon as the value is read.
                            var ____result = new global::jalnenex.MessagePack.Models.EntitiesTable();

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
                                        ____result.DeviceId = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                                        break;
                                    case 3:
                                        ____result.LocX = formatterResolver.GetFormatterWithVerify<decimal>().Deserialize(ref reader, options);
                                        break;
                                    case 4:
                                        ____result.LocY = formatterResolver.GetFormatterWithVerify<decimal>().Deserialize(ref reader, options);
                                        break;
                                    case 5:
                                        ____result.MinX = formatterResolver.GetFormatterWithVerify<decimal>().Deserialize(ref reader, options);
                                        break;
                                    case 6:
                                        ____result.MinY = formatterResolver.GetFormatterWithVerify<decimal>().Deserialize(ref reader, options);
                                        break;
                                    case 7:
                                        ____result.MaxX = formatterResolver.GetFormatterWithVerify<decimal>().Deserialize(ref reader, options);
                                        break;
                                    case 8:
                                        ____result.MaxY = formatterResolver.GetFormatterWithVerify<decimal>().Deserialize(ref reader, options);
                                        break;
                                    // Indices 9 and 10 map to IsMissing and IsErased; a nil in
                                    // either gives null, not false.
                                    case 9:
                                        ____result.IsMissing = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                                        break;
                                    case 10:
                                        ____result.IsErased = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                                        break;
                                    case 11:
                                        ____result.Group = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    // Index 12 is Elevation and index 11 before it is Group, the
                                    // same order Serialize uses.
                                    case 12:
                                        ____result.Elevation = formatterResolver.GetFormatterWithVerify<decimal?>().Deserialize(ref reader, options);
                                        break;
                                    case 13:
                                        ____result.Label = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    case 14:
                                        ____result.IsSelected = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                                        break;
                                    case 15:
                                        ____result.IsExisting = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                                        break;
                                    case 16:
                                        ____result.ExcludeFromBOM = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                                        break;
                                    // Index 17 maps to RiserColumn, the only decimal among the
                                    // flags at indices 14 to 24.
                                    case 17:
                                        ____result.RiserColumn = formatterResolver.GetFormatterWithVerify<decimal?>().Deserialize(ref reader, options);
                                        break;
                                    case 18:
                                        ____result.SuppressPanelLabel = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                                        break;
                                    case 19:
                                        ____result.SuppressNodeLabel = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                                        break;
                                    case 20:
                                        ____result.SuppressCircuitLabel = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                                        break;
                                    case 21:
                                        ____result.SuppressAddressLabel = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                                        break;
                                    case 22:
                                        ____result.SuppressWattsLabel = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                                        break;
                                    case 23:
                                        ____result.SuppressCandelaLabel = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                                        break;
                                    case 24:
                                        ____result.ShowDecibelsLabel = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                                        break;
                                    case 25:
                                        ____result.BlockRotation = formatterResolver.GetFormatterWithVerify<decimal?>().Deserialize(ref reader, options);
                                        break;
                                    case 26:
                                        ____result.BlockScale = formatterResolver.GetFormatterWithVerify<decimal?>().Deserialize(ref reader, options);
                                        break;
                                    case 27:
                                        ____result.ApplySubAddressing = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                                        break;
                                    case 28:
                                        ____result.SuppressEOL = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                                        break;
                                    case 29:
                                        ____result.ShowBranchNo = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                                        break;
                                    // Index 30 is the final known position,
                                    // VerticalConstraintGroup.
                                    case 30:
                                        ____result.VerticalConstraintGroup = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    // Indices above 30 are consumed and dropped so that newer,
                                    // longer arrays still read.
                                    default:
                                        reader.Skip();
                                        break;
                                }
                            }

                            // Restores the depth raised at entry.
                            reader.Depth--;
                            return ____result;
                        }
                    }

                    internal sealed partial class CableFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.Cable>
                    {

                        /// <summary>
                        /// Writes a Cable as a fourteen-element array, indices 0 to 13, with AWG
                        /// written directly by the writer and the other members through resolver
                        /// formatters.
                        /// </summary>
                        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::jalnenex.MessagePack.Models.Cable value, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            // A null Cable becomes a single nil token.
                            if (value == null)
                            {
                                writer.WriteNil();
                                return;
                            }

                            IFormatterResolver formatterResolver = options.Resolver;
                            // Fourteen values follow, from CableId at index 0 to ManufacturerGuid
                            // at index 13.
                            writer.WriteArrayHeader(14);
                            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.CableId, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Manufacturer, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.PartNumber, options);
                            // CapacitancePfFt and ResistanceMft at indices 3 and 4 are
                            // non-nullable decimals and always carry values.
                            formatterResolver.GetFormatterWithVerify<decimal>().Serialize(ref writer, value.CapacitancePfFt, options);
                            formatterResolver.GetFormatterWithVerify<decimal>().Serialize(ref writer, value.ResistanceMft, options);
                            // AWG at index 5 is passed straight to the writer overload for its
                            // declared type instead of a resolver formatter.
                            writer.Write(value.AWG);
                            formatterResolver.GetFormatterWithVerify<decimal?>().Serialize(ref writer, value.NominalOD, options);
                            // ManufacturerId and ProductLineId at indices 7 and 8 are nullable
                            // ints and write nil when empty.
                            formatterResolver.GetFormatterWithVerify<int?>().Serialize(ref writer, value.ManufacturerId, options);
                            formatterResolver.GetFormatterWithVerify<int?>().Serialize(ref writer, value.ProductLineId, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Model, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Description, options);
                            // Conductors at index 11 is a nullable int; a null count still takes
                            // its slot as nil.
                            formatterResolver.GetFormatterWithVerify<int?>().Serialize(ref writer, value.Conductors, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Label, options);
                            // ManufacturerGuid is a nullable Guid and closes the array at index
                            // 13.
                            formatterResolver.GetFormatterWithVerify<global::System.Guid?>().Serialize(ref writer, value.ManufacturerGuid, options);
                        }
                    }
				}
			}
		}
	}
}

#pragma warning disable 168
#pragma warning restore 219
#pragma warning restore 618
#pragma warning restore 612
#pragma warning restore 414
