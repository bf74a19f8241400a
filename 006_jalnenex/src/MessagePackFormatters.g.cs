#pragma warning disable 618
#pragma warning disable 612
#pragma warning disable 414
#pragma warning disable 168
#pragma warning disable CS1591

using System;
using System.Buffers;
using MessagePack;

internal sealed partial class CalriLiaFormatterResolver : global::MessagePack.IFormatterResolver
{
    internal sealed partial class ProductFormatters
    {
        internal sealed partial class MessagePackFormatters
        {
            internal sealed partial class ModelFormatters
            {
                internal sealed partial class PreviousSegmentsTableFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.PreviousSegmentsTable>
                {
                    public global::jalnenex.MessagePack.Models.PreviousSegmentsTable Deserialize(ref MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                    {
                        if (reader.TryReadNil())
                        {
                            return null;
                        }

                        options.Security.DepthStep(ref reader);
                        var formatterResolver = options.Resolver;
                        var length = reader.ReadArrayHeader();
                        var ____result = new global::jalnenex.MessagePack.Models.PreviousSegmentsTable();

                        for (int i = 0; i < length; i++)
                        {
                            switch (i)
                            {
                                case 0:
                                    ____result.Id = formatterResolver.GetFormatterWithVerify<System.Guid>().Deserialize(ref reader, options);
                                    break;
                                case 1:
                                    ____result.CircuitDeviceId = formatterResolver.GetFormatterWithVerify<System.Nullable<System.Guid>>().Deserialize(ref reader, options);
                                    break;
                                case 2:
                                    ____result.SegmentId = formatterResolver.GetFormatterWithVerify<System.Guid>().Deserialize(ref reader, options);
                                    break;
                                case 3:
                                    ____result.IsVirtual = formatterResolver.GetFormatterWithVerify<System.Nullable<System.Boolean>>().Deserialize(ref reader, options);
                                    break;
                                case 4:
                                    ____result.CircuitId = formatterResolver.GetFormatterWithVerify<System.Nullable<System.Guid>>().Deserialize(ref reader, options);
                                    break;
                                default:
                                    reader.Skip();
                                    break;
                            }
                        }

                        reader.Depth--;
                        return ____result;
                    }
                }

                internal sealed class LabelTableFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.LabelTable>
                {
                    public void Serialize(ref MessagePackWriter writer, global::jalnenex.MessagePack.Models.LabelTable value, global::MessagePack.MessagePackSerializerOptions options)
                    {
                        if (value == null)
                        {
                            writer.WriteNil();
                            return;
                        }

                        var formatterResolver = options.Resolver;
                        writer.WriteArrayHeader(6);
                        formatterResolver.GetFormatterWithVerify<System.Guid>().Serialize(ref writer, value.LabelId, options);
                        formatterResolver.GetFormatterWithVerify<System.Guid>().Serialize(ref writer, value.DrawingId, options);
                        formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.EntityHandle, options);
                        formatterResolver.GetFormatterWithVerify<System.Nullable<System.Boolean>>().Serialize(ref writer, value.IsMissing, options);
                        formatterResolver.GetFormatterWithVerify<System.Nullable<System.Boolean>>().Serialize(ref writer, value.IsErased, options);
                        formatterResolver.GetFormatterWithVerify<System.Nullable<System.Guid>>().Serialize(ref writer, value.SegmentId, options);
                    }

