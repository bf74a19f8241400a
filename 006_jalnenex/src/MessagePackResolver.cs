/*
 * Converts model objects to and from MessagePack arrays, with one nested formatter per model type.
 * Each Serialize writes nil for a null object; otherwise it writes an array header and then the
 * properties in a fixed positional order, getting a formatter for each non-primitive property from
 * the resolver carried in the options. Each Deserialize reverses this: nil becomes null, and
 * otherwise array elements are assigned to properties by position, with unknown positions skipped.
 * Each property's position is the wire contract shared by both directions. Deserialize pairs a
 * depth step on entry with a depth decrement on exit so that nesting is bounded by the security
 * options.
 */
using MessagePack;
using MessagePack.Formatters;
using System;

///	<summary>
///	Serialization resolver for user defined types
///	</summary>
internal sealed partial class MessagePackResolver : IFormatterResolver
{
	#region Nested type: FormatterGroups

	internal sealed partial class FormatterGroups
	{
		#region Nested type: ModelFormatterGroup

		internal sealed partial class ModelFormatterGroup
		{
			#region Nested type: ModelFormatters

			internal sealed partial class ModelFormatters
			{
				#region Nested type: ConduitTableFormatter

				// Serialization logic is provided below:
				internal sealed partial class ConduitTableFormatter : IMessagePackFormatter<jalnenex.MessagePack.Models.ConduitTable>
				{
					/// <summary>
					/// Writes a ConduitTable as a five-element array: index 0 ConduitId, 1 Size, 2
					/// InnerDiameterIn, 3 Name, 4 Description. This order must match the case
					/// numbers in Deserialize.
					/// </summary>
					public void Serialize( ref MessagePackWriter writer, jalnenex.MessagePack.Models.ConduitTable value, MessagePackSerializerOptions options )
					{
						// A null object is encoded as a single nil rather than an array, which
						// Deserialize recognises with TryReadNil.
						if ( value == null )
						{
							writer.WriteNil();
							return;
						}
						// The resolver comes from the options, so nested values use the resolver
						// chain the caller configured. GetFormatterWithVerify throws if that
						// resolver has no formatter for the requested type.
						var resolver = options.Resolver;
						// The header count must equal the number of values written below. Writing
						// fewer or more would misalign every element that follows this object in
						// the stream.
						writer.WriteArrayHeader( 5 );
						resolver.GetFormatterWithVerify<System.Guid>().Serialize( ref writer, value.ConduitId, options );
						resolver.GetFormatterWithVerify<string>().Serialize( ref writer, value.Size, options );
						// The nullable decimal goes through its own formatter, so a missing
						// diameter is written as nil instead of a number.
						resolver.GetFormatterWithVerify<decimal?>().Serialize( ref writer, value.InnerDiameterIn, options );
						resolver.GetFormatterWithVerify<string>().Serialize( ref writer, value.Name, options );
						resolver.GetFormatterWithVerify<string>().Serialize( ref writer, value.Description, options );
					}

