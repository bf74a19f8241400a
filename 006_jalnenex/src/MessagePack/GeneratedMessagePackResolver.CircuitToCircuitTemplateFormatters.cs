/*
 * Converts circuit-related model objects to and from MessagePack arrays in which a value's
 * position identifies its field, so no property names are stored. Writing puts nil for a null
 * object. Otherwise it writes an array header with a fixed count, then every field in a fixed
 * order, each through the formatter that options.Resolver supplies or through a direct primitive
 * call. Reading mirrors this: nil becomes null; otherwise the reader's depth is stepped, the
 * header read, a new object filled by index, unknown trailing elements skipped and the depth
 * restored. A formatter's write order and its read cases must stay in step.
 */
#pragma warning disable 618
#pragma warning disable 612
#pragma warning disable 414
#pragma warning disable 168
#pragma warning disable CS1591 // document public APIs

#pragma warning disable SA1312 // Variable names should begin with lower-case letter
#pragma warning disable SA1129 // Do not use default value type constructor

namespace MessagePack
{
    using System;
    using global::System.Buffers;
    using global::MessagePack;

    internal partial class GeneratedMessagePackResolver : global::MessagePack.IFormatterResolver
    {
        internal partial class jalnenex
        {
            internal partial class MessagePack
            {
                internal partial class Models
                {
                    internal sealed partial class CircuitFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.Circuit>
                    {

