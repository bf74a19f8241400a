#pragma warning disable 618
#pragma warning disable 612
#pragma warning disable 414
#pragma warning disable 219
#pragma warning disable 168
#pragma warning disable CS8605 // Unboxing a possibly null value.
#pragma warning disable CS8604 // Possible null reference argument for parameter
#pragma warning disable CS8632

namespace MessagePack
{
    using System;
    using System.Buffers;
    using MessagePack;

    #nullable disable

    internal partial class GeneratedMessagePackResolver : global::MessagePack.IFormatterResolver
    {
        internal partial class jalnenex
        {
            internal partial class MessagePack
            {
                internal partial class Models
                {
                    internal sealed partial class CircuitTemplateFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.CircuitTemplate>
                    {
                        /// <summary>
                        /// Reads a template from a MessagePack array in which each field's position
                        /// is its key. Index 0 is the template id and index 40 is CircuitLinesStyle.
                        /// Moving a field to another index changes its meaning in data that has
                        /// already been stored.
                        /// </summary>
                        public global::jalnenex.MessagePack.Models.CircuitTemplate Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            // A nil where the array should be means the whole template is absent.
                            // Null is returned before the depth counter is touched or anything
                            // else is read.
                            if (reader.TryReadNil())
                            {
                                return null;
                            }

                            // Raises reader.Depth by one and throws once it passes the maximum
                            // object-graph depth set in the security options, which caps how
                            // deeply nested input can recurse through formatters. The matching
                            // decrement after the loop must stay, or objects read later beside
                            // this one would count as nested deeper than they are.
                            options.Security.DepthStep(ref reader);
                            // The resolver from the options serves the formatter lookups below, so
                            // a caller that passes a different resolver changes how each property
                            // type is read.
                            var formatterResolver = options.Resolver;
                            // Throws if the next element is not an array, for example a map with
                            // string keys. The length from the data, not the number of known
                            // fields, bounds the loop. A 3-element array sets only
                            // CircuitTemplateId, CircuitName and CircuitLabel and leaves every
                            // other property as the constructor left it.
                            var length = reader.ReadArrayHeader();
                            // The instance is created before any field is read and filled in
                            // place, so each property is assigned as soon as its element has been
                            // consumed.
                            var ____result = new global::jalnenex.MessagePack.Models.CircuitTemplate();