					/// <summary>
					/// Builds a ConduitTable by position. Properties whose index is beyond the
					/// received array length keep the values set by the parameterless constructor.
					/// For example, a three-element array sets ConduitId, Size and InnerDiameterIn
					/// and leaves Name and Description untouched.
					/// </summary>
					public jalnenex.MessagePack.Models.ConduitTable Deserialize( ref MessagePackReader reader, MessagePackSerializerOptions options )
					{
						// TryReadNil consumes the nil token and returns null before DepthStep
						// runs, so this path needs no matching depth decrement.
						if ( reader.TryReadNil() )
							return null;
						// DepthStep increments the reader's depth and throws once the depth limit
						// in the security options is exceeded. It must be balanced by the
						// decrement before returning.
						options.Security.DepthStep( ref reader );
						var resolver = options.Resolver;
						// ReadArrayHeader throws if the next token is not an array, so a
						// map-encoded payload is rejected here.
						var length = reader.ReadArrayHeader();
						var result = new jalnenex.MessagePack.Models.ConduitTable();
						// Looping over the received length rather than the known field count lets
						// payloads with fewer or more elements still be read.
						for ( int i = 0; i < length; i++ )
						{
							switch ( i )
							{
								case 0:
									result.ConduitId = resolver.GetFormatterWithVerify<System.Guid>().Deserialize( ref reader, options );
									continue;
								case 1:
									result.Size = resolver.GetFormatterWithVerify<string>().Deserialize( ref reader, options );
									continue;
								case 2:
									result.InnerDiameterIn = resolver.GetFormatterWithVerify<decimal?>().Deserialize( ref reader, options );
									continue;
								case 3:
									result.Name = resolver.GetFormatterWithVerify<string>().Deserialize( ref reader, options );
									continue;
								case 4:
									result.Description = resolver.GetFormatterWithVerify<string>().Deserialize( ref reader, options );
									continue;
								default:
									// Elements past the last known index are consumed and
									// discarded, so the reader ends positioned after this array.
									// For example, an eight-element array fills indices 0 to 4 and
									// skips three values. Here break, like continue in the cases
									// above, simply moves on to the next element.
									reader.Skip();
									break;
							}
						}

						// Undoes the DepthStep from entry, so sibling values are measured from the
						// same depth.
						reader.Depth--;
						return result;
					}
				}

				#endregion

				#region Nested type: TemplateDeviceFormatter

				// Serialization logic is provided below:
				internal sealed class TemplateDeviceFormatter : IMessagePackFormatter<jalnenex.MessagePack.Models.TemplateDevice>
				{
					public TemplateDeviceFormatter()
					{
					}

					/// <summary>
					/// Writes a TemplateDevice as a three-element array of Guids: TemplateDeviceId,
					/// DeviceId and TemplateId, in that order.
					/// </summary>
					public void Serialize( ref MessagePackWriter writer, jalnenex.MessagePack.Models.TemplateDevice value, MessagePackSerializerOptions options )
					{
						if ( value == null )
						{
							writer.WriteNil();
							return;
						}
						var resolver = options.Resolver;
						// Three values follow, matching the three Serialize calls. All are
						// non-nullable Guids, so none is ever written as nil.
						writer.WriteArrayHeader( 3 );
						resolver.GetFormatterWithVerify<System.Guid>().Serialize( ref writer, value.TemplateDeviceId, options );
						resolver.GetFormatterWithVerify<System.Guid>().Serialize( ref writer, value.DeviceId, options );
						resolver.GetFormatterWithVerify<System.Guid>().Serialize( ref writer, value.TemplateId, options );
					}

					public jalnenex.MessagePack.Models.TemplateDevice Deserialize( ref MessagePackReader reader, MessagePackSerializerOptions options )
					{
						// Null handling and depth pairing are the same as in the other formatters:
						// nil returns null without touching the depth.
						if ( reader.TryReadNil() )
							return null;
						options.Security.DepthStep( ref reader );
						var resolver = options.Resolver;
						var length = reader.ReadArrayHeader();
						var result = new jalnenex.MessagePack.Models.TemplateDevice();
						// Any element count is accepted. Missing trailing Guids stay at their
						// constructor values, and extra elements are skipped by the default
						// branch.
						for ( int i = 0; i < length; i++ )
						{
							switch ( i )
							{
								case 0:
									result.TemplateDeviceId = resolver.GetFormatterWithVerify<System.Guid>().Deserialize( ref reader, options );
									continue;
								case 1:
									result.DeviceId = resolver.GetFormatterWithVerify<System.Guid>().Deserialize( ref reader, options );
									continue;
								case 2:
									result.TemplateId = resolver.GetFormatterWithVerify<System.Guid>().Deserialize( ref reader, options );
									continue;
								default:
									reader.Skip();
									break;
							}
						}

						// Balances the DepthStep above before the object is returned.
						reader.Depth--;
						return result;
					}
				}

				#endregion

				#region Nested type: ProjectCodeFormatter

				// Serialization logic is provided below:
				internal sealed class ProjectCodeFormatter : IMessagePackFormatter<jalnenex.MessagePack.Models.ProjectCode>
				{
					public ProjectCodeFormatter()
					{
					}