                        /// <summary>
                        /// Reads a Circuit stored as an array in which each field's position is its
                        /// key. Index 0 is CircuitId, index 40 is WarnVoltage,
                        /// and every index in between is fixed. Reordering, inserting or removing a
                        /// case changes what stored data means, so new fields may only be appended
                        /// after index 40.
                        /// </summary>
                        public global::jalnenex.MessagePack.Models.Circuit Deserialize(ref MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            // A nil element in place of the whole array stands for a null Circuit.
                            // TryReadNil consumes that one byte and the method returns before
                            // DepthStep runs, so this early exit needs no matching depth
                            // decrement.
                            if (reader.TryReadNil())
                            {
                                return null;
                            }

                            // DepthStep raises the reader's Depth and throws once it passes the
                            // maximum object graph depth configured in options.Security. The
                            // decrement just before the return undoes it, so a Deserialize that
                            // completes normally leaves Depth where it found it.
                            options.Security.DepthStep(ref reader);
                            // Every field below that is not read with a direct reader call goes
                            // through this one resolver. Changing options.Resolver therefore
                            // changes how the Guid, decimal, string and Nullable<T> positions are
                            // decoded, but not the bool at index 9 or the int at index 12.
                            var formatterResolver = options.Resolver;
                            // ReadArrayHeader throws if the next value is not an array header.
                            // Data written with string keys as a map is therefore rejected instead
                            // of being misread, and the count it returns is the only length the
                            // loop trusts.
                            var length = reader.ReadArrayHeader();
                            // The object is built with its parameterless constructor before any
                            // element is read. That is what gives positions absent from a short
                            // array their values. Properties are then assigned one at a time, so
                            // each one set below needs a setter this class can reach.
                            var ____result = new global::jalnenex.MessagePack.Models.Circuit();

                            // The loop runs for as many elements as the stored array holds, not
                            // for the 41 fields this type knows. A shorter array, such as one
                            // written before later fields existed, leaves the remaining properties
                            // at whatever the parameterless constructor set. A longer array
                            // reaches the default branch, which skips each extra element so the
                            // reader stays aligned with the next value.
                            for (int i = 0; i < length; i++)
                            {
                                // The switch turns the running position into a property. Example:
                                // with a stored length of 12, i runs from 0 to 11 and sets
                                // CircuitId through Building. ReportOrder at 12 and every later
                                // property keep their constructor values.
                                switch (i)
                                {
                                    case 0:
                                        // Each Deserialize call in these cases must consume
                                        // exactly one array element. A formatter that read more or
                                        // fewer would shift every later case onto the wrong value,
                                        // and the error would show up fields away from its cause.
                                        ____result.CircuitId = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                                        break;
                                    case 1:
                                        ____result.CircuitName = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    case 2:
                                        ____result.CircuitLabel = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    case 3:
                                        // Nullable<Guid> and the other Nullable<T> positions are
                                        // read by the resolver's formatter for Nullable<T>, which
                                        // lets a nil element stand for no value. The plain Guid at
                                        // index 0 and the plain decimals at 6 to 8 need an actual
                                        // value instead.
                                        ____result.CableId = formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Deserialize(ref reader, options);
                                        break;
                                    case 4:
                                        ____result.CircuitLimit = formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Deserialize(ref reader, options);
                                        break;
                                    case 5:
                                        ____result.ClassId = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                                        break;
                                    case 6:
                                        // CurrentLimit, Voltage and Watts at indices 6 to 8 are
                                        // plain decimals, unlike the nullable CircuitLimit at 4.
                                        // The stored element must therefore hold a number in a
                                        // form the resolver's decimal formatter accepts, and it
                                        // cannot be left empty.
                                        ____result.CurrentLimit = formatterResolver.GetFormatterWithVerify<decimal>().Deserialize(ref reader, options);
                                        break;
                                    case 7:
                                        ____result.Voltage = formatterResolver.GetFormatterWithVerify<decimal>().Deserialize(ref reader, options);
                                        break;
                                    case 8:
                                        ____result.Watts = formatterResolver.GetFormatterWithVerify<decimal>().Deserialize(ref reader, options);
                                        break;
                                    case 9:
                                        // GenerateCircuitReport is read with ReadBoolean directly,
                                        // bypassing the resolver, so only a MessagePack true or
                                        // false is accepted. A nil or any other type at index 9
                                        // throws and ends the whole read, unlike the bool?
                                        // positions further on.
                                        ____result.GenerateCircuitReport = reader.ReadBoolean();
                                        break;
                                    case 10:
                                        ____result.Panel = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    case 11:
                                        ____result.Building = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    case 12:
                                        // ReportOrder uses ReadInt32, which accepts any
                                        // MessagePack integer encoding whose value fits in an int.
                                        // It throws for a value that does not fit, for example a
                                        // stored 3000000000, and also for a nil.
                                        ____result.ReportOrder = reader.ReadInt32();
                                        break;
                                    case 13:
                                        // Indices 13 to 15 and the other bool? positions differ
                                        // from index 9. They go through the resolver, and a nil
                                        // element there leaves the property null rather than
                                        // failing the read.
                                        ____result.IncludeInDeviceScheduleReport = formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Deserialize(ref reader, options);
                                        break;
                                    case 14:
                                        ____result.IncludeInDecibelLossReport = formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Deserialize(ref reader, options);
                                        break;
                                    case 15:
                                        ____result.TTapWirefill = formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Deserialize(ref reader, options);
                                        break;
                                    case 16:
                                        ____result.MaxCircuitLength = formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Deserialize(ref reader, options);
                                        break;
                                    case 17:
                                        ____result.MinVoltage = formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Deserialize(ref reader, options);
                                        break;
                                    case 18:
                                        ____result.CurrentThreshhold = formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Deserialize(ref reader, options);
                                        break;
                                    case 19:
                                        ____result.WattThreshhold = formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Deserialize(ref reader, options);
                                        break;
                                    case 20:
                                        ____result.LockAddresses = formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Deserialize(ref reader, options);
                                        break;
                                    case 21:
                                        ____result.ShowEOL = formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Deserialize(ref reader, options);
                                        break;
                                    case 22:
                                        // Index 22 is the last position at which this layout and
                                        // the CircuitTemplate layout written below hold the same
                                        // field with the same type. From 23 onward the fields
                                        // differ, so a Circuit array and a template array can be
                                        // told apart only by context, not by their first 23
                                        // elements.
                                        ____result.EOLValueString = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    case 23:
                                        // CircuitTemplateId here is a Guid?, so a Circuit can be
                                        // stored with no template link by writing nil at 23. In a
                                        // template array, the same index holds a non-nullable
                                        // group id.
                                        ____result.CircuitTemplateId = formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Deserialize(ref reader, options);
                                        break;
                                    case 24:
                                        ____result.DrawingId = formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Deserialize(ref reader, options);
                                        break;
                                    case 25:
                                        ____result.EntityHandle = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    case 26:
                                        ____result.AssemblyConfigurationId = formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Deserialize(ref reader, options);
                                        break;
                                    case 27:
                                        // ClassGuid is a Guid? in this layout, while
                                        // CircuitClassFormatter reads and writes its ClassGuid as
                                        // a plain Guid at its own index 3. The two positions carry
                                        // that value with different nullability.
                                        ____result.ClassGuid = formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Deserialize(ref reader, options);
                                        break;
                                    case 28:
                                        ____result.IsHidden = formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Deserialize(ref reader, options);
                                        break;
                                    case 29:
                                        ____result.IsLocked = formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Deserialize(ref reader, options);
                                        break;
                                    case 30:
                                        ____result.UseSubPointAddressing = formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Deserialize(ref reader, options);
                                        break;
                                    case 31:
                                        ____result.OverrideTemplate = formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Deserialize(ref reader, options);
                                        break;
                                    case 32:
                                        ____result.DefaultLayer = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    case 33:
                                        ____result.DefaultColorIndex = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                                        break;
                                    case 34:
                                        ____result.UsePowerLimitedCurrent = formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Deserialize(ref reader, options);
                                        break;
                                    case 35:
                                        ____result.PowerLimitedCurrent = formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Deserialize(ref reader, options);
                                        break;
                                    case 36:
                                        ____result.PowerLimitedStandbyCurrent = formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Deserialize(ref reader, options);
                                        break;
                                    case 37:
                                        ____result.UsePowerLimitedStandbyCurrent = formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Deserialize(ref reader, options);
                                        break;
                                    case 38:
                                        // Both battery multipliers, at 38 and 39, are
                                        // Nullable<double>, not decimal like the surrounding
                                        // current and voltage values. They therefore pass through
                                        // the resolver's double formatter and hold binary
                                        // floating-point values.
                                        ____result.BatteryStandbyMultiplier = formatterResolver.GetFormatterWithVerify<global::System.Nullable<double>>().Deserialize(ref reader, options);
                                        break;
                                    case 39:
                                        ____result.BatteryAlarmMultiplier = formatterResolver.GetFormatterWithVerify<global::System.Nullable<double>>().Deserialize(ref reader, options);
                                        break;
                                    case 40:
                                        // Example: a stored length of 43 sets every property up to
                                        // here and then sends elements 41 and 42 to the default
                                        // branch, so no property this reader knows is touched by
                                        // them.
                                        ____result.WarnVoltage = formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Deserialize(ref reader, options);
                                        break;
                                    default:
                                        // Skip reads past one complete element, including any
                                        // nested array or map inside it. An unknown trailing value
                                        // of any shape is therefore discarded without disturbing
                                        // the read of whatever follows this Circuit.
                                        reader.Skip();
                                        break;
                                }
                            }

                            // Undoing DepthStep before handing the object back means a caller that
                            // reads several objects in sequence sees Depth unchanged after each
                            // one.
                            reader.Depth--;
                            // The returned object holds stored values for indices 0 to length
                            // minus one. For a zero-length array, it is just the freshly
                            // constructed Circuit.
                            return ____result;
                        }

                    }