                            // Each pass must consume exactly one array element. If a case read
                            // more or fewer values, every later index would be paired with the
                            // wrong element and the reader would end up misaligned for the data
                            // that follows this object.
                            for (int i = 0; i < length; i++)
                            {
                                // The continue statements inside this switch apply to the
                                // enclosing for loop and move on to the next element.
                                switch (i)
                                {
                                    case 0:
                                        // GetFormatterWithVerify throws when the resolver has no
                                        // formatter for the requested type, instead of returning
                                        // null, so an unsupported property type fails here at read
                                        // time.
                                        ____result.CircuitTemplateId = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                                        continue;
                                    case 1:
                                        // The string formatter reads a nil element as a null
                                        // string, so CircuitName and CircuitLabel can come back as
                                        // null rather than empty.
                                        ____result.CircuitName = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 2:
                                        ____result.CircuitLabel = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 3:
                                        // The nullable formatter turns a nil element into null.
                                        // CableId can therefore be absent, unlike
                                        // CircuitTemplateId at index 0, whose type has no null
                                        // state.
                                        ____result.CableId = formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Deserialize(ref reader, options);
                                        continue;
                                    case 4:
                                        // CircuitLimit is an optional decimal, while CurrentLimit,
                                        // Voltage and Watts at indexes 6 to 8 are plain decimals
                                        // that always hold a number.
                                        ____result.CircuitLimit = formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Deserialize(ref reader, options);
                                        continue;
                                    case 5:
                                        // ClassId is an optional int read through the resolver,
                                        // whereas ReportOrder at index 12 is a plain int read
                                        // directly from the reader.
                                        ____result.ClassId = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                                        continue;
                                    case 6:
                                        // The formatter type requested in each case follows the
                                        // property's declared type, so changing a property between
                                        // decimal and decimal? means changing its case here as
                                        // well.
                                        ____result.CurrentLimit = formatterResolver.GetFormatterWithVerify<decimal>().Deserialize(ref reader, options);
                                        continue;
                                    case 7:
                                        ____result.Voltage = formatterResolver.GetFormatterWithVerify<decimal>().Deserialize(ref reader, options);
                                        continue;
                                    case 8:
                                        ____result.Watts = formatterResolver.GetFormatterWithVerify<decimal>().Deserialize(ref reader, options);
                                        continue;
                                    case 9:
                                        // Read straight from the reader without a formatter.
                                        // ReadBoolean throws if the element is anything other than
                                        // a MessagePack true or false, including nil.
                                        ____result.GenerateCircuitReport = reader.ReadBoolean();
                                        continue;
                                    case 10:
                                        ____result.Panel = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 11:
                                        ____result.Building = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 12:
                                        // ReadInt32 accepts any MessagePack integer encoding and
                                        // throws an OverflowException when the stored value does
                                        // not fit in 32 bits, for example 3000000000.
                                        ____result.ReportOrder = reader.ReadInt32();
                                        continue;
                                    case 13:
                                        // Nullable booleans go through the resolver rather than
                                        // ReadBoolean so that a nil element becomes null instead
                                        // of an error. The same holds for every bool? case that
                                        // follows.
                                        ____result.IncludeInDeviceScheduleReport = formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Deserialize(ref reader, options);
                                        continue;
                                    case 14:
                                        ____result.IncludeInDecibelLossReport = formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Deserialize(ref reader, options);
                                        continue;
                                    case 15:
                                        ____result.TTapWirefill = formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Deserialize(ref reader, options);
                                        continue;
                                    case 16:
                                        // Indexes 16 to 19 are all optional decimals, so any of
                                        // them may be nil in the data and null on the model.
                                        ____result.MaxCircuitLength = formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Deserialize(ref reader, options);
                                        continue;
                                    case 17:
                                        ____result.MinVoltage = formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Deserialize(ref reader, options);
                                        continue;
                                    case 18:
                                        ____result.CurrentThreshhold = formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Deserialize(ref reader, options);
                                        continue;
                                    case 19:
                                        ____result.WattThreshhold = formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Deserialize(ref reader, options);
                                        continue;
                                    case 20:
                                        ____result.LockAddresses = formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Deserialize(ref reader, options);
                                        continue;
                                    case 21:
                                        ____result.ShowEOL = formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Deserialize(ref reader, options);
                                        continue;
                                    case 22:
                                        // EOLValueString is kept as text and read as is, with no
                                        // parsing into a number at this point.
                                        ____result.EOLValueString = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 23:
                                        // CircuitTemplateGroupId is a plain Guid here. The same
                                        // property name sits at index 0 in CircuitTemplateGroup
                                        // and at index 2 in CircuitTemplateDevice, because each
                                        // formatter keeps its own numbering.
                                        ____result.CircuitTemplateGroupId = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                                        continue;
                                    case 24:
                                        // ClassGuid is an optional Guid, separate from the
                                        // optional int ClassId at index 5. Both are read
                                        // independently, and nothing here checks that they agree.
                                        ____result.ClassGuid = formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Deserialize(ref reader, options);
                                        continue;
                                    case 25:
                                        ____result.UseSubPointAddressing = formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Deserialize(ref reader, options);
                                        continue;
                                    case 26:
                                        // MainCircuitTypeId and CircuitCategoryId at indexes 26
                                        // and 27 are optional Guids, so a nil at either position
                                        // yields null.
                                        ____result.MainCircuitTypeId = formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Deserialize(ref reader, options);
                                        continue;
                                    case 27:
                                        ____result.CircuitCategoryId = formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Deserialize(ref reader, options);
                                        continue;
                                    case 28:
                                        ____result.DefaultLayer = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 29:
                                        // DefaultColorIndex is an optional int. A nil keeps it
                                        // null, while any number is taken as stored, with no range
                                        // check.
                                        ____result.DefaultColorIndex = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                                        continue;
                                    case 30:
                                        ____result.UsePowerLimitedCurrent = formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Deserialize(ref reader, options);
                                        continue;
                                    case 31:
                                        // PowerLimitedCurrent and its flag UsePowerLimitedCurrent
                                        // sit at indexes 31 and 30. The standby pair at 32 and 33
                                        // is stored in the reverse order, value first and flag
                                        // second.
                                        ____result.PowerLimitedCurrent = formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Deserialize(ref reader, options);
                                        continue;
                                    case 32:
                                        ____result.PowerLimitedStandbyCurrent = formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Deserialize(ref reader, options);
                                        continue;
                                    case 33:
                                        ____result.UsePowerLimitedStandbyCurrent = formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Deserialize(ref reader, options);
                                        continue;
                                    case 34:
                                        ____result.pnl_LoopTypeId = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                                        continue;
                                    case 35:
                                        // BatteryStandbyMultiplier, BatteryAlarmMultiplier and
                                        // MaxBranchLength are optional doubles, while the other
                                        // measures in this array are decimals. Each case requests
                                        // the formatter that matches its own property type.
                                        ____result.BatteryStandbyMultiplier = formatterResolver.GetFormatterWithVerify<global::System.Nullable<double>>().Deserialize(ref reader, options);
                                        continue;
                                    case 36:
                                        ____result.BatteryAlarmMultiplier = formatterResolver.GetFormatterWithVerify<global::System.Nullable<double>>().Deserialize(ref reader, options);
                                        continue;
                                    case 37:
                                        ____result.WarnVoltage = formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Deserialize(ref reader, options);
                                        continue;
                                    case 38:
                                        ____result.MaxBranchLength = formatterResolver.GetFormatterWithVerify<global::System.Nullable<double>>().Deserialize(ref reader, options);
                                        continue;
                                    case 39:
                                        // ChannelCaps is read as plain text. A nil element leaves
                                        // it null.
                                        ____result.ChannelCaps = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 40:
                                        ____result.CircuitLinesStyle = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                                        continue;
                                    default:
                                        // Any element past index 40 is skipped whole, including
                                        // nested arrays or maps. A 43-element array still loads,
                                        // with indexes 41 and 42 ignored.
                                        reader.Skip();
                                        continue;
                                }
                            }