					/// <summary>
					/// Writes a ProjectCode as an eight-element array. The three trailing values
					/// are primitives written directly on the writer rather than through a resolver
					/// formatter.
					/// </summary>
					public void Serialize( ref MessagePackWriter writer, jalnenex.MessagePack.Models.ProjectCode value, MessagePackSerializerOptions options )
					{
						if ( value == null )
						{
							writer.WriteNil();
							return;
						}
						var resolver = options.Resolver;
						writer.WriteArrayHeader( 8 );
						resolver.GetFormatterWithVerify<System.Guid>().Serialize( ref writer, value.ProjectCodeId, options );
						// ProjectId is nullable, so its formatter writes nil when no project is
						// set, while ProjectCodeId is always written as a Guid.
						resolver.GetFormatterWithVerify<Guid?>().Serialize( ref writer, value.ProjectId, options );
						resolver.GetFormatterWithVerify<string>().Serialize( ref writer, value.Category, options );
						resolver.GetFormatterWithVerify<string>().Serialize( ref writer, value.Document, options );
						resolver.GetFormatterWithVerify<string>().Serialize( ref writer, value.Edition, options );
						// The booleans and the int use the writer's primitive overloads.
						// Deserialize reads them back with ReadBoolean and ReadInt32 at indices 5
						// to 7, so these three must stay in this order.
						writer.Write( value.IsAutoAdded );
						writer.Write( value.IsRemovedByUser );
						// Write(int) chooses the smallest MessagePack integer encoding for the
						// value; a SortOrder of 3, for example, takes a single byte.
						writer.Write( value.SortOrder );
					}

					/// <summary>
					/// Reads a ProjectCode by position. A five-element array would leave
					/// IsAutoAdded, IsRemovedByUser and SortOrder at their constructor defaults.
					/// </summary>
					public jalnenex.MessagePack.Models.ProjectCode Deserialize( ref MessagePackReader reader, MessagePackSerializerOptions options )
					{
						if ( reader.TryReadNil() )
							return null;
						options.Security.DepthStep( ref reader );
						var resolver = options.Resolver;
						var length = reader.ReadArrayHeader();
						var result = new jalnenex.MessagePack.Models.ProjectCode();
						for ( int i = 0; i < length; i++ )
						{
							switch ( i )
							{
								case 0:
									result.ProjectCodeId = resolver.GetFormatterWithVerify<System.Guid>().Deserialize( ref reader, options );
									continue;
								case 1:
									result.ProjectId = resolver.GetFormatterWithVerify<Guid?>().Deserialize( ref reader, options );
									continue;
								case 2:
									result.Category = resolver.GetFormatterWithVerify<string>().Deserialize( ref reader, options );
									continue;
								case 3:
									result.Document = resolver.GetFormatterWithVerify<string>().Deserialize( ref reader, options );
									continue;
								case 4:
									result.Edition = resolver.GetFormatterWithVerify<string>().Deserialize( ref reader, options );
									continue;
								case 5:
									// ReadBoolean throws if the element at this position is not a
									// boolean, so a payload with fields in a different order fails
									// here rather than silently mis-assigning.
									result.IsAutoAdded = reader.ReadBoolean();
									continue;
								case 6:
									result.IsRemovedByUser = reader.ReadBoolean();
									continue;
								case 7:
									// ReadInt32 accepts any MessagePack integer encoding whose
									// value fits in 32 bits and throws on values out of that
									// range.
									result.SortOrder = reader.ReadInt32();
									continue;
								default:
									reader.Skip();
									break;
							}
						}

						reader.Depth--;
						return result;
					}
				}

				#endregion

				#region Nested type: LockedAddressFormatter

				// Serialization logic is provided below:
				internal sealed class LockedAddressFormatter : IMessagePackFormatter<jalnenex.MessagePack.Models.LockedAddress>
				{
					public LockedAddressFormatter()
					{
					}