                    /// <summary>
                    /// Reads and writes a CircuitClass as a four-element array of ClassId,
                    /// ClassName, ClassDescription and ClassGuid. Serialize and Deserialize both
                    /// use positions 0 to 3 in that order, and a null object is written and read as
                    /// nil.
                    /// </summary>
                    internal sealed class CircuitClassFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.CircuitClass>
                    {

                        /// <summary>
                        /// Writes nil for a null CircuitClass. Otherwise it writes a four-element
                        /// array whose header count matches the four writes, each field going
                        /// through the resolver's formatter for its declared type.
                        /// </summary>
                        public void Serialize(ref MessagePackWriter writer, global::jalnenex.MessagePack.Models.CircuitClass value, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            // The null check runs before any header is written. A null object
                            // therefore costs a single nil element, which Deserialize recognises
                            // with TryReadNil, and it still fills exactly one slot in any
                            // enclosing array.
                            if (value == null)
                            {
                                writer.WriteNil();
                                return;
                            }

                            // Taken once, so all four fields resolve through the same resolver
                            // instance from options.
                            var formatterResolver = options.Resolver;
                            // Four must match the writes below. Deserialize trusts this count to
                            // know how many elements belong to the object, and a mismatch would
                            // make it consume too few or too many of the values that follow.
                            writer.WriteArrayHeader(4);
                            // ClassId is nullable and written first. A missing class id still
                            // occupies index 0 as nil, which keeps ClassName, ClassDescription and
                            // ClassGuid at their positions.
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Serialize(ref writer, value.ClassId, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ClassName, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ClassDescription, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.ClassGuid, options);
                        }