                            // Balances the DepthStep call at the start, so the caller's depth is
                            // back to its earlier value once this object is done.
                            reader.Depth--;
                            return ____result;
                        }
                    }

                    /// <summary>
                    /// Maps CircuitTemplateDevice to a three-element array holding
                    /// CircuitTemplateDeviceId, DeviceId and CircuitTemplateGroupId at indexes 0 to
                    /// 2, all plain Guids.
                    /// </summary>
                    internal sealed class CircuitTemplateDeviceFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.CircuitTemplateDevice>
                    {

                        /// <summary>
                        /// Writes the entry as a positional array whose order must match the case
                        /// numbers in Deserialize below. Swapping two lines here would silently
                        /// swap the two Guids on reading.
                        /// </summary>
                        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::jalnenex.MessagePack.Models.CircuitTemplateDevice value, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            // A null object becomes a single nil, which Deserialize turns back
                            // into null through TryReadNil.
                            if (value == null)
                            {
                                writer.WriteNil();
                                return;
                            }

                            var formatterResolver = options.Resolver;
                            // The header count must equal the number of values written after it. A
                            // count of 3 followed by only two values would make a reader take the
                            // next object's first value as this object's third field.
                            writer.WriteArrayHeader(3);
                            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.CircuitTemplateDeviceId, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.DeviceId, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.CircuitTemplateGroupId, options);
                        }

                        /// <summary>
                        /// Reads the Guids back by position. A two-element array leaves
                        /// CircuitTemplateGroupId as the constructor set it, because the instance
                        /// is created before the loop.
                        /// </summary>
                        public global::jalnenex.MessagePack.Models.CircuitTemplateDevice Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            if (reader.TryReadNil())
                            {
                                return null;
                            }

                            // Same depth handling as the template reader: one step up here, and
                            // one step down just before the return.
                            options.Security.DepthStep(ref reader);
                            var formatterResolver = options.Resolver;
                            var length = reader.ReadArrayHeader();
                            var ____result = new global::jalnenex.MessagePack.Models.CircuitTemplateDevice();

