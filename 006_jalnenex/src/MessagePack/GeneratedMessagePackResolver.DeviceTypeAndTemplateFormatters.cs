#pragma warning disable 618
#pragma warning disable 612
#pragma warning disable 414
#pragma warning disable 219
#pragma warning disable 168

namespace MessagePack {

    internal partial class GeneratedMessagePackResolver : global::MessagePack.IFormatterResolver
    {
        internal partial class jalnenex {
            internal partial class MessagePack {
                internal partial class Models {
        /// <summary>
        /// Path:Models, Name:DeviceType.cs
        /// </summary>
        internal sealed class DeviceTypeFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.DeviceType>
        {
            /// <summary>
            /// Writes value as a 47-element MessagePack array, or as a single nil when value is
            /// null. Element i carries the property that case i in Deserialize reads. Reordering,
            /// inserting or removing a line here without the same change below shifts every later
            /// slot, and existing payloads then decode into the wrong properties. A new property
            /// can be appended only at the end, with the header count raised, because Deserialize's
            /// default case skips positions it doesn't know.
            /// </summary>
            public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::jalnenex.MessagePack.Models.DeviceType value, global::MessagePack.MessagePackSerializerOptions options)
            {
                
                // A null reference becomes nil instead of an array, and TryReadNil in Deserialize
                // maps nil back to null. Null therefore round-trips without any property being
                // read.
                if (value == null) 
                {
                    writer.WriteNil();
                    // Returning here means no array header is written, so the caller's stream
                    // gains exactly one token for a null DeviceType.
                    return;
                }
                
                // The resolver is read once and reused for every property lookup.
                // GetFormatterWithVerify throws if the resolver can't supply a formatter for a
                // property's type. A resolver lacking, for example, Nullable<Guid> support
                // therefore fails partway through, after the header and the earlier elements are
                // already in the writer.
                var formatterResolver = options.Resolver;
                // The count 47 must equal the number of element writes that follow. If the header
                // said 47 but only 46 elements were written, a reader would take whatever comes
                // next in the stream as slot 46 and misparse from there.
                writer.WriteArrayHeader(47);
                // Slots 0 and 1 hold non-nullable Guids. An unset Guid is written as Guid.Empty
                // rather than nil, so a reader can't tell an unset identifier from an empty one in
                // these two slots.
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Guid>(formatterResolver).Serialize(ref writer, value.DeviceTypeId, options);
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Guid>(formatterResolver).Serialize(ref writer, value.DeviceId, options);
                // Strings go through the resolver's string formatter, so a null Name still
                // occupies slot 2 and every later slot keeps its number.
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<string>(formatterResolver).Serialize(ref writer, value.Name, options);
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<string>(formatterResolver).Serialize(ref writer, value.Description, options);
                // TypeId at slot 4 is the first nullable slot. A null value is handed to the
                // resolver's Nullable<Guid> formatter rather than left out, so the slot is still
                // written and later positions don't shift.
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>(formatterResolver).Serialize(ref writer, value.TypeId, options);
                // Slots 5 to 7 are plain decimals and so always carry a number. A DeviceType read
                // from an array of 5 or fewer elements gets 0m for ReqdQuantity.
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<decimal>(formatterResolver).Serialize(ref writer, value.ReqdQuantity, options);
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<decimal>(formatterResolver).Serialize(ref writer, value.ReqdStandbyCurrent, options);
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<decimal>(formatterResolver).Serialize(ref writer, value.ReqdAlarmCurrent, options);
                // ShowLabel at slot 8 bypasses the resolver and is written directly as a
                // MessagePack true or false. Case 8 reads it back with ReadBoolean, so this slot
                // and that case must stay non-nullable together.
                writer.Write(value.ShowLabel);
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<string>(formatterResolver).Serialize(ref writer, value.LabelFormat, options);
                // Slots 10 to 19 are a run of ten nullable decimals. For example, CAX, CAY and CAZ
                // occupy 14, 15 and 16. Because they share one formatter type, only their order
                // here tells them apart on the wire.
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<decimal>>(formatterResolver).Serialize(ref writer, value.ReqWatts, options);
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<decimal>>(formatterResolver).Serialize(ref writer, value.Candelas, options);
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<decimal>>(formatterResolver).Serialize(ref writer, value.Temp, options);
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<decimal>>(formatterResolver).Serialize(ref writer, value.Decibels, options);
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<decimal>>(formatterResolver).Serialize(ref writer, value.CAX, options);
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<decimal>>(formatterResolver).Serialize(ref writer, value.CAY, options);
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<decimal>>(formatterResolver).Serialize(ref writer, value.CAZ, options);
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<decimal>>(formatterResolver).Serialize(ref writer, value.DBDisp, options);
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<decimal>>(formatterResolver).Serialize(ref writer, value.DBDist, options);
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<decimal>>(formatterResolver).Serialize(ref writer, value.Area, options);
                // WattString and CandelaString take slots 20 and 21. They are written as separate
                // strings, independent of the nullable decimals earlier in the array.
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<string>(formatterResolver).Serialize(ref writer, value.WattString, options);
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<string>(formatterResolver).Serialize(ref writer, value.CandelaString, options);
                // ReqdBatteryCurrent at slot 22 is a non-nullable decimal that sits apart from the
                // other required currents at 6 and 7. Its position, not its name, ties it to case
                // 22.
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<decimal>(formatterResolver).Serialize(ref writer, value.ReqdBatteryCurrent, options);
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>(formatterResolver).Serialize(ref writer, value.MainCircuitTypeId, options);
                // Slots 24 to 26 are nullable ints. VoltageTypeId here at 25 is an int, while
                // VoltageTypeGuid at 37 is a Nullable<Guid>. They are two distinct slots with
                // distinct formatters.
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<int>>(formatterResolver).Serialize(ref writer, value.CircuitIndex, options);
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<int>>(formatterResolver).Serialize(ref writer, value.VoltageTypeId, options);
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<int>>(formatterResolver).Serialize(ref writer, value.CircuitGroup, options);
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<string>(formatterResolver).Serialize(ref writer, value.CircuitSubGroup, options);
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<string>(formatterResolver).Serialize(ref writer, value.CircuitDescription, options);
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<decimal>>(formatterResolver).Serialize(ref writer, value.PassthroughCurrent, options);
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<decimal>>(formatterResolver).Serialize(ref writer, value.Voltage, options);
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<decimal>>(formatterResolver).Serialize(ref writer, value.MinVoltage, options);
                // MaxQtyPerCircuit at slot 32 is the last slot whose property
                // DeviceTypeTemplateFormatter also writes one position earlier, at 31.
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<int>>(formatterResolver).Serialize(ref writer, value.MaxQtyPerCircuit, options);
                // DeviceTypeTemplateId at slot 33 is nullable in this layout.
                // DeviceTypeTemplateFormatter writes its own DeviceTypeTemplateId as a
                // non-nullable Guid at slot 0.
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>(formatterResolver).Serialize(ref writer, value.DeviceTypeTemplateId, options);
                // EntityHandle at 34, DrawingId at 35 and AssemblyConfigurationId at 36 have no
                // counterpart in DeviceTypeTemplateFormatter. Here the two layouts stop differing
                // by a single position.
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<string>(formatterResolver).Serialize(ref writer, value.EntityHandle, options);
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>(formatterResolver).Serialize(ref writer, value.DrawingId, options);
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>(formatterResolver).Serialize(ref writer, value.AssemblyConfigurationId, options);
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>(formatterResolver).Serialize(ref writer, value.VoltageTypeGuid, options);
                // IsHidden and IsLocked at 38 and 39 exist only in this layout. From
                // UseDeviceBatteryCurrentValues at 40 onward, the remaining seven properties match
                // the template's slots 34 to 40 by name and type, six positions later.
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<bool>>(formatterResolver).Serialize(ref writer, value.IsHidden, options);
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<bool>>(formatterResolver).Serialize(ref writer, value.IsLocked, options);
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<bool>>(formatterResolver).Serialize(ref writer, value.UseDeviceBatteryCurrentValues, options);
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<bool>>(formatterResolver).Serialize(ref writer, value.UseSubPointAddressing, options);
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<decimal>>(formatterResolver).Serialize(ref writer, value.AdditionalCurrentAlarm, options);
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<decimal>>(formatterResolver).Serialize(ref writer, value.AdditionalCurrentStandby, options);
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<decimal>>(formatterResolver).Serialize(ref writer, value.AdditionalWatts, options);
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<bool>>(formatterResolver).Serialize(ref writer, value.ResetCircuitVoltage, options);
                // Slot 46 is the 47th element and matches the header. A new property would go
                // after this line, with the header raised to 48 and a case 47 added in
                // Deserialize.
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<bool>>(formatterResolver).Serialize(ref writer, value.UseStandbyCurrentForVoltageCalcs, options);
            }