                        /// <summary>
                        /// Rebuilds a CircuitClass from its array by position. Properties absent
                        /// from a short array keep their constructor values, and any element past
                        /// index 3 is skipped.
                        /// </summary>
                        public global::jalnenex.MessagePack.Models.CircuitClass Deserialize(ref MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            if (reader.TryReadNil())
                            {
                                return null;
                            }

                            // Uses the same depth bookkeeping as the other readers here: stepped
                            // on entry and decremented just before the return.
                            options.Security.DepthStep(ref reader);
                            var formatterResolver = options.Resolver;
                            var length = reader.ReadArrayHeader();
                            var ____result = new global::jalnenex.MessagePack.Models.CircuitClass();

                            // Example: an array written with only ClassId and ClassName has length
                            // 2. Cases 0 and 1 run, and ClassDescription and ClassGuid keep the
                            // values that new CircuitClass() gave them.
                            for (int i = 0; i < length; i++)
                            {
                                switch (i)
                                {
                                    case 0:
                                        ____result.ClassId = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                                        break;
                                    case 1:
                                        ____result.ClassName = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    case 2:
                                        ____result.ClassDescription = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    case 3:
                                        ____result.ClassGuid = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                                        break;
                                    default:
                                        // Every element from index 4 onward is skipped whole, so
                                        // an array written with additional trailing CircuitClass
                                        // values still reads.
                                        reader.Skip();
                                        break;
                                }
                            }

                            // Pairs with the DepthStep at the start of this method.
                            reader.Depth--;
                            return ____result;
                        }
                    }

                    /// <summary>
                    /// Formatter for a device placed on a circuit, stored as a 19-element array.
                    /// Positions 0 to 18 run from DrawingId to BranchNoLocked, and Serialize
                    /// and Deserialize must list them in the same order.
                    /// </summary>
                    internal sealed class CircuitDeviceFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.CircuitDevice>
                    {