					/// <summary>
					/// Writes a LockedAddress as a six-element array: Id, CircuitId,
					/// CircuitDeviceId, Address, TypeId, Guid. Id and the nullable Guids can be
					/// nil, while Address is written as a plain integer.
					/// </summary>
					public void Serialize( ref MessagePackWriter writer, jalnenex.MessagePack.Models.LockedAddress value, MessagePackSerializerOptions options )
					{
						if ( value == null )
						{
							writer.WriteNil();
							return;
						}
						var resolver = options.Resolver;
						writer.WriteArrayHeader( 6 );
						resolver.GetFormatterWithVerify<int?>().Serialize( ref writer, value.Id, options );
						resolver.GetFormatterWithVerify<Guid>().Serialize( ref writer, value.CircuitId, options );
						resolver.GetFormatterWithVerify<Guid?>().Serialize( ref writer, value.CircuitDeviceId, options );
						// Address uses the writer's own primitive overload and is read back with
						// ReadInt32 at index 3, so it is never nil on the wire.
						writer.Write( value.Address );
						resolver.GetFormatterWithVerify<Guid?>().Serialize( ref writer, value.TypeId, options );
						resolver.GetFormatterWithVerify<System.Guid>().Serialize( ref writer, value.Guid, options );
					}

					/// <summary>
					/// Reads a LockedAddress by position. For example, a four-element array sets Id
					/// through Address and leaves TypeId and Guid at their constructor values.
					/// </summary>
					public jalnenex.MessagePack.Models.LockedAddress Deserialize( ref MessagePackReader reader, MessagePackSerializerOptions options )
					{
						if ( reader.TryReadNil() )
							return null;
						options.Security.DepthStep( ref reader );
						var resolver = options.Resolver;
						var length = reader.ReadArrayHeader();
						var result = new jalnenex.MessagePack.Models.LockedAddress();
						for ( int i = 0; i < length; i++ )
						{
							switch ( i )
							{
								case 0:
									// Id is nullable, so a nil at index 0 yields null rather than
									// zero.
									result.Id = resolver.GetFormatterWithVerify<int?>().Deserialize( ref reader, options );
									continue;
								case 1:
									result.CircuitId = resolver.GetFormatterWithVerify<Guid>().Deserialize( ref reader, options );
									continue;
								case 2:
									result.CircuitDeviceId = resolver.GetFormatterWithVerify<Guid?>().Deserialize( ref reader, options );
									continue;
								case 3:
									result.Address = reader.ReadInt32();
									continue;
								case 4:
									result.TypeId = resolver.GetFormatterWithVerify<Guid?>().Deserialize( ref reader, options );
									continue;
								case 5:
									result.Guid = resolver.GetFormatterWithVerify<System.Guid>().Deserialize( ref reader, options );
									continue;
								default:
									reader.Skip();
									break;
							}
						}

						reader.Depth--;
						return result;
					}
				}

				#endregion

				#region Nested type: CategoryFormatter

				// Serialization logic is provided below:
				internal sealed class CategoryFormatter : IMessagePackFormatter<jalnenex.MessagePack.Models.Category>
				{
					public CategoryFormatter()
					{
					}

					/// <summary>
					/// Writes a Category as a four-element array: the name first, then
					/// CategoryGuid, CategoryId and CategoryReportOrder. The two ints are nullable
					/// and may be written as nil.
					/// </summary>
					public void Serialize( ref MessagePackWriter writer, jalnenex.MessagePack.Models.Category value, MessagePackSerializerOptions options )
					{
						if ( value == null )
						{
							writer.WriteNil();
							return;
						}
						var resolver = options.Resolver;
						writer.WriteArrayHeader( 4 );
						resolver.GetFormatterWithVerify<string>().Serialize( ref writer, value.CategoryName, options );
						resolver.GetFormatterWithVerify<System.Guid>().Serialize( ref writer, value.CategoryGuid, options );
						resolver.GetFormatterWithVerify<int?>().Serialize( ref writer, value.CategoryId, options );
						resolver.GetFormatterWithVerify<int?>().Serialize( ref writer, value.CategoryReportOrder, options );
					}