                    public global::jalnenex.MessagePack.Models.LabelTable Deserialize(ref MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                    {
                        if (reader.TryReadNil())
                        {
                            return null;
                        }

                        options.Security.DepthStep(ref reader);
                        var formatterResolver = options.Resolver;
                        var length = reader.ReadArrayHeader();
                        var ____result = new global::jalnenex.MessagePack.Models.LabelTable();

                        for (int i = 0; i < length; i++)
                        {
                            switch (i)
                            {
                                case 0:
                                    ____result.LabelId = formatterResolver.GetFormatterWithVerify<System.Guid>().Deserialize(ref reader, options);
                                    break;
                                case 1:
                                    ____result.DrawingId = formatterResolver.GetFormatterWithVerify<System.Guid>().Deserialize(ref reader, options);
                                    break;
                                case 2:
                                    ____result.EntityHandle = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                    break;
                                case 3:
                                    ____result.IsMissing = formatterResolver.GetFormatterWithVerify<System.Nullable<System.Boolean>>().Deserialize(ref reader, options);
                                    break;
                                case 4:
                                    ____result.IsErased = formatterResolver.GetFormatterWithVerify<System.Nullable<System.Boolean>>().Deserialize(ref reader, options);
                                    break;
                                case 5:
                                    ____result.SegmentId = formatterResolver.GetFormatterWithVerify<System.Nullable<System.Guid>>().Deserialize(ref reader, options);
                                    break;
                                default:
                                    reader.Skip();
                                    break;
                            }
                        }

                        reader.Depth--;
                        return ____result;
                    }
                }