            /// <summary>
            /// Rebuilds a DeviceType by position and accepts arrays of any length. Missing trailing
            /// slots keep their type defaults, and surplus slots are skipped. For example, a
            /// 50-element array fills all 47 properties and skips elements 47 to 49. A 3-element
            /// array sets DeviceTypeId, DeviceId and Name and leaves TypeId null, ReqdQuantity 0m
            /// and ShowLabel false. After the nil check, only an array is accepted, and
            /// ReadArrayHeader throws on any other token.
            /// </summary>
            public global::jalnenex.MessagePack.Models.DeviceType Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
            {
                // Nil is consumed and turned into null before DepthStep runs, so a null DeviceType
                // leaves reader.Depth unchanged and needs no matching decrement.
                if (reader.TryReadNil())
                {
                    return null;
                }

                // DepthStep raises reader.Depth and throws once it passes the limit set in
                // options.Security, which bounds recursion through nested formatters. The
                // decrement just before the return restores the depth. Any new return path between
                // here and there must also decrement, or callers will see a depth that is one too
                // high.
                options.Security.DepthStep(ref reader);
                var formatterResolver = options.Resolver;
                // length comes from the payload, not from the 47 that Serialize writes. The loop
                // below is driven entirely by what the stream declares.
                var length = reader.ReadArrayHeader();
                // Each property is staged in a local set to its type's default, so a slot missing
                // from a short array still leaves a defined value. That is Guid.Empty for the two
                // Guid slots, null for strings and nullables, 0m for plain decimals and false for
                // ShowLabel.
                var __DeviceTypeId__ = default(global::System.Guid);
                var __DeviceId__ = default(global::System.Guid);
                var __Name__ = default(string);
                var __Description__ = default(string);
                // TypeId starts as null rather than Guid.Empty because its type is Nullable<Guid>.
                // An array of 4 or fewer elements therefore yields a null TypeId.
                var __TypeId__ = default(global::System.Nullable<global::System.Guid>);
                var __ReqdQuantity__ = default(decimal);
                var __ReqdStandbyCurrent__ = default(decimal);
                var __ReqdAlarmCurrent__ = default(decimal);
                // ShowLabel's local is a plain bool, so an array that ends before slot 8 yields
                // false rather than an unknown state.
                var __ShowLabel__ = default(bool);
                var __LabelFormat__ = default(string);
                var __ReqWatts__ = default(global::System.Nullable<decimal>);
                var __Candelas__ = default(global::System.Nullable<decimal>);
                var __Temp__ = default(global::System.Nullable<decimal>);
                var __Decibels__ = default(global::System.Nullable<decimal>);
                var __CAX__ = default(global::System.Nullable<decimal>);
                var __CAY__ = default(global::System.Nullable<decimal>);
                var __CAZ__ = default(global::System.Nullable<decimal>);
                var __DBDisp__ = default(global::System.Nullable<decimal>);
                var __DBDist__ = default(global::System.Nullable<decimal>);
                var __Area__ = default(global::System.Nullable<decimal>);
                var __WattString__ = default(string);
                var __CandelaString__ = default(string);
                // ReqdBatteryCurrent's local is a plain decimal. An array of 22 or fewer elements
                // gives 0m here, even though most neighbouring slots would come back null.
                var __ReqdBatteryCurrent__ = default(decimal);
                var __MainCircuitTypeId__ = default(global::System.Nullable<global::System.Guid>);
                var __CircuitIndex__ = default(global::System.Nullable<int>);
                var __VoltageTypeId__ = default(global::System.Nullable<int>);
                var __CircuitGroup__ = default(global::System.Nullable<int>);
                var __CircuitSubGroup__ = default(string);
                var __CircuitDescription__ = default(string);
                var __PassthroughCurrent__ = default(global::System.Nullable<decimal>);
                var __Voltage__ = default(global::System.Nullable<decimal>);
                var __MinVoltage__ = default(global::System.Nullable<decimal>);
                var __MaxQtyPerCircuit__ = default(global::System.Nullable<int>);
                // DeviceTypeTemplateId is staged as Nullable<Guid> and starts at null, matching
                // the nullable write at slot 33.
                var __DeviceTypeTemplateId__ = default(global::System.Nullable<global::System.Guid>);
                var __EntityHandle__ = default(string);
                var __DrawingId__ = default(global::System.Nullable<global::System.Guid>);
                var __AssemblyConfigurationId__ = default(global::System.Nullable<global::System.Guid>);
                var __VoltageTypeGuid__ = default(global::System.Nullable<global::System.Guid>);
                var __IsHidden__ = default(global::System.Nullable<bool>);
                var __IsLocked__ = default(global::System.Nullable<bool>);
                var __UseDeviceBatteryCurrentValues__ = default(global::System.Nullable<bool>);
                var __UseSubPointAddressing__ = default(global::System.Nullable<bool>);
                var __AdditionalCurrentAlarm__ = default(global::System.Nullable<decimal>);
                var __AdditionalCurrentStandby__ = default(global::System.Nullable<decimal>);
                var __AdditionalWatts__ = default(global::System.Nullable<decimal>);
                var __ResetCircuitVoltage__ = default(global::System.Nullable<bool>);
                var __UseStandbyCurrentForVoltageCalcs__ = default(global::System.Nullable<bool>);

                // i is the element's position in the array and serves as the property key. Each
                // iteration must consume exactly one element, whether through a formatter,
                // ReadBoolean or Skip, or every later position falls out of step.
                for (int i = 0; i < length; i++)
                {
                    // The switch maps positions to locals in the same order that Serialize writes
                    // them. Swapping cases 14 and 15 would throw no exception but would exchange
                    // CAX and CAY, because both are Nullable<decimal>.
                    switch (i)
                    {
                        // Slot 0 is read with the resolver's Guid formatter. Any token that
                        // formatter can't turn into a Guid makes the call throw before the object
                        // exists.
                        case 0:
                            __DeviceTypeId__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Guid>(formatterResolver).Deserialize(ref reader, options);
                            // continue moves to the next iteration. Because the switch is the loop
                            // body's only statement, break would behave the same.
                            continue;
                        case 1:
                            __DeviceId__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Guid>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 2:
                            __Name__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<string>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 3:
                            __Description__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<string>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 4:
                            __TypeId__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 5:
                            __ReqdQuantity__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<decimal>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 6:
                            __ReqdStandbyCurrent__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<decimal>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 7:
                            __ReqdAlarmCurrent__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<decimal>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 8:
                            // Case 8 reads the bool inline to mirror the direct writer.Write in
                            // Serialize. ReadBoolean expects a true or false token at this
                            // position, and unlike the Nullable<bool> slots from 38 onward it has
                            // no null to return.
                            __ShowLabel__ = reader.ReadBoolean();
                            continue;
                        case 9:
                            __LabelFormat__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<string>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 10:
                            __ReqWatts__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<decimal>>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 11:
                            __Candelas__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<decimal>>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 12:
                            __Temp__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<decimal>>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 13:
                            __Decibels__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<decimal>>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 14:
                            // Cases 14 to 16 fill CAX, CAY and CAZ in that order. All three use
                            // the same formatter type, so only the case numbers keep them apart.
                            __CAX__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<decimal>>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 15:
                            __CAY__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<decimal>>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 16:
                            __CAZ__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<decimal>>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 17:
                            __DBDisp__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<decimal>>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 18:
                            __DBDist__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<decimal>>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 19:
                            __Area__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<decimal>>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 20:
                            __WattString__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<string>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 21:
                            __CandelaString__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<string>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 22:
                            // Case 22 uses the plain decimal formatter, matching the non-nullable
                            // slot that Serialize writes at this position.
                            __ReqdBatteryCurrent__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<decimal>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 23:
                            __MainCircuitTypeId__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 24:
                            __CircuitIndex__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<int>>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 25:
                            __VoltageTypeId__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<int>>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 26:
                            __CircuitGroup__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<int>>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 27:
                            __CircuitSubGroup__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<string>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 28:
                            __CircuitDescription__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<string>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 29:
                            __PassthroughCurrent__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<decimal>>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 30:
                            __Voltage__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<decimal>>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 31:
                            __MinVoltage__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<decimal>>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 32:
                            __MaxQtyPerCircuit__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<int>>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 33:
                            // Case 33 reads DeviceTypeTemplateId through the Nullable<Guid>
                            // formatter, the same formatter type Serialize used for this slot. A
                            // null written there therefore comes back as null, not Guid.Empty.
                            __DeviceTypeTemplateId__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 34:
                            __EntityHandle__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<string>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 35:
                            __DrawingId__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 36:
                            __AssemblyConfigurationId__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 37:
                            __VoltageTypeGuid__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 38:
                            // Cases 38 to 46 all use Nullable<bool>. Each of those properties has
                            // three states, true, false or null, unlike ShowLabel at case 8.
                            __IsHidden__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<bool>>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 39:
                            __IsLocked__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<bool>>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 40:
                            __UseDeviceBatteryCurrentValues__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<bool>>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 41:
                            __UseSubPointAddressing__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<bool>>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 42:
                            __AdditionalCurrentAlarm__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<decimal>>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 43:
                            __AdditionalCurrentStandby__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<decimal>>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 44:
                            __AdditionalWatts__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<decimal>>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 45:
                            __ResetCircuitVoltage__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<bool>>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 46:
                            // Case 46 is the highest known position and matches the 47th element
                            // written by Serialize.
                            __UseStandbyCurrentForVoltageCalcs__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<bool>>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        // Positions 47 and above land here. Skip consumes the whole element,
                        // including any nested array or map, so the next iteration starts on the
                        // next sibling.
                        default:
                            reader.Skip();
                            continue;
                    }
                }

                // The object is created only after the whole array has been read. If a formatter
                // throws partway through, no half-filled DeviceType reaches the caller. The type
                // needs an accessible parameterless constructor and settable properties.
                var __result__ = new global::jalnenex.MessagePack.Models.DeviceType();
                // Every local is copied whether or not its slot was present. A missing slot
                // therefore replaces any value set by the constructor or a property initializer
                // with the type default.
                __result__.DeviceTypeId = __DeviceTypeId__;
                __result__.DeviceId = __DeviceId__;
                __result__.Name = __Name__;
                __result__.Description = __Description__;
                __result__.TypeId = __TypeId__;
                __result__.ReqdQuantity = __ReqdQuantity__;
                __result__.ReqdStandbyCurrent = __ReqdStandbyCurrent__;
                __result__.ReqdAlarmCurrent = __ReqdAlarmCurrent__;
                __result__.ShowLabel = __ShowLabel__;
                __result__.LabelFormat = __LabelFormat__;
                __result__.ReqWatts = __ReqWatts__;
                __result__.Candelas = __Candelas__;
                __result__.Temp = __Temp__;
                __result__.Decibels = __Decibels__;
                __result__.CAX = __CAX__;
                __result__.CAY = __CAY__;
                __result__.CAZ = __CAZ__;
                __result__.DBDisp = __DBDisp__;
                __result__.DBDist = __DBDist__;
                __result__.Area = __Area__;
                __result__.WattString = __WattString__;
                __result__.CandelaString = __CandelaString__;
                __result__.ReqdBatteryCurrent = __ReqdBatteryCurrent__;
                __result__.MainCircuitTypeId = __MainCircuitTypeId__;
                __result__.CircuitIndex = __CircuitIndex__;
                __result__.VoltageTypeId = __VoltageTypeId__;
                __result__.CircuitGroup = __CircuitGroup__;
                __result__.CircuitSubGroup = __CircuitSubGroup__;
                __result__.CircuitDescription = __CircuitDescription__;
                __result__.PassthroughCurrent = __PassthroughCurrent__;
                __result__.Voltage = __Voltage__;
                __result__.MinVoltage = __MinVoltage__;
                __result__.MaxQtyPerCircuit = __MaxQtyPerCircuit__;
                __result__.DeviceTypeTemplateId = __DeviceTypeTemplateId__;
                __result__.EntityHandle = __EntityHandle__;
                __result__.DrawingId = __DrawingId__;
                __result__.AssemblyConfigurationId = __AssemblyConfigurationId__;
                __result__.VoltageTypeGuid = __VoltageTypeGuid__;
                __result__.IsHidden = __IsHidden__;
                __result__.IsLocked = __IsLocked__;
                __result__.UseDeviceBatteryCurrentValues = __UseDeviceBatteryCurrentValues__;
                __result__.UseSubPointAddressing = __UseSubPointAddressing__;
                __result__.AdditionalCurrentAlarm = __AdditionalCurrentAlarm__;
                __result__.AdditionalCurrentStandby = __AdditionalCurrentStandby__;
                __result__.AdditionalWatts = __AdditionalWatts__;
                __result__.ResetCircuitVoltage = __ResetCircuitVoltage__;
                __result__.UseStandbyCurrentForVoltageCalcs = __UseStandbyCurrentForVoltageCalcs__;
                // Undoes the DepthStep above, returning reader.Depth to its value on entry so that
                // parent and sibling formatters see the correct depth.
                reader.Depth--;
                return __result__;
            }
        }