					/// <summary>
					/// Reads a Category by position. Indices 0 to 3 map to the same order Serialize
					/// writes, and any elements after them are skipped.
					/// </summary>
					public jalnenex.MessagePack.Models.Category Deserialize( ref MessagePackReader reader, MessagePackSerializerOptions options )
					{
						if ( reader.TryReadNil() )
							return null;
						options.Security.DepthStep( ref reader );
						var resolver = options.Resolver;
						var length = reader.ReadArrayHeader();
						var result = new jalnenex.MessagePack.Models.Category();
						for ( int i = 0; i < length; i++ )
						{
							switch ( i )
							{
								case 0:
									result.CategoryName = resolver.GetFormatterWithVerify<string>().Deserialize( ref reader, options );
									continue;
								case 1:
									result.CategoryGuid = resolver.GetFormatterWithVerify<System.Guid>().Deserialize( ref reader, options );
									continue;
								case 2:
									result.CategoryId = resolver.GetFormatterWithVerify<int?>().Deserialize( ref reader, options );
									continue;
								case 3:
									result.CategoryReportOrder = resolver.GetFormatterWithVerify<int?>().Deserialize( ref reader, options );
									continue;
								default:
									reader.Skip();
									break;
							}
						}

						reader.Depth--;
						return result;
					}
				}

				#endregion

				#region Nested type: DeviceTypeFormatter

				// Serialization logic is provided below:
				internal sealed partial class DeviceTypeFormatter : IMessagePackFormatter<jalnenex.MessagePack.Models.DeviceType>
				{
					public DeviceTypeFormatter()
					{
					}