                            // The loop runs once per element in the data, so an empty array
                            // returns a new object with no properties assigned.
                            for (int i = 0; i < length; i++)
                            {
                                switch (i)
                                {
                                    case 0:
                                        ____result.CircuitTemplateDeviceId = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                                        continue;
                                    case 1:
                                        ____result.DeviceId = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                                        continue;
                                    case 2:
                                        ____result.CircuitTemplateGroupId = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                                        continue;
                                    default:
                                        // Elements after index 2 are skipped, so a four-element
                                        // array still yields an entry built from its first three
                                        // values.
                                        reader.Skip();
                                        continue;
                                }
                            }

                            // Restores the depth raised by DepthStep once all elements have been
                            // consumed.
                            reader.Depth--;
                            return ____result;
                        }
                    }

                    /// <summary>
                    /// Round-trips CircuitTemplateGroup as four elements: a Guid followed by three
                    /// strings.
                    /// </summary>
                    internal sealed class CircuitTemplateGroupFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.CircuitTemplateGroup>
                    {

                        /// <summary>
                        /// Emits the group as a positional array. The values written here and the
                        /// cases in Deserialize must keep the same order.
                        /// </summary>
                        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::jalnenex.MessagePack.Models.CircuitTemplateGroup value, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            if (value == null)
                            {
                                // A null group is a single nil rather than an empty array, so it
                                // reads back as null and not as an object with default fields.
                                writer.WriteNil();
                                return;
                            }