        /// <summary>
        /// Path:Models, Name:DeviceTypeTemplate.cs
        /// </summary>
        internal sealed class DeviceTypeTemplateFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.DeviceTypeTemplate>
        {
            /// <summary>
            /// Writes a DeviceTypeTemplate as a 41-element array, or as nil when value is null,
            /// using the same one-element-per-property scheme as DeviceTypeFormatter but with its
            /// own numbering. DeviceTypeTemplateId is a non-nullable Guid at slot 0, and Name is at
            /// slot 1, one position earlier than in DeviceType. The write order here and the case
            /// numbers in Deserialize below define this type's layout.
            /// </summary>
            public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::jalnenex.MessagePack.Models.DeviceTypeTemplate value, global::MessagePack.MessagePackSerializerOptions options)
            {
                
                // Nil stands in for a null template. Deserialize's TryReadNil turns it back into
                // null without touching depth.
                if (value == null) 
                {
                    writer.WriteNil();
                    return;
                }
                
                // The resolver is fetched once and reused. A missing formatter for any property
                // type makes GetFormatterWithVerify throw after earlier elements have been
                // written.
                var formatterResolver = options.Resolver;
                // 41 must equal the number of element writes below, which cover slots 0 to 40.
                writer.WriteArrayHeader(41);
                // Slot 0 is a plain Guid, so a template with an unset id is written as Guid.Empty
                // rather than nil.
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Guid>(formatterResolver).Serialize(ref writer, value.DeviceTypeTemplateId, options);
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<string>(formatterResolver).Serialize(ref writer, value.Name, options);
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<string>(formatterResolver).Serialize(ref writer, value.Description, options);
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>(formatterResolver).Serialize(ref writer, value.TypeId, options);
                // ReqdQuantity, ReqdStandbyCurrent and ReqdAlarmCurrent take slots 4 to 6 as
                // non-nullable decimals, one position lower than in DeviceType.
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<decimal>(formatterResolver).Serialize(ref writer, value.ReqdQuantity, options);
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<decimal>(formatterResolver).Serialize(ref writer, value.ReqdStandbyCurrent, options);
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<decimal>(formatterResolver).Serialize(ref writer, value.ReqdAlarmCurrent, options);
                // ShowLabel sits at slot 7 here, versus 8 in DeviceType, and is still written
                // directly as a bool without the resolver.
                writer.Write(value.ShowLabel);
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<string>(formatterResolver).Serialize(ref writer, value.LabelFormat, options);
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<decimal>>(formatterResolver).Serialize(ref writer, value.ReqWatts, options);
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<decimal>>(formatterResolver).Serialize(ref writer, value.Candelas, options);
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<decimal>>(formatterResolver).Serialize(ref writer, value.Temp, options);
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<decimal>>(formatterResolver).Serialize(ref writer, value.Decibels, options);
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<decimal>>(formatterResolver).Serialize(ref writer, value.CAX, options);
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<decimal>>(formatterResolver).Serialize(ref writer, value.CAY, options);
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<decimal>>(formatterResolver).Serialize(ref writer, value.CAZ, options);
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<decimal>>(formatterResolver).Serialize(ref writer, value.DBDisp, options);
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<decimal>>(formatterResolver).Serialize(ref writer, value.DBDist, options);
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<decimal>>(formatterResolver).Serialize(ref writer, value.Area, options);
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<string>(formatterResolver).Serialize(ref writer, value.WattString, options);
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<string>(formatterResolver).Serialize(ref writer, value.CandelaString, options);
                // ReqdBatteryCurrent is a plain decimal at slot 21, one position lower than its
                // DeviceType slot 22.
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<decimal>(formatterResolver).Serialize(ref writer, value.ReqdBatteryCurrent, options);
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>(formatterResolver).Serialize(ref writer, value.MainCircuitTypeId, options);
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<int>>(formatterResolver).Serialize(ref writer, value.CircuitIndex, options);
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<int>>(formatterResolver).Serialize(ref writer, value.VoltageTypeId, options);
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<int>>(formatterResolver).Serialize(ref writer, value.CircuitGroup, options);
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<string>(formatterResolver).Serialize(ref writer, value.CircuitSubGroup, options);
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<string>(formatterResolver).Serialize(ref writer, value.CircuitDescription, options);
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<decimal>>(formatterResolver).Serialize(ref writer, value.PassthroughCurrent, options);
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<decimal>>(formatterResolver).Serialize(ref writer, value.Voltage, options);
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<decimal>>(formatterResolver).Serialize(ref writer, value.MinVoltage, options);
                // MaxQtyPerCircuit at slot 31 is the last property that matches DeviceType's
                // layout at a one-position offset.
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<int>>(formatterResolver).Serialize(ref writer, value.MaxQtyPerCircuit, options);
                // DeviceTypeTemplateGroupId at 32 exists only in this layout and occupies the slot
                // where DeviceType has MaxQtyPerCircuit. VoltageTypeGuid follows at 33.
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>(formatterResolver).Serialize(ref writer, value.DeviceTypeTemplateGroupId, options);
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>(formatterResolver).Serialize(ref writer, value.VoltageTypeGuid, options);
                // From here to the end, the properties match DeviceType's slots 40 to 46 by name
                // and type, shifted down by six.
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<bool>>(formatterResolver).Serialize(ref writer, value.UseDeviceBatteryCurrentValues, options);
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<bool>>(formatterResolver).Serialize(ref writer, value.UseSubPointAddressing, options);
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<decimal>>(formatterResolver).Serialize(ref writer, value.AdditionalCurrentAlarm, options);
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<decimal>>(formatterResolver).Serialize(ref writer, value.AdditionalCurrentStandby, options);
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<decimal>>(formatterResolver).Serialize(ref writer, value.AdditionalWatts, options);
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<bool>>(formatterResolver).Serialize(ref writer, value.ResetCircuitVoltage, options);
                // Slot 40 closes the 41-element array. To extend the layout, append after this
                // line, raise the header to 42 and add a case 41.
                global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<bool>>(formatterResolver).Serialize(ref writer, value.UseStandbyCurrentForVoltageCalcs, options);
            }