                internal sealed class CircuitFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.Circuit>
                {
                    public void Serialize(ref MessagePackWriter writer, global::jalnenex.MessagePack.Models.Circuit value, global::MessagePack.MessagePackSerializerOptions options)
                    {
                        if (value == null)
                        {
                            writer.WriteNil();
                            return;
                        }

                        var formatterResolver = options.Resolver;
                        writer.WriteArrayHeader(41);
                        formatterResolver.GetFormatterWithVerify<System.Guid>().Serialize(ref writer, value.CircuitId, options);
                        formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.CircuitName, options);
                        formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.CircuitLabel, options);
                        formatterResolver.GetFormatterWithVerify<System.Nullable<System.Guid>>().Serialize(ref writer, value.CableId, options);
                        formatterResolver.GetFormatterWithVerify<System.Nullable<System.Decimal>>().Serialize(ref writer, value.CircuitLimit, options);
                        formatterResolver.GetFormatterWithVerify<System.Nullable<System.Int32>>().Serialize(ref writer, value.ClassId, options);
                        formatterResolver.GetFormatterWithVerify<System.Decimal>().Serialize(ref writer, value.CurrentLimit, options);
                        formatterResolver.GetFormatterWithVerify<System.Decimal>().Serialize(ref writer, value.Voltage, options);
                        formatterResolver.GetFormatterWithVerify<System.Decimal>().Serialize(ref writer, value.Watts, options);
                        writer.Write(value.GenerateCircuitReport);
                        formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Panel, options);
                        formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Building, options);
                        writer.Write(value.ReportOrder);
                        formatterResolver.GetFormatterWithVerify<System.Nullable<System.Boolean>>().Serialize(ref writer, value.IncludeInDeviceScheduleReport, options);
                        formatterResolver.GetFormatterWithVerify<System.Nullable<System.Boolean>>().Serialize(ref writer, value.IncludeInDecibelLossReport, options);
                        formatterResolver.GetFormatterWithVerify<System.Nullable<System.Boolean>>().Serialize(ref writer, value.TTapWirefill, options);
                        formatterResolver.GetFormatterWithVerify<System.Nullable<System.Decimal>>().Serialize(ref writer, value.MaxCircuitLength, options);
                        formatterResolver.GetFormatterWithVerify<System.Nullable<System.Decimal>>().Serialize(ref writer, value.MinVoltage, options);
                        formatterResolver.GetFormatterWithVerify<System.Nullable<System.Decimal>>().Serialize(ref writer, value.CurrentThreshhold, options);
                        formatterResolver.GetFormatterWithVerify<System.Nullable<System.Decimal>>().Serialize(ref writer, value.WattThreshhold, options);
                        formatterResolver.GetFormatterWithVerify<System.Nullable<System.Boolean>>().Serialize(ref writer, value.LockAddresses, options);
                        formatterResolver.GetFormatterWithVerify<System.Nullable<System.Boolean>>().Serialize(ref writer, value.ShowEOL, options);
                        formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.EOLValueString, options);
                        formatterResolver.GetFormatterWithVerify<System.Nullable<System.Guid>>().Serialize(ref writer, value.CircuitTemplateId, options);
                        formatterResolver.GetFormatterWithVerify<System.Nullable<System.Guid>>().Serialize(ref writer, value.DrawingId, options);
                        formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.EntityHandle, options);
                        formatterResolver.GetFormatterWithVerify<System.Nullable<System.Guid>>().Serialize(ref writer, value.AssemblyConfigurationId, options);
                        formatterResolver.GetFormatterWithVerify<System.Nullable<System.Guid>>().Serialize(ref writer, value.ClassGuid, options);
                        formatterResolver.GetFormatterWithVerify<System.Nullable<System.Boolean>>().Serialize(ref writer, value.IsHidden, options);
                        formatterResolver.GetFormatterWithVerify<System.Nullable<System.Boolean>>().Serialize(ref writer, value.IsLocked, options);
                        formatterResolver.GetFormatterWithVerify<System.Nullable<System.Boolean>>().Serialize(ref writer, value.UseSubPointAddressing, options);
                        formatterResolver.GetFormatterWithVerify<System.Nullable<System.Boolean>>().Serialize(ref writer, value.OverrideTemplate, options);
                        formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.DefaultLayer, options);
                        formatterResolver.GetFormatterWithVerify<System.Nullable<System.Int32>>().Serialize(ref writer, value.DefaultColorIndex, options);
                        formatterResolver.GetFormatterWithVerify<System.Nullable<System.Boolean>>().Serialize(ref writer, value.UsePowerLimitedCurrent, options);
                        formatterResolver.GetFormatterWithVerify<System.Nullable<System.Decimal>>().Serialize(ref writer, value.PowerLimitedCurrent, options);
                        formatterResolver.GetFormatterWithVerify<System.Nullable<System.Decimal>>().Serialize(ref writer, value.PowerLimitedStandbyCurrent, options);
                        formatterResolver.GetFormatterWithVerify<System.Nullable<System.Boolean>>().Serialize(ref writer, value.UsePowerLimitedStandbyCurrent, options);
                        formatterResolver.GetFormatterWithVerify<System.Nullable<System.Double>>().Serialize(ref writer, value.BatteryStandbyMultiplier, options);
                        formatterResolver.GetFormatterWithVerify<System.Nullable<System.Double>>().Serialize(ref writer, value.BatteryAlarmMultiplier, options);
                        formatterResolver.GetFormatterWithVerify<System.Nullable<System.Decimal>>().Serialize(ref writer, value.WarnVoltage, options);
                    }

                    public global::jalnenex.MessagePack.Models.Circuit Deserialize(ref MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                    {
                        if (reader.TryReadNil())
                        {
                            return null;
                        }

                        options.Security.DepthStep(ref reader);
                        var formatterResolver = options.Resolver;
                        var length = reader.ReadArrayHeader();
                        var ____result = new global::jalnenex.MessagePack.Models.Circuit();

                        for (int i = 0; i < length; i++)
                        {
                            switch (i)
                            {
                                case 0:
                                    ____result.CircuitId = formatterResolver.GetFormatterWithVerify<System.Guid>().Deserialize(ref reader, options);
                                    break;
                                case 1:
                                    ____result.CircuitName = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                    break;
                                case 2:
                                    ____result.CircuitLabel = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                    break;
                                case 3:
                                    ____result.CableId = formatterResolver.GetFormatterWithVerify<System.Nullable<System.Guid>>().Deserialize(ref reader, options);
                                    break;
                                case 4:
                                    ____result.CircuitLimit = formatterResolver.GetFormatterWithVerify<System.Nullable<System.Decimal>>().Deserialize(ref reader, options);
                                    break;
                                case 5:
                                    ____result.ClassId = formatterResolver.GetFormatterWithVerify<System.Nullable<System.Int32>>().Deserialize(ref reader, options);
                                    break;
                                case 6:
                                    ____result.CurrentLimit = formatterResolver.GetFormatterWithVerify<System.Decimal>().Deserialize(ref reader, options);
                                    break;
                                case 7:
                                    ____result.Voltage = formatterResolver.GetFormatterWithVerify<System.Decimal>().Deserialize(ref reader, options);
                                    break;
                                case 8:
                                    ____result.Watts = formatterResolver.GetFormatterWithVerify<System.Decimal>().Deserialize(ref reader, options);
                                    break;
                                case 9:
                                    ____result.GenerateCircuitReport = reader.ReadBoolean();
                                    break;
                                case 10:
                                    ____result.Panel = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                    break;
                                case 11:
                                    ____result.Building = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                    break;
                                case 12:
                                    ____result.ReportOrder = reader.ReadInt32();
                                    break;
                                case 13:
                                    ____result.IncludeInDeviceScheduleReport = formatterResolver.GetFormatterWithVerify<System.Nullable<System.Boolean>>().Deserialize(ref reader, options);
                                    break;
                                case 14:
                                    ____result.IncludeInDecibelLossReport = formatterResolver.GetFormatterWithVerify<System.Nullable<System.Boolean>>().Deserialize(ref reader, options);
                                    break;
                                case 15:
                                    ____result.TTapWirefill = formatterResolver.GetFormatterWithVerify<System.Nullable<System.Boolean>>().Deserialize(ref reader, options);
                                    break;
                                case 16:
                                    ____result.MaxCircuitLength = formatterResolver.GetFormatterWithVerify<System.Nullable<System.Decimal>>().Deserialize(ref reader, options);
                                    break;
                                case 17:
                                    ____result.MinVoltage = formatterResolver.GetFormatterWithVerify<System.Nullable<System.Decimal>>().Deserialize(ref reader, options);
                                    break;
                                case 18:
                                    ____result.CurrentThreshhold = formatterResolver.GetFormatterWithVerify<System.Nullable<System.Decimal>>().Deserialize(ref reader, options);
                                    break;
                                case 19:
                                    ____result.WattThreshhold = formatterResolver.GetFormatterWithVerify<System.Nullable<System.Decimal>>().Deserialize(ref reader, options);
                                    break;
                                case 20:
                                    ____result.LockAddresses = formatterResolver.GetFormatterWithVerify<System.Nullable<System.Boolean>>().Deserialize(ref reader, options);
                                    break;
                                case 21:
                                    ____result.ShowEOL = formatterResolver.GetFormatterWithVerify<System.Nullable<System.Boolean>>().Deserialize(ref reader, options);
                                    break;
                                case 22:
                                    ____result.EOLValueString = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                    break;
                                case 23:
                                    ____result.CircuitTemplateId = formatterResolver.GetFormatterWithVerify<System.Nullable<System.Guid>>().Deserialize(ref reader, options);
                                    break;
                                case 24:
                                    ____result.DrawingId = formatterResolver.GetFormatterWithVerify<System.Nullable<System.Guid>>().Deserialize(ref reader, options);
                                    break;
                                case 25:
                                    ____result.EntityHandle = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                    break;
                                case 26:
                                    ____result.AssemblyConfigurationId = formatterResolver.GetFormatterWithVerify<System.Nullable<System.Guid>>().Deserialize(ref reader, options);
                                    break;
                                case 27:
                                    ____result.ClassGuid = formatterResolver.GetFormatterWithVerify<System.Nullable<System.Guid>>().Deserialize(ref reader, options);
                                    break;
                                case 28:
                                    ____result.IsHidden = formatterResolver.GetFormatterWithVerify<System.Nullable<System.Boolean>>().Deserialize(ref reader, options);
                                    break;
                                case 29:
                                    ____result.IsLocked = formatterResolver.GetFormatterWithVerify<System.Nullable<System.Boolean>>().Deserialize(ref reader, options);
                                    break;
                                case 30:
                                    ____result.UseSubPointAddressing = formatterResolver.GetFormatterWithVerify<System.Nullable<System.Boolean>>().Deserialize(ref reader, options);
                                    break;
                                case 31:
                                    ____result.OverrideTemplate = formatterResolver.GetFormatterWithVerify<System.Nullable<System.Boolean>>().Deserialize(ref reader, options);
                                    break;
                                case 32:
                                    ____result.DefaultLayer = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                    break;
                                case 33:
                                    ____result.DefaultColorIndex = formatterResolver.GetFormatterWithVerify<System.Nullable<System.Int32>>().Deserialize(ref reader, options);
                                    break;
                                case 34:
                                    ____result.UsePowerLimitedCurrent = formatterResolver.GetFormatterWithVerify<System.Nullable<System.Boolean>>().Deserialize(ref reader, options);
                                    break;
                                case 35:
                                    ____result.PowerLimitedCurrent = formatterResolver.GetFormatterWithVerify<System.Nullable<System.Decimal>>().Deserialize(ref reader, options);
                                    break;
                                case 36:
                                    ____result.PowerLimitedStandbyCurrent = formatterResolver.GetFormatterWithVerify<System.Nullable<System.Decimal>>().Deserialize(ref reader, options);
                                    break;
                                case 37:
                                    ____result.UsePowerLimitedStandbyCurrent = formatterResolver.GetFormatterWithVerify<System.Nullable<System.Boolean>>().Deserialize(ref reader, options);
                                    break;
                                case 38:
                                    ____result.BatteryStandbyMultiplier = formatterResolver.GetFormatterWithVerify<System.Nullable<System.Double>>().Deserialize(ref reader, options);
                                    break;
                                case 39:
                                    ____result.BatteryAlarmMultiplier = formatterResolver.GetFormatterWithVerify<System.Nullable<System.Double>>().Deserialize(ref reader, options);
                                    break;
                                case 40:
                                    ____result.WarnVoltage = formatterResolver.GetFormatterWithVerify<System.Nullable<System.Decimal>>().Deserialize(ref reader, options);
                                    break;
                                default:
                                    reader.Skip();
                                    break;
                            }
                        }

                        reader.Depth--;
                        return ____result;
                    }
                }

                internal sealed class DeviceTypeTemplateGroupFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.DeviceTypeTemplateGroup>
                {
                    public void Serialize(ref MessagePackWriter writer, global::jalnenex.MessagePack.Models.DeviceTypeTemplateGroup value, global::MessagePack.MessagePackSerializerOptions options)
                    {
                        if (value == null)
                        {
                            writer.WriteNil();
                            return;
                        }

                        var formatterResolver = options.Resolver;
                        writer.WriteArrayHeader(5);
                        formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.TemplateName, options);
                        formatterResolver.GetFormatterWithVerify<System.Guid>().Serialize(ref writer, value.DeviceTypeTemplateGroupId, options);
                        writer.Write(value.SingleSelectionOnly);
                        formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.SelectionGroup, options);
                        formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.PartsList, options);
                    }

                    public global::jalnenex.MessagePack.Models.DeviceTypeTemplateGroup Deserialize(ref MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                    {
                        if (reader.TryReadNil())
                        {
                            return null;
                        }

                        options.Security.DepthStep(ref reader);
                        var formatterResolver = options.Resolver;
                        var length = reader.ReadArrayHeader();
                        var ____result = new global::jalnenex.MessagePack.Models.DeviceTypeTemplateGroup();

                        for (int i = 0; i < length; i++)
                        {
                            switch (i)
                            {
                                case 0:
                                    ____result.TemplateName = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                    break;
                                case 1:
                                    ____result.DeviceTypeTemplateGroupId = formatterResolver.GetFormatterWithVerify<System.Guid>().Deserialize(ref reader, options);
                                    break;
                                case 2:
                                    ____result.SingleSelectionOnly = reader.ReadBoolean();
                                    break;
                                case 3:
                                    ____result.SelectionGroup = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                    break;
                                case 4:
                                    ____result.PartsList = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                    break;
                                default:
                                    reader.Skip();
                                    break;
                            }
                        }

                        reader.Depth--;
                        return ____result;
                    }
                }

                internal sealed class CustomPropertiesTableFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.CustomPropertiesTable>
                {
                    public void Serialize(ref MessagePackWriter writer, global::jalnenex.MessagePack.Models.CustomPropertiesTable value, global::MessagePack.MessagePackSerializerOptions options)
                    {
                        if (value == null)
                        {
                            writer.WriteNil();
                            return;
                        }

                        var formatterResolver = options.Resolver;
                        writer.WriteArrayHeader(6);
                        formatterResolver.GetFormatterWithVerify<System.Guid>().Serialize(ref writer, value.DeviceId, options);
                        formatterResolver.GetFormatterWithVerify<System.Guid>().Serialize(ref writer, value.CustomPropertyId, options);
                        formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.CustomPropertyName, options);
                        formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.CustomPropertyValue, options);
                        writer.Write(value.IsAttribute);
                        formatterResolver.GetFormatterWithVerify<System.Nullable<System.Int32>>().Serialize(ref writer, value.LabelOrder, options);
                    }

                    public global::jalnenex.MessagePack.Models.CustomPropertiesTable Deserialize(ref MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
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
                                    ____result.DeviceId = formatterResolver.GetFormatterWithVerify<System.Guid>().Deserialize(ref reader, options);
                                    break;
                                case 1:
                                    ____result.CustomPropertyId = formatterResolver.GetFormatterWithVerify<System.Guid>().Deserialize(ref reader, options);
                                    break;
                                case 2:
                                    ____result.CustomPropertyName = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                    break;
                                case 3:
                                    ____result.CustomPropertyValue = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                    break;
                                case 4:
                                    ____result.IsAttribute = reader.ReadBoolean();
                                    break;
                                case 5:
                                    ____result.LabelOrder = formatterResolver.GetFormatterWithVerify<System.Nullable<System.Int32>>().Deserialize(ref reader, options);
                                    break;
                                default:
                                    reader.Skip();
                                    break;
                            }
                        }

                        reader.Depth--;
                        return ____result;
                    }
                }

                internal sealed class TemplateFileFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.TemplateFile>
                {
                    public void Serialize(ref MessagePackWriter writer, global::jalnenex.MessagePack.Models.TemplateFile value, global::MessagePack.MessagePackSerializerOptions options)
                    {
                        if (value == null)
                        {
                            writer.WriteNil();
                            return;
                        }

                        var formatterResolver = options.Resolver;
                        writer.WriteArrayHeader(6);
                        formatterResolver.GetFormatterWithVerify<System.Guid>().Serialize(ref writer, value.TemplateFileId, options);
                        formatterResolver.GetFormatterWithVerify<System.Guid>().Serialize(ref writer, value.TemplateId, options);
                        formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.FileName, options);
                        writer.Write(value.FileBytes);
                        formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.FileExtension, options);
                        formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.SubDirectoryName, options);
                    }

                    public global::jalnenex.MessagePack.Models.TemplateFile Deserialize(ref MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                    {
                        if (reader.TryReadNil())
                        {
                            return null;
                        }

                        options.Security.DepthStep(ref reader);
                        var formatterResolver = options.Resolver;
                        var length = reader.ReadArrayHeader();
                        var ____result = new global::jalnenex.MessagePack.Models.TemplateFile();

                        for (int i = 0; i < length; i++)
                        {
                            switch (i)
                            {
                                case 0:
                                    ____result.TemplateFileId = formatterResolver.GetFormatterWithVerify<System.Guid>().Deserialize(ref reader, options);
                                    break;
                                case 1:
                                    ____result.TemplateId = formatterResolver.GetFormatterWithVerify<System.Guid>().Deserialize(ref reader, options);
                                    break;
                                case 2:
                                    ____result.FileName = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                    break;
                                case 3:
                                    ____result.FileBytes = global::MessagePack.Internal.CodeGenHelpers.GetArrayFromNullableSequence(reader.ReadBytes());
                                    break;
                                case 4:
                                    ____result.FileExtension = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                    break;
                                case 5:
                                    ____result.SubDirectoryName = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                    break;
                                default:
                                    reader.Skip();
                                    break;
                            }
                        }

                        reader.Depth--;
                        return ____result;
                    }
                }

                internal sealed partial class ProjectInfoFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.ProjectInfo>
                {
                }
            }
        }
    }
}

#pragma warning restore 168
#pragma warning restore 414
#pragma warning restore 618
#pragma warning restore 612
#pragma warning restore CS1591