					/// <summary>
					/// Writes a DeviceType as a 47-element array, the widest in this resolver. Each
					/// value's position in the call sequence below is its index in the array.
					/// </summary>
					public void Serialize( ref MessagePackWriter writer, jalnenex.MessagePack.Models.DeviceType value, MessagePackSerializerOptions options )
					{
						if ( value == null )
						{
							writer.WriteNil();
							return;
						}
						var resolver = options.Resolver;
						// 47 equals the number of values written below, from DeviceTypeId at index
						// 0 to UseStandbyCurrentForVoltageCalcs at index 46. Adding or removing a
						// property requires changing this count in step with the writes.
						writer.WriteArrayHeader( 47 );
						resolver.GetFormatterWithVerify<System.Guid>().Serialize( ref writer, value.DeviceTypeId, options );
						resolver.GetFormatterWithVerify<System.Guid>().Serialize( ref writer, value.DeviceId, options );
						resolver.GetFormatterWithVerify<string>().Serialize( ref writer, value.Name, options );
						resolver.GetFormatterWithVerify<string>().Serialize( ref writer, value.Description, options );
						resolver.GetFormatterWithVerify<System.Guid?>().Serialize( ref writer, value.TypeId, options );
						// The non-nullable decimals here always carry a value, whereas the
						// decimal? properties further down can be written as nil.
						resolver.GetFormatterWithVerify<decimal>().Serialize( ref writer, value.ReqdQuantity, options );
						resolver.GetFormatterWithVerify<decimal>().Serialize( ref writer, value.ReqdStandbyCurrent, options );
						resolver.GetFormatterWithVerify<decimal>().Serialize( ref writer, value.ReqdAlarmCurrent, options );
						// ShowLabel is a plain bool written directly at index 8. The later flags,
						// from IsHidden on, are nullable and go through the bool? formatter.
						writer.Write( value.ShowLabel );
						resolver.GetFormatterWithVerify<string>().Serialize( ref writer, value.LabelFormat, options );
						resolver.GetFormatterWithVerify<decimal?>().Serialize( ref writer, value.ReqWatts, options );
						resolver.GetFormatterWithVerify<decimal?>().Serialize( ref writer, value.Candelas, options );
						resolver.GetFormatterWithVerify<decimal?>().Serialize( ref writer, value.Temp, options );
						resolver.GetFormatterWithVerify<decimal?>().Serialize( ref writer, value.Decibels, options );
						resolver.GetFormatterWithVerify<decimal?>().Serialize( ref writer, value.CAX, options );
						resolver.GetFormatterWithVerify<decimal?>().Serialize( ref writer, value.CAY, options );
						resolver.GetFormatterWithVerify<decimal?>().Serialize( ref writer, value.CAZ, options );
						resolver.GetFormatterWithVerify<decimal?>().Serialize( ref writer, value.DBDisp, options );
						resolver.GetFormatterWithVerify<decimal?>().Serialize( ref writer, value.DBDist, options );
						resolver.GetFormatterWithVerify<decimal?>().Serialize( ref writer, value.Area, options );
						resolver.GetFormatterWithVerify<string>().Serialize( ref writer, value.WattString, options );
						resolver.GetFormatterWithVerify<string>().Serialize( ref writer, value.CandelaString, options );
						resolver.GetFormatterWithVerify<decimal>().Serialize( ref writer, value.ReqdBatteryCurrent, options );
						resolver.GetFormatterWithVerify<System.Guid?>().Serialize( ref writer, value.MainCircuitTypeId, options );
						// CircuitIndex, VoltageTypeId and CircuitGroup sit at indices 24 to 26 and
						// are nullable ints, so an unset value is written as nil rather than zero.
						resolver.GetFormatterWithVerify<int?>().Serialize( ref writer, value.CircuitIndex, options );
						resolver.GetFormatterWithVerify<int?>().Serialize( ref writer, value.VoltageTypeId, options );
						resolver.GetFormatterWithVerify<int?>().Serialize( ref writer, value.CircuitGroup, options );
						resolver.GetFormatterWithVerify<string>().Serialize( ref writer, value.CircuitSubGroup, options );
						resolver.GetFormatterWithVerify<string>().Serialize( ref writer, value.CircuitDescription, options );
						resolver.GetFormatterWithVerify<decimal?>().Serialize( ref writer, value.PassthroughCurrent, options );
						resolver.GetFormatterWithVerify<decimal?>().Serialize( ref writer, value.Voltage, options );
						resolver.GetFormatterWithVerify<decimal?>().Serialize( ref writer, value.MinVoltage, options );
						resolver.GetFormatterWithVerify<int?>().Serialize( ref writer, value.MaxQtyPerCircuit, options );
						resolver.GetFormatterWithVerify<System.Guid?>().Serialize( ref writer, value.DeviceTypeTemplateId, options );
						resolver.GetFormatterWithVerify<string>().Serialize( ref writer, value.EntityHandle, options );
						resolver.GetFormatterWithVerify<System.Guid?>().Serialize( ref writer, value.DrawingId, options );
						resolver.GetFormatterWithVerify<System.Guid?>().Serialize( ref writer, value.AssemblyConfigurationId, options );
						resolver.GetFormatterWithVerify<System.Guid?>().Serialize( ref writer, value.VoltageTypeGuid, options );
						// These nullable flags occupy indices 38 to 41 and are written as nil when
						// unset, which a reader can distinguish from false.
						resolver.GetFormatterWithVerify<bool?>().Serialize( ref writer, value.IsHidden, options );
						resolver.GetFormatterWithVerify<bool?>().Serialize( ref writer, value.IsLocked, options );
						resolver.GetFormatterWithVerify<bool?>().Serialize( ref writer, value.UseDeviceBatteryCurrentValues, options );
						resolver.GetFormatterWithVerify<bool?>().Serialize( ref writer, value.UseSubPointAddressing, options );
						resolver.GetFormatterWithVerify<decimal?>().Serialize( ref writer, value.AdditionalCurrentAlarm, options );
						resolver.GetFormatterWithVerify<decimal?>().Serialize( ref writer, value.AdditionalCurrentStandby, options );
						resolver.GetFormatterWithVerify<decimal?>().Serialize( ref writer, value.AdditionalWatts, options );
						// ResetCircuitVoltage and UseStandbyCurrentForVoltageCalcs are the last
						// two positions, 45 and 46. Appending new properties after them keeps
						// every existing index unchanged.
						resolver.GetFormatterWithVerify<bool?>().Serialize( ref writer, value.ResetCircuitVoltage, options );
						resolver.GetFormatterWithVerify<bool?>().Serialize( ref writer, value.UseStandbyCurrentForVoltageCalcs, options );
					}
				}

				#endregion
			}

			#endregion
		}

		#endregion
	}

	#endregion
}