                            var formatterResolver = options.Resolver;
                            // Four values follow: CircuitTemplateGroupId, TemplateName,
                            // SelectionGroup and PartsList, matching cases 0 to 3 of Deserialize.
                            writer.WriteArrayHeader(4);
                            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.CircuitTemplateGroupId, options);
                            // The string formatter writes nil for a null string, so a null
                            // TemplateName reads back as null rather than an empty string.
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.TemplateName, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.SelectionGroup, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.PartsList, options);
                        }

                        /// <summary>
                        /// Fills a new group field by field as elements arrive, using the same
                        /// positional layout as Serialize above.
                        /// </summary>
                        public global::jalnenex.MessagePack.Models.CircuitTemplateGroup Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            if (reader.TryReadNil())
                            {
                                return null;
                            }

                            options.Security.DepthStep(ref reader);
                            var formatterResolver = options.Resolver;
                            // A one-element array gives a group with only CircuitTemplateGroupId
                            // read. The three strings keep whatever the constructor gave them.
                            var length = reader.ReadArrayHeader();
                            var ____result = new global::jalnenex.MessagePack.Models.CircuitTemplateGroup();

                            for (int i = 0; i < length; i++)
                            {
                                switch (i)
                                {
                                    case 0:
                                        ____result.CircuitTemplateGroupId = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                                        continue;
                                    case 1:
                                        ____result.TemplateName = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 2:
                                        ____result.SelectionGroup = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 3:
                                        ____result.PartsList = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    default:
                                        // Unknown trailing elements are stepped over with Skip,
                                        // which consumes a complete value even when it is a nested
                                        // array or map.
                                        reader.Skip();
                                        continue;
                                }
                            }

                            // Lowers the depth raised at entry before handing back the group.
                            reader.Depth--;
                            return ____result;
                        }
                    }

                    /// <summary>
                    /// Stores ConduitTable as five elements. InnerDiameterIn is the only numeric
                    /// field and is nullable, so it may appear as nil.
                    /// </summary>
                    internal sealed class ConduitTableFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.ConduitTable>
                    {

                        /// <summary>
                        /// Writes the conduit as a positional array in the order that cases 0 to 4
                        /// of Deserialize expect.
                        /// </summary>
                        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::jalnenex.MessagePack.Models.ConduitTable value, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            if (value == null)
                            {
                                writer.WriteNil();
                                return;
                            }

                            var formatterResolver = options.Resolver;
                            // Five values follow: ConduitId, Size, InnerDiameterIn, Name and
                            // Description.
                            writer.WriteArrayHeader(5);
                            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.ConduitId, options);
                            // Size is written as text, not as a number, and is read back with the
                            // string formatter at index 1.
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Size, options);
                            // A null InnerDiameterIn is written as nil and read back as null by
                            // the same nullable decimal formatter.
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Serialize(ref writer, value.InnerDiameterIn, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Name, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Description, options);
                        }

                        /// <summary>
                        /// Reads the five fields back by position. Any of them missing from a short
                        /// array is left as the constructor set it.
                        /// </summary>
                        public global::jalnenex.MessagePack.Models.ConduitTable Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            if (reader.TryReadNil())
                            {
                                return null;
                            }

                            options.Security.DepthStep(ref reader);
                            var formatterResolver = options.Resolver;
                            // ReadArrayHeader throws if the element is a map rather than an array,
                            // so only the positional layout written above can be read here.
                            var length = reader.ReadArrayHeader();
                            var ____result = new global::jalnenex.MessagePack.Models.ConduitTable();

                            for (int i = 0; i < length; i++)
                            {
                                switch (i)
                                {
                                    case 0:
                                        ____result.ConduitId = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                                        continue;
                                    case 1:
                                        ____result.Size = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 2:
                                        ____result.InnerDiameterIn = formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Deserialize(ref reader, options);
                                        continue;
                                    case 3:
                                        ____result.Name = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 4:
                                        ____result.Description = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    default:
                                        // Extra elements beyond Description are consumed and
                                        // discarded, keeping the reader aligned for whatever
                                        // follows this object.
                                        reader.Skip();
                                        continue;
                                }
                            }

                            // Matches the DepthStep at entry.
                            reader.Depth--;
                            return ____result;
                        }
                    }

                    /// <summary>
                    /// Stores CustomPropertiesTable as six elements. IsAttribute is a plain bool
                    /// handled directly by the writer and reader, so it never appears as nil.
                    /// </summary>
                    internal sealed class CustomPropertiesTableFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.CustomPropertiesTable>
                    {

                        /// <summary>
                        /// Writes the property row as a positional array. The value order must stay
                        /// in step with the cases in Deserialize.
                        /// </summary>
                        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::jalnenex.MessagePack.Models.CustomPropertiesTable value, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            if (value == null)
                            {
                                writer.WriteNil();
                                return;
                            }

                            var formatterResolver = options.Resolver;
                            // Six values follow: DeviceId, CustomPropertyId, CustomPropertyName,
                            // CustomPropertyValue, IsAttribute and LabelOrder, in that order.
                            writer.WriteArrayHeader(6);
                            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.DeviceId, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.CustomPropertyId, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.CustomPropertyName, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.CustomPropertyValue, options);
                            // Written directly as a MessagePack boolean. The matching case 4 reads
                            // it with ReadBoolean, which rejects nil.
                            writer.Write(value.IsAttribute);
                            // LabelOrder is nullable, so a missing order is written as nil and
                            // read back as null, unlike IsAttribute.
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Serialize(ref writer, value.LabelOrder, options);
                        }

                        /// <summary>
                        /// Reads the row back by position into an instance created before the loop.
                        /// </summary>
                        public global::jalnenex.MessagePack.Models.CustomPropertiesTable Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            if (reader.TryReadNil())
                            {
                                return null;
                            }

                            options.Security.DepthStep(ref reader);
                            var formatterResolver = options.Resolver;
                            var length = reader.ReadArrayHeader();
                            var ____result = new global::jalnenex.MessagePack.Models.CustomPropertiesTable();

                            for (int i = 0; i < length; i++)
                            {
                                switch (i)
                                {
                                    case 0:
                                        ____result.DeviceId = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                                        continue;
                                    case 1:
                                        ____result.CustomPropertyId = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                                        continue;
                                    case 2:
                                        ____result.CustomPropertyName = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 3:
                                        ____result.CustomPropertyValue = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 4:
                                        // ReadBoolean here must meet a true or false. A nil at
                                        // index 4 throws instead of leaving IsAttribute at its
                                        // default.
                                        ____result.IsAttribute = reader.ReadBoolean();
                                        continue;
                                    case 5:
                                        ____result.LabelOrder = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                                        continue;
                                    default:
                                        // Elements after LabelOrder are skipped whole.
                                        reader.Skip();
                                        continue;
                                }
                            }

                            // Restores the depth raised on entry.
                            reader.Depth--;
                            return ____result;
                        }
                    }

                    /// <summary>
                    /// Stores DefaultBlockDefinition as ten elements, three of them byte arrays
                    /// written as MessagePack binary values.
                    /// </summary>
                    internal sealed class DefaultBlockDefinitionFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.DefaultBlockDefinition>
                    {

                        /// <summary>
                        /// Writes the block as a positional array. Byte arrays go straight to the
                        /// writer, while the other fields go through formatters from the resolver.
                        /// </summary>
                        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::jalnenex.MessagePack.Models.DefaultBlockDefinition value, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            if (value == null)
                            {
                                writer.WriteNil();
                                return;
                            }

                            var formatterResolver = options.Resolver;
                            // Ten values follow in the order of cases 0 to 9 below, with byte
                            // arrays at indexes 1, 3 and 8.
                            writer.WriteArrayHeader(10);
                            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.BlockId, options);
                            // Writing a byte array produces a binary value, or nil when the array
                            // is null, so a null BlockDefinition reads back as null.
                            writer.Write(value.BlockDefinition);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.BlockName, options);
                            writer.Write(value.BlockImage);
                            // The four bounds MinX, MinY, MaxX and MaxY are optional decimals
                            // written one after another at indexes 4 to 7. Each can be null on its
                            // own.
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Serialize(ref writer, value.MinX, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Serialize(ref writer, value.MinY, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Serialize(ref writer, value.MaxX, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Serialize(ref writer, value.MaxY, options);
                            writer.Write(value.BlockImage_L);
                            // IsCompressed is a nullable bool, so it goes through the resolver and
                            // can be written as nil, unlike the plain bool fields elsewhere.
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Serialize(ref writer, value.IsCompressed, options);
                        }

                        /// <summary>
                        /// Reads the block into locals first and builds the model only after the
                        /// array has been consumed.
                        /// </summary>
                        public global::jalnenex.MessagePack.Models.DefaultBlockDefinition Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            if (reader.TryReadNil())
                            {
                                return null;
                            }

                            options.Security.DepthStep(ref reader);
                            var formatterResolver = options.Resolver;
                            var length = reader.ReadArrayHeader();
                            // Unlike the readers above, every property is assigned from these
                            // locals after the loop. A property whose index lies past the end of a
                            // short array is set to its type's default, not left as the
                            // constructor set it. A 4-element array, for example, leaves MinX
                            // through IsCompressed null.
                            var __BlockId__ = default(global::System.Guid);
                            var __BlockDefinition__ = default(byte[]);
                            var __BlockName__ = default(string);
                            var __BlockImage__ = default(byte[]);
                            var __MinX__ = default(global::System.Nullable<decimal>);
                            var __MinY__ = default(global::System.Nullable<decimal>);
                            var __MaxX__ = default(global::System.Nullable<decimal>);
                            var __MaxY__ = default(global::System.Nullable<decimal>);
                            var __BlockImage_L__ = default(byte[]);
                            var __IsCompressed__ = default(global::System.Nullable<bool>);

                            for (int i = 0; i < length; i++)
                            {
                                switch (i)
                                {
                                    case 0:
                                        __BlockId__ = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                                        continue;
                                    case 1:
                                        // ReadBytes returns null for a nil element. Otherwise
                                        // ToArray copies the sequence into a new array, so the
                                        // model does not share memory with the input buffer.
                                        __BlockDefinition__ = reader.ReadBytes()?.ToArray();
                                        continue;
                                    case 2:
                                        __BlockName__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 3:
                                        // Same null-or-copy handling as BlockDefinition at index
                                        // 1.
                                        __BlockImage__ = reader.ReadBytes()?.ToArray();
                                        continue;
                                    case 4:
                                        __MinX__ = formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Deserialize(ref reader, options);
                                        continue;
                                    case 5:
                                        __MinY__ = formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Deserialize(ref reader, options);
                                        continue;
                                    case 6:
                                        __MaxX__ = formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Deserialize(ref reader, options);
                                        continue;
                                    case 7:
                                        __MaxY__ = formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Deserialize(ref reader, options);
                                        continue;
                                    case 8:
                                        // BlockImage_L gets the same treatment, so each of the
                                        // three byte arrays ends up as its own copy or as null.
                                        __BlockImage_L__ = reader.ReadBytes()?.ToArray();
                                        continue;
                                    case 9:
                                        // IsCompressed is read as an optional bool. A nil leaves
                                        // the local null.
                                        __IsCompressed__ = formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Deserialize(ref reader, options);
                                        continue;
                                    default:
                                        // Elements after index 9 are skipped. Their values never
                                        // reach the model.
                                        reader.Skip();
                                        continue;
                                }
                            }

                            // The instance is created only after every element has been consumed,
                            // so an exception while reading leaves no partly filled object behind.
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
                            // Lowers the depth that DepthStep raised, after the object is
                            // assembled and just before it is returned.
                            reader.Depth--;
                            return ____result;
                        }
                    }

                    /// <summary>
                    /// Stores DeviceDetail as six elements, with a nullable DeviceId first and the
                    /// file content as bytes at index 4.
                    /// </summary>
                    internal sealed class DeviceDetailFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.DeviceDetail>
                    {

                        /// <summary>
                        /// Writes the detail as a positional array whose order matches the cases in
                        /// Deserialize.
                        /// </summary>
                        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::jalnenex.MessagePack.Models.DeviceDetail value, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            if (value == null)
                            {
                                writer.WriteNil();
                                return;
                            }

                            var formatterResolver = options.Resolver;
                            // Six values follow: DeviceId, DetailId, FileName, Title, FileBytes
                            // and FileExtension.
                            writer.WriteArrayHeader(6);
                            // DeviceId uses the nullable Guid formatter, so a detail without a
                            // device is written as nil. DetailId next to it is a plain Guid and
                            // always holds a value.
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Serialize(ref writer, value.DeviceId, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.DetailId, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.FileName, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Title, options);
                            // FileBytes is written as one binary value, or as nil when it is null,
                            // the same handling as the byte arrays of DefaultBlockDefinition.
                            writer.Write(value.FileBytes);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.FileExtension, options);
                        }

                        /// <summary>
                        /// Collects the six fields into locals and assigns them to a new
                        /// DeviceDetail once the array has been read.
                        /// </summary>
                        public global::jalnenex.MessagePack.Models.DeviceDetail Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            if (reader.TryReadNil())
                            {
                                return null;
                            }

                            options.Security.DepthStep(ref reader);
                            var formatterResolver = options.Resolver;
                            var length = reader.ReadArrayHeader();
                            // Locals hold each field until the loop ends, as in
                            // DefaultBlockDefinition's reader. A 5-element array therefore sets
                            // FileExtension to null and DetailId to its type's default.
                            var __DeviceId__ = default(global::System.Nullable<global::System.Guid>);
                            var __DetailId__ = default(global::System.Guid);
                            var __FileName__ = default(string);
                            var __Title__ = default(string);
                            var __FileBytes__ = default(byte[]);
                            var __FileExtension__ = default(string);

                            for (int i = 0; i < length; i++)
                            {
                                switch (i)
                                {
                                    case 0:
                                        // A nil at index 0 leaves DeviceId null, matching the
                                        // nullable formatter used when writing it.
                                        __DeviceId__ = formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Deserialize(ref reader, options);
                                        continue;
                                    case 1:
                                        __DetailId__ = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                                        continue;
                                    case 2:
                                        __FileName__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 3:
                                        __Title__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 4:
                                        // Copies the binary payload out of the input with ToArray,
                                        // so FileBytes does not share memory with the reader's
                                        // buffer.
                                        __FileBytes__ = reader.ReadBytes()?.ToArray();
                                        continue;
                                    case 5:
                                        __FileExtension__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    default:
                                        // Any element after FileExtension is skipped so that the
                                        // reader stays aligned.
                                        reader.Skip();
                                        continue;
                                }
                            }

                            // Built only after the loop, so every property is assigned exactly
                            // once from its local.
                            var ____result = new global::jalnenex.MessagePack.Models.DeviceDetail();
                            ____result.DeviceId = __DeviceId__;
                            ____result.DetailId = __DetailId__;
                            ____result.FileName = __FileName__;
                            ____result.Title = __Title__;
                            ____result.FileBytes = __FileBytes__;
                            ____result.FileExtension = __FileExtension__;
                            // Closes the DepthStep from the start of this method, once the object
                            // is complete.
                            reader.Depth--;
                            return ____result;
                        }
                    }

                }

            }
        }
    }
}

#pragma warning restore 168
#pragma warning restore 219
#pragma warning restore 414
#pragma warning restore 612
#pragma warning restore 618
#pragma warning restore CS8605 // Unboxing a possibly null value.
#pragma warning restore CS8604 // Possible null reference argument for parameter
#pragma warning restore CS8632