            /// <summary>
            /// Reads a DeviceTypeTemplate by position with known slots 0 to 40, in the same way as
            /// DeviceTypeFormatter.Deserialize. For example, a 45-element array fills every
            /// property and skips elements 41 to 44. A 1-element array sets only
            /// DeviceTypeTemplateId and leaves ShowLabel false and ReqdQuantity 0m. A DeviceType
            /// payload would be misread here, because its slot 1 holds DeviceId, which this
            /// formatter reads as Name.
            /// </summary>
            public global::jalnenex.MessagePack.Models.DeviceTypeTemplate Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
            {
                // As in DeviceTypeFormatter, nil returns null before any change to depth.
                if (reader.TryReadNil())
                {
                    return null;
                }

                // DepthStep is paired with the decrement before the return, and it throws once the
                // configured maximum depth is exceeded.
                options.Security.DepthStep(ref reader);
                var formatterResolver = options.Resolver;
                // length comes from the payload. An array shorter than 41 leaves the remaining
                // properties at their defaults.
                var length = reader.ReadArrayHeader();
                // DeviceTypeTemplateId starts as Guid.Empty. An empty array skips the loop
                // entirely and yields a template whose id is Guid.Empty and whose other properties
                // all hold defaults.
                var __DeviceTypeTemplateId__ = default(global::System.Guid);
                var __Name__ = default(string);
                var __Description__ = default(string);
                var __TypeId__ = default(global::System.Nullable<global::System.Guid>);
                var __ReqdQuantity__ = default(decimal);
                var __ReqdStandbyCurrent__ = default(decimal);
                var __ReqdAlarmCurrent__ = default(decimal);
                // ShowLabel starts false and stays false when the array ends before slot 7.
                var __ShowLabel__ = default(bool);
                var __LabelFormat__ = default(string);
                var __ReqWatts__ = default(global::System.Nullable<decimal>);
                var __Candelas__ = default(global::System.Nullable<decimal>);
                var __Temp__ = default(global::System.Nullable<decimal>);
                var __Decibels__ = default(global::System.Nullable<decimal>);
                var __CAX__ = default(global::System.Nullable<decimal>);
                var __CAY__ = default(global::System.Nullable<decimal>);
                var __CAZ__ = default(global::System.Nullable<decimal>);
                var __DBDisp__ = default(global::System.Nullable<decimal>);
                var __DBDist__ = default(global::System.Nullable<decimal>);
                var __Area__ = default(global::System.Nullable<decimal>);
                var __WattString__ = default(string);
                var __CandelaString__ = default(string);
                // ReqdBatteryCurrent starts at 0m and keeps that value for arrays of 21 or fewer
                // elements.
                var __ReqdBatteryCurrent__ = default(decimal);
                var __MainCircuitTypeId__ = default(global::System.Nullable<global::System.Guid>);
                var __CircuitIndex__ = default(global::System.Nullable<int>);
                var __VoltageTypeId__ = default(global::System.Nullable<int>);
                var __CircuitGroup__ = default(global::System.Nullable<int>);
                var __CircuitSubGroup__ = default(string);
                var __CircuitDescription__ = default(string);
                var __PassthroughCurrent__ = default(global::System.Nullable<decimal>);
                var __Voltage__ = default(global::System.Nullable<decimal>);
                var __MinVoltage__ = default(global::System.Nullable<decimal>);
                var __MaxQtyPerCircuit__ = default(global::System.Nullable<int>);
                // DeviceTypeTemplateGroupId has no DeviceType equivalent. It starts null and stays
                // null when slot 32 is absent.
                var __DeviceTypeTemplateGroupId__ = default(global::System.Nullable<global::System.Guid>);
                var __VoltageTypeGuid__ = default(global::System.Nullable<global::System.Guid>);
                var __UseDeviceBatteryCurrentValues__ = default(global::System.Nullable<bool>);
                var __UseSubPointAddressing__ = default(global::System.Nullable<bool>);
                var __AdditionalCurrentAlarm__ = default(global::System.Nullable<decimal>);
                var __AdditionalCurrentStandby__ = default(global::System.Nullable<decimal>);
                var __AdditionalWatts__ = default(global::System.Nullable<decimal>);
                var __ResetCircuitVoltage__ = default(global::System.Nullable<bool>);
                var __UseStandbyCurrentForVoltageCalcs__ = default(global::System.Nullable<bool>);

                // Each iteration must consume exactly one element, as in DeviceTypeFormatter. The
                // case numbers here are this layout's slots, not DeviceType's.
                for (int i = 0; i < length; i++)
                {
                    switch (i)
                    {
                        case 0:
                            __DeviceTypeTemplateId__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Guid>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 1:
                            __Name__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<string>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 2:
                            __Description__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<string>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 3:
                            __TypeId__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 4:
                            __ReqdQuantity__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<decimal>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 5:
                            __ReqdStandbyCurrent__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<decimal>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 6:
                            __ReqdAlarmCurrent__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<decimal>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 7:
                            // Case 7 reads the bool inline, matching writer.Write at slot 7 in
                            // Serialize. It expects a true or false token at this position.
                            __ShowLabel__ = reader.ReadBoolean();
                            continue;
                        case 8:
                            __LabelFormat__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<string>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 9:
                            __ReqWatts__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<decimal>>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 10:
                            __Candelas__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<decimal>>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 11:
                            __Temp__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<decimal>>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 12:
                            __Decibels__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<decimal>>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 13:
                            __CAX__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<decimal>>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 14:
                            __CAY__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<decimal>>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 15:
                            __CAZ__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<decimal>>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 16:
                            __DBDisp__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<decimal>>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 17:
                            __DBDist__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<decimal>>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 18:
                            __Area__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<decimal>>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 19:
                            __WattString__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<string>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 20:
                            __CandelaString__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<string>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 21:
                            // Case 21 uses the plain decimal formatter for ReqdBatteryCurrent,
                            // matching the non-nullable write at the same slot.
                            __ReqdBatteryCurrent__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<decimal>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 22:
                            __MainCircuitTypeId__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 23:
                            __CircuitIndex__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<int>>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 24:
                            __VoltageTypeId__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<int>>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 25:
                            __CircuitGroup__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<int>>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 26:
                            __CircuitSubGroup__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<string>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 27:
                            __CircuitDescription__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<string>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 28:
                            __PassthroughCurrent__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<decimal>>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 29:
                            __Voltage__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<decimal>>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 30:
                            __MinVoltage__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<decimal>>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 31:
                            __MaxQtyPerCircuit__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<int>>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 32:
                            // Case 32 fills DeviceTypeTemplateGroupId. The same position in a
                            // DeviceType array holds MaxQtyPerCircuit.
                            __DeviceTypeTemplateGroupId__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 33:
                            __VoltageTypeGuid__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 34:
                            __UseDeviceBatteryCurrentValues__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<bool>>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 35:
                            __UseSubPointAddressing__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<bool>>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 36:
                            __AdditionalCurrentAlarm__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<decimal>>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 37:
                            __AdditionalCurrentStandby__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<decimal>>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 38:
                            __AdditionalWatts__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<decimal>>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 39:
                            __ResetCircuitVoltage__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<bool>>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        case 40:
                            // Case 40 is the highest known position and matches the 41st element
                            // written by Serialize.
                            __UseStandbyCurrentForVoltageCalcs__ = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Nullable<bool>>(formatterResolver).Deserialize(ref reader, options);
                            continue;
                        default:
                            // Skip consumes an unknown element together with anything nested
                            // inside it, keeping later positions aligned.
                            reader.Skip();
                            continue;
                    }
                }

                // The object is built after every element has been read, so an exception in the
                // loop leaves no partly filled template.
                var __result__ = new global::jalnenex.MessagePack.Models.DeviceTypeTemplate();
                // Every local is assigned, so a slot missing from a short array replaces any
                // constructor or initializer value with the type default.
                __result__.DeviceTypeTemplateId = __DeviceTypeTemplateId__;
                __result__.Name = __Name__;
                __result__.Description = __Description__;
                __result__.TypeId = __TypeId__;
                __result__.ReqdQuantity = __ReqdQuantity__;
                __result__.ReqdStandbyCurrent = __ReqdStandbyCurrent__;
                __result__.ReqdAlarmCurrent = __ReqdAlarmCurrent__;
                __result__.ShowLabel = __ShowLabel__;
                __result__.LabelFormat = __LabelFormat__;
                __result__.ReqWatts = __ReqWatts__;
                __result__.Candelas = __Candelas__;
                __result__.Temp = __Temp__;
                __result__.Decibels = __Decibels__;
                __result__.CAX = __CAX__;
                __result__.CAY = __CAY__;
                __result__.CAZ = __CAZ__;
                __result__.DBDisp = __DBDisp__;
                __result__.DBDist = __DBDist__;
                __result__.Area = __Area__;
                __result__.WattString = __WattString__;
                __result__.CandelaString = __CandelaString__;
                __result__.ReqdBatteryCurrent = __ReqdBatteryCurrent__;
                __result__.MainCircuitTypeId = __MainCircuitTypeId__;
                __result__.CircuitIndex = __CircuitIndex__;
                __result__.VoltageTypeId = __VoltageTypeId__;
                __result__.CircuitGroup = __CircuitGroup__;
                __result__.CircuitSubGroup = __CircuitSubGroup__;
                __result__.CircuitDescription = __CircuitDescription__;
                __result__.PassthroughCurrent = __PassthroughCurrent__;
                __result__.Voltage = __Voltage__;
                __result__.MinVoltage = __MinVoltage__;
                __result__.MaxQtyPerCircuit = __MaxQtyPerCircuit__;
                __result__.DeviceTypeTemplateGroupId = __DeviceTypeTemplateGroupId__;
                __result__.VoltageTypeGuid = __VoltageTypeGuid__;
                __result__.UseDeviceBatteryCurrentValues = __UseDeviceBatteryCurrentValues__;
                __result__.UseSubPointAddressing = __UseSubPointAddressing__;
                __result__.AdditionalCurrentAlarm = __AdditionalCurrentAlarm__;
                __result__.AdditionalCurrentStandby = __AdditionalCurrentStandby__;
                __result__.AdditionalWatts = __AdditionalWatts__;
                __result__.ResetCircuitVoltage = __ResetCircuitVoltage__;
                __result__.UseStandbyCurrentForVoltageCalcs = __UseStandbyCurrentForVoltageCalcs__;
                // Restores reader.Depth to its value on entry, balancing the DepthStep earlier in
                // this method.
                reader.Depth--;
                return __result__;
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