                        /// <summary>
                        /// Writes nil for a null device. Otherwise it writes the fields at
                        /// positions 0 to 18, using the resolver's formatters for Guid, string and
                        /// nullable types and direct writer calls for the int and bool fields.
                        /// </summary>
                        public void Serialize(ref MessagePackWriter writer, global::jalnenex.MessagePack.Models.CircuitDevice value, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            if (value == null)
                            {
                                writer.WriteNil();
                                return;
                            }

                            var formatterResolver = options.Resolver;
                            // The 19 must equal the number of values written below. A mismatch
                            // shifts every later value for the reader.
                            writer.WriteArrayHeader(19);
                            // DrawingId and EntityHandle lead the array, ahead of CircuitDeviceId
                            // at index 2. Deserialize reads the same first two positions into
                            // those same properties before reaching the id.
                            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.DrawingId, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.EntityHandle, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.CircuitDeviceId, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Serialize(ref writer, value.DeviceTypeId, options);
                            // Sequence, IsOrigin and IsEol at 4 to 6 are written straight to the
                            // writer, bypassing the resolver. Write(int) picks the shortest
                            // MessagePack integer form for the value, for example one byte for 5,
                            // and Write(bool) writes a single true or false byte.
                            writer.Write(value.Sequence);
                            writer.Write(value.IsOrigin);
                            writer.Write(value.IsEol);
                            // CircuitId at 7 is a plain Guid, like DrawingId, CircuitDeviceId and
                            // DeviceId. Only the Nullable<Guid> positions such as LimitId and
                            // TypeId that follow can be written as nil.
                            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.CircuitId, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Serialize(ref writer, value.LimitId, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Serialize(ref writer, value.TypeId, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.DeviceId, options);
                            // MasterSequence at 11 uses the same direct int write as Sequence, so
                            // Deserialize must read it with ReadInt32 at the same position.
                            writer.Write(value.MasterSequence);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Serialize(ref writer, value.OverrideLength, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Serialize(ref writer, value.PrevLength, options);
                            // Only positions are stored, never property names. Renaming a property
                            // therefore leaves stored data readable, while moving a write line
                            // changes what every later index means.
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Serialize(ref writer, value.OverideAddress, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Address, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Serialize(ref writer, value.BranchNo, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Serialize(ref writer, value.BranchCircuitDeviceId, options);
                            // BranchNoLocked is the nineteenth value, index 18, which completes
                            // the count announced in the header.
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Serialize(ref writer, value.BranchNoLocked, options);
                        }

                        /// <summary>
                        /// Reads the 19-element device array by position. Missing trailing elements
                        /// keep constructor defaults, and extra elements are skipped.
                        /// </summary>
                        public global::jalnenex.MessagePack.Models.CircuitDevice Deserialize(ref MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            // A nil element stands for a null device. It is consumed here and the
                            // method returns before any depth change.
                            if (reader.TryReadNil())
                            {
                                return null;
                            }

                            // When this reader is called from an enclosing formatter, the levels
                            // add up, so a device nested inside other objects moves Depth closer
                            // to the configured limit.
                            options.Security.DepthStep(ref reader);
                            var formatterResolver = options.Resolver;
                            var length = reader.ReadArrayHeader();
                            var ____result = new global::jalnenex.MessagePack.Models.CircuitDevice();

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
                                        ____result.CircuitDeviceId = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                                        break;
                                    case 3:
                                        ____result.DeviceTypeId = formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Deserialize(ref reader, options);
                                        break;
                                    case 4:
                                        // ReadInt32 and ReadBoolean at positions 4 to 6 mirror the
                                        // direct writes. A nil at these positions throws, whereas
                                        // the Nullable positions accept nil.
                                        ____result.Sequence = reader.ReadInt32();
                                        break;
                                    case 5:
                                        ____result.IsOrigin = reader.ReadBoolean();
                                        break;
                                    case 6:
                                        ____result.IsEol = reader.ReadBoolean();
                                        break;
                                    case 7:
                                        ____result.CircuitId = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                                        break;
                                    case 8:
                                        ____result.LimitId = formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Deserialize(ref reader, options);
                                        break;
                                    case 9:
                                        ____result.TypeId = formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Deserialize(ref reader, options);
                                        break;
                                    case 10:
                                        ____result.DeviceId = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                                        break;
                                    case 11:
                                        ____result.MasterSequence = reader.ReadInt32();
                                        break;
                                    case 12:
                                        ____result.OverrideLength = formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Deserialize(ref reader, options);
                                        break;
                                    case 13:
                                        ____result.PrevLength = formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Deserialize(ref reader, options);
                                        break;
                                    case 14:
                                        ____result.OverideAddress = formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Deserialize(ref reader, options);
                                        break;
                                    case 15:
                                        ____result.Address = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    case 16:
                                        ____result.BranchNo = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                                        break;
                                    case 17:
                                        ____result.BranchCircuitDeviceId = formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Deserialize(ref reader, options);
                                        break;
                                    case 18:
                                        ____result.BranchNoLocked = formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Deserialize(ref reader, options);
                                        break;
                                    default:
                                        // Positions beyond 18 are discarded whole, which keeps the
                                        // reader aligned for the next value in the stream.
                                        reader.Skip();
                                        break;
                                }
                            }

                            // Restores Depth to its value on entry.
                            reader.Depth--;
                            return ____result;
                        }

                    }

                    /// <summary>
                    /// Formatter for per-type limits on a circuit, stored as a ten-element array.
                    /// CircuitId is at 0, TypeId at 1, LimitId at 2, then the quantity values,
                    /// LimitTemplateId, AddressStartOverride, the two visibility and lock flags and UnitLoadLimit.
                    /// </summary>
                    internal sealed class CircuitLimitFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.CircuitLimit>
                    {

                        /// <summary>
                        /// Writes nil for a null limit. Otherwise it writes the ten values in the
                        /// order listed on the class, all through the resolver's formatters with no
                        /// direct primitive writes.
                        /// </summary>
                        public void Serialize(ref MessagePackWriter writer, global::jalnenex.MessagePack.Models.CircuitLimit value, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            if (value == null)
                            {
                                writer.WriteNil();
                                return;
                            }

                            var formatterResolver = options.Resolver;
                            // The 10 must match the ten writes that follow. New fields belong
                            // after UnitLoadLimit at index 9.
                            writer.WriteArrayHeader(10);
                            // CircuitId at 0 and LimitId at 2 are plain Guids while TypeId between
                            // them is nullable, so of these three identifiers only index 1 can be
                            // written as nil.
                            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.CircuitId, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Serialize(ref writer, value.TypeId, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.LimitId, options);
                            // QuantityLimit and QuantityThreshhold sit next to each other at 3 and
                            // 4. Both are nullable, so either can be absent without affecting the
                            // other.
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Serialize(ref writer, value.QuantityLimit, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Serialize(ref writer, value.QuantityThreshhold, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Serialize(ref writer, value.LimitTemplateId, options);
                            // AddressStartOverride at 6 is a Nullable<int> written through the
                            // resolver rather than with a direct int write, which is what allows
                            // it to be stored as nil.
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Serialize(ref writer, value.AddressStartOverride, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Serialize(ref writer, value.IsHidden, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Serialize(ref writer, value.IsLocked, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Serialize(ref writer, value.UnitLoadLimit, options);
                        }

                        /// <summary>
                        /// Reads the ten-element limit array by position. Missing trailing
                        /// elements keep constructor defaults, and extra elements are skipped.
                        /// </summary>
                        public global::jalnenex.MessagePack.Models.CircuitLimit Deserialize(ref MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            // Mirrors Serialize's null check, so a null CircuitLimit written as
                            // nil reads back as null.
                            if (reader.TryReadNil())
                            {
                                return null;
                            }

                            options.Security.DepthStep(ref reader);
                            var formatterResolver = options.Resolver;
                            // Example: a stored array of length 9 ends at IsLocked, so
                            // UnitLoadLimit at index 9 keeps its constructor value.
                            var length = reader.ReadArrayHeader();
                            var ____result = new global::jalnenex.MessagePack.Models.CircuitLimit();

                            for (int i = 0; i < length; i++)
                            {
                                switch (i)
                                {
                                    case 0:
                                        ____result.CircuitId = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                                        break;
                                    case 1:
                                        ____result.TypeId = formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Deserialize(ref reader, options);
                                        break;
                                    case 2:
                                        ____result.LimitId = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                                        break;
                                    case 3:
                                        ____result.QuantityLimit = formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Deserialize(ref reader, options);
                                        break;
                                    case 4:
                                        ____result.QuantityThreshhold = formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Deserialize(ref reader, options);
                                        break;
                                    case 5:
                                        ____result.LimitTemplateId = formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Deserialize(ref reader, options);
                                        break;
                                    case 6:
                                        ____result.AddressStartOverride = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                                        break;
                                    case 7:
                                        ____result.IsHidden = formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Deserialize(ref reader, options);
                                        break;
                                    case 8:
                                        ____result.IsLocked = formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Deserialize(ref reader, options);
                                        break;
                                    case 9:
                                        ____result.UnitLoadLimit = formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Deserialize(ref reader, options);
                                        break;
                                    default:
                                        reader.Skip();
                                        break;
                                }
                            }

                            // Balances the DepthStep at the start of this method.
                            reader.Depth--;
                            return ____result;
                        }

                    }

                    /// <summary>
                    /// Formatter for a limit that belongs to a circuit template, stored as a
                    /// seven-element array. The elements are CircuitTemplateId, TypeId,
                    /// LimitTemplateId, QuantityLimit, QuantityThreshhold, AddressStartOverride and UnitLoadLimit.
                    /// </summary>
                    internal sealed class CircuitLimitTemplateFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.CircuitLimitTemplate>
                    {

                        /// <summary>
                        /// Writes nil for a null template limit. Otherwise it writes the seven
                        /// values by position, all through the resolver.
                        /// </summary>
                        public void Serialize(ref MessagePackWriter writer, global::jalnenex.MessagePack.Models.CircuitLimitTemplate value, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            if (value == null)
                            {
                                writer.WriteNil();
                                return;
                            }

                            var formatterResolver = options.Resolver;
                            // The 7 must match the seven writes below.
                            writer.WriteArrayHeader(7);
                            // CircuitTemplateId and LimitTemplateId are plain Guids at 0 and 2,
                            // with a nullable TypeId between them. This is the same plain,
                            // nullable, plain pattern that CircuitLimitFormatter uses at its
                            // positions 0 to 2.
                            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.CircuitTemplateId, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Serialize(ref writer, value.TypeId, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.LimitTemplateId, options);
                            // QuantityLimit and QuantityThreshhold share indices 3 and 4 with the
                            // CircuitLimit layout. AddressStartOverride moves to 5 and
                            // UnitLoadLimit to 6, because LimitTemplateId sits at 2 and the two
                            // flags are absent, so the two array shapes are not interchangeable.
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Serialize(ref writer, value.QuantityLimit, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Serialize(ref writer, value.QuantityThreshhold, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Serialize(ref writer, value.AddressStartOverride, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Serialize(ref writer, value.UnitLoadLimit, options);
                        }

                        /// <summary>
                        /// Reads the seven-element template limit array by position. Missing trailing
                        /// elements keep defaults, and extra elements are skipped.
                        /// </summary>
                        public global::jalnenex.MessagePack.Models.CircuitLimitTemplate Deserialize(ref MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            // A nil element yields null before any depth change.
                            if (reader.TryReadNil())
                            {
                                return null;
                            }

                            options.Security.DepthStep(ref reader);
                            var formatterResolver = options.Resolver;
                            // Example: a length of 5 fills positions 0 to 4, leaving
                            // AddressStartOverride and UnitLoadLimit at their constructor values.
                            var length = reader.ReadArrayHeader();
                            var ____result = new global::jalnenex.MessagePack.Models.CircuitLimitTemplate();

                            for (int i = 0; i < length; i++)
                            {
                                switch (i)
                                {
                                    case 0:
                                        ____result.CircuitTemplateId = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                                        break;
                                    case 1:
                                        ____result.TypeId = formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Deserialize(ref reader, options);
                                        break;
                                    case 2:
                                        ____result.LimitTemplateId = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                                        break;
                                    case 3:
                                        ____result.QuantityLimit = formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Deserialize(ref reader, options);
                                        break;
                                    case 4:
                                        ____result.QuantityThreshhold = formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Deserialize(ref reader, options);
                                        break;
                                    case 5:
                                        ____result.AddressStartOverride = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                                        break;
                                    case 6:
                                        ____result.UnitLoadLimit = formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Deserialize(ref reader, options);
                                        break;
                                    default:
                                        reader.Skip();
                                        break;
                                }
                            }

                            // Balances the DepthStep at the start of this method.
                            reader.Depth--;
                            return ____result;
                        }
                    }

                    internal sealed partial class CircuitTemplateFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.CircuitTemplate>
                    {

                        /// <summary>
                        /// Writes a CircuitTemplate as a 41-element array. Indices 0 to 22 hold the
                        /// same fields and types as a Circuit. From index 23 the layout is
                        /// CircuitTemplateGroupId, ClassGuid, UseSubPointAddressing,
                        /// MainCircuitTypeId, CircuitCategoryId, DefaultLayer, DefaultColorIndex,
                        /// the four power-limited fields, pnl_LoopTypeId at index 34, then the battery,
                        /// warning-voltage, branch-length, channel and line-style fields to index 40.
                        /// </summary>
                        public void Serialize(ref MessagePackWriter writer, global::jalnenex.MessagePack.Models.CircuitTemplate value, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            // Null is written as one nil element, so a template stored inside an
                            // enclosing array still takes exactly one position there.
                            if (value == null)
                            {
                                writer.WriteNil();
                                return;
                            }

                            // All values below are encoded by formatters from this resolver,
                            // including strings and nullables. The exceptions are
                            // GenerateCircuitReport and ReportOrder, which use direct writer
                            // calls.
                            var formatterResolver = options.Resolver;
                            // The 41 must equal the count of values written below. Any change to
                            // the writes needs the same change here, and the read side must use
                            // matching positions.
                            writer.WriteArrayHeader(41);
                            // Index 0 holds the template's own Guid, in the position where a
                            // Circuit array holds CircuitId, which keeps the leading positions of
                            // the two layouts aligned.
                            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.CircuitTemplateId, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.CircuitName, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.CircuitLabel, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Serialize(ref writer, value.CableId, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Serialize(ref writer, value.CircuitLimit, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Serialize(ref writer, value.ClassId, options);
                            formatterResolver.GetFormatterWithVerify<decimal>().Serialize(ref writer, value.CurrentLimit, options);
                            formatterResolver.GetFormatterWithVerify<decimal>().Serialize(ref writer, value.Voltage, options);
                            formatterResolver.GetFormatterWithVerify<decimal>().Serialize(ref writer, value.Watts, options);
                            // GenerateCircuitReport at 9 is a direct bool write, so it is always
                            // true or false on the wire and never nil. That matches how
                            // CircuitFormatter reads index 9 of its own layout with ReadBoolean.
                            writer.Write(value.GenerateCircuitReport);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Panel, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Building, options);
                            // ReportOrder at 12 is a direct int write that uses the shortest
                            // integer form for its value.
                            writer.Write(value.ReportOrder);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Serialize(ref writer, value.IncludeInDeviceScheduleReport, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Serialize(ref writer, value.IncludeInDecibelLossReport, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Serialize(ref writer, value.TTapWirefill, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Serialize(ref writer, value.MaxCircuitLength, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Serialize(ref writer, value.MinVoltage, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Serialize(ref writer, value.CurrentThreshhold, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Serialize(ref writer, value.WattThreshhold, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Serialize(ref writer, value.LockAddresses, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Serialize(ref writer, value.ShowEOL, options);
                            // EOLValueString at 22 is the last value in the stretch whose
                            // positions and types match the Circuit layout.
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.EOLValueString, options);
                            // CircuitTemplateGroupId at 23 is a plain Guid, whereas a Circuit
                            // array holds Guid? CircuitTemplateId at 23. A reader must therefore
                            // know which of the two layouts it has before interpreting this
                            // position.
                            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.CircuitTemplateGroupId, options);
                            // ClassGuid comes at 24 here but at 27 in a Circuit array, another
                            // place where the two layouts diverge after index 22.
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Serialize(ref writer, value.ClassGuid, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Serialize(ref writer, value.UseSubPointAddressing, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Serialize(ref writer, value.MainCircuitTypeId, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Serialize(ref writer, value.CircuitCategoryId, options);
                            // DefaultLayer and DefaultColorIndex sit at 28 and 29 here, four
                            // places earlier than in a Circuit array, where they are at 32 and 33.
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.DefaultLayer, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Serialize(ref writer, value.DefaultColorIndex, options);
                            // The four power-limited values at 30 to 33 appear in the same order
                            // as at indices 34 to 37 of a Circuit array, only shifted four places
                            // earlier.
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Serialize(ref writer, value.UsePowerLimitedCurrent, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Serialize(ref writer, value.PowerLimitedCurrent, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Serialize(ref writer, value.PowerLimitedStandbyCurrent, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Serialize(ref writer, value.UsePowerLimitedStandbyCurrent, options);
                            // pnl_LoopTypeId is index 34. Appending further fields at the end
                            // keeps existing positions stable for stored templates.
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Serialize(ref writer, value.pnl_LoopTypeId, options);
                            // The battery multipliers at 35 and 36 and WarnVoltage at 37 follow
                            // the same order as indices 38 to 40 of a Circuit array, three
                            // positions earlier, because pnl_LoopTypeId takes index 34.
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<double>>().Serialize(ref writer, value.BatteryStandbyMultiplier, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<double>>().Serialize(ref writer, value.BatteryAlarmMultiplier, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Serialize(ref writer, value.WarnVoltage, options);
                            // MaxBranchLength is a Nullable<double> at 38, while the Circuit value
                            // MaxCircuitLength at 16 is a Nullable<decimal>. The two length values
                            // therefore go through different formatters.
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<double>>().Serialize(ref writer, value.MaxBranchLength, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ChannelCaps, options);
                            // CircuitLinesStyle is the forty-first write, index 40, which is what
                            // makes the header count of 41 correct. A field appended after it
                            // needs the header raised to 42 in the same change.
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Serialize(ref writer, value.CircuitLinesStyle, options);
                        }
                    }
                }
            }
        }
    }
}
