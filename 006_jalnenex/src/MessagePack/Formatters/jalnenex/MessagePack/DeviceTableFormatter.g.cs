#pragma warning disable 219
#pragma warning disable 168
namespace MessagePack.Formatters.jalnenex.MessagePack
{
    using System;
    using MessagePack;

    public sealed partial class DeviceTableFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.DeviceTable>
    {
        public global::jalnenex.MessagePack.Models.DeviceTable Deserialize(ref MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            options.Security.DepthStep(ref reader);
            IFormatterResolver formatterResolver = options.Resolver;
            int length = reader.ReadArrayHeader();
            var ____result = new global::jalnenex.MessagePack.Models.DeviceTable();

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        ____result.DeviceId = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                        continue;
                    case 1:
                        ____result.BlockId = formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Deserialize(ref reader, options);
                        continue;
                    case 2:
                        ____result.PartNo = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        continue;
                    case 3:
                        ____result.ReportSequence = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                        continue;
                    case 4:
                        ____result.DefaultLayer = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        continue;
                    case 5:
                        ____result.DefaultColor = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                        continue;
                    case 6:
                        ____result.DefaultScale = formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Deserialize(ref reader, options);
                        continue;
                    case 7:
                        ____result.ExcludeFromReport = formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Deserialize(ref reader, options);
                        continue;
                    case 8:
                        ____result.ExcludeFromRiser = formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Deserialize(ref reader, options);
                        continue;
                    case 9:
                        ____result.PtpBlockId = formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Deserialize(ref reader, options);
                        continue;
                    case 10:
                        ____result.Description = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        continue;
                    case 11:
                        ____result.ManufacturerId = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                        continue;
                    case 12:
                        ____result.CategoryId = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                        continue;
                    case 13:
                        ____result.SubCategory1Id = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                        continue;
                    case 14:
                        ____result.SubCategory2Id = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                        continue;
                    case 15:
                        ____result.SubCategory3Id = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                        continue;
                    case 16:
                        ____result.ProductLineId = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                        continue;
                    case 17:
                        ____result.RiserBlockId = formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Deserialize(ref reader, options);
                        continue;
                    case 18:
                        ____result.Model = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        continue;
                    case 19:
                        ____result.Approvals = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        continue;
                    case 20:
                        ____result.ULC = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        continue;
                    case 21:
                        ____result.UL = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        continue;
                    case 22:
                        ____result.FM = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        continue;
                    case 23:
                        ____result.CSFM = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        continue;
                    case 24:
                        ____result.NYCBSA = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        continue;
                    case 25:
                        ____result.NYCMEA = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        continue;
                    case 26:
                        ____result.Chicago = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        continue;
                    case 27:
                        ____result.VoltageTypeId = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                        continue;
                    case 28:
                        ____result.PartTypeId = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                        continue;
                    case 29:
                        ____result.IsPassThrough = formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Deserialize(ref reader, options);
                        continue;
                    case 30:
                        ____result.IncludeInBatteryCalc = formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Deserialize(ref reader, options);
                        continue;
                    case 31:
                        ____result.IncludeInOriginLoadingReport = formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Deserialize(ref reader, options);
                        continue;
                    case 32:
                        ____result.ManufacturerGuid = formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Deserialize(ref reader, options);
                        continue;
                    case 33:
                        ____result.CategoryGuid = formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Deserialize(ref reader, options);
                        continue;
                    case 34:
                        ____result.SubCategory1Guid = formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Deserialize(ref reader, options);
                        continue;
                    case 35:
                        ____result.SubCategory2Guid = formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Deserialize(ref reader, options);
                        continue;
                    case 36:
                        ____result.SubCategory3Guid = formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Deserialize(ref reader, options);
                        continue;
                    case 37:
                        ____result.ProductLineGuid = formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Deserialize(ref reader, options);
                        continue;
                    case 38:
                        ____result.IsCeilingMount = formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Deserialize(ref reader, options);
                        continue;
                    case 39:
                        ____result.BlockOrientation = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                        continue;
                    case 40:
                        ____result.Size = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        continue;
                    case 41:
                        ____result.Mounting = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        continue;
                    case 42:
                        ____result.Trim = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        continue;
                    case 43:
                        ____result.DefaultColumn = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                        continue;
                    case 44:
                        ____result.ListPrice = formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Deserialize(ref reader, options);
                        continue;
                    case 45:
                        ____result.HoleQty = formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Deserialize(ref reader, options);
                        continue;
                    case 46:
                        ____result.CreatedByUser = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        continue;
                    case 47:
                        ____result.EditiedByUser = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        continue;
                    case 48:
                        ____result.LastEditDateTime = formatterResolver.GetFormatterWithVerify<global::System.Nullable<DateTime>>().Deserialize(ref reader, options);
                        continue;
                    case 49:
                        ____result.CreatedDateTime = formatterResolver.GetFormatterWithVerify<global::System.Nullable<DateTime>>().Deserialize(ref reader, options);
                        continue;
                    case 50:
                        ____result.Notes = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        continue;
                    case 51:
                        ____result.BatteryCalcCurrentAlarm = formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Deserialize(ref reader, options);
                        continue;
                    case 52:
                        ____result.AssemblyTotalAvailableCurrent = formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Deserialize(ref reader, options);
                        continue;
                    case 53:
                        ____result.AssemblyTotalAvailableWatts = formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Deserialize(ref reader, options);
                        continue;
                    case 54:
                        ____result.AssemblyBatterySizeList = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        continue;
                    case 55:
                        ____result.GenerateBatteryCalculation = formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Deserialize(ref reader, options);
                        continue;
                    case 56:
                        ____result.BatteryCalcCurrentStdby = formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Deserialize(ref reader, options);
                        continue;
                    case 57:
                        ____result.SystemCompatibilityId = formatterResolver.GetFormatterWithVerify<global::System.Nullable<long>>().Deserialize(ref reader, options);
                        continue;
                    case 58:
                        ____result.Box = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        continue;
                    case 59:
                        ____result.DefaultColorIndex = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                        continue;
                    case 60:
                        ____result.AdditionalCurrentAlarm = formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Deserialize(ref reader, options);
                        continue;
                    case 61:
                        ____result.AdditionalCurrentStandby = formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Deserialize(ref reader, options);
                        continue;
                    case 62:
                        ____result.AdditionalWatts = formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Deserialize(ref reader, options);
                        continue;
                    case 63:
                        ____result.ResetCircuitVoltage = formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Deserialize(ref reader, options);
                        continue;
                    case 64:
                        ____result.MinimumVoltage = formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Deserialize(ref reader, options);
                        continue;
                    case 65:
                        ____result.RequiredVoltage = formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Deserialize(ref reader, options);
                        continue;
                    case 66:
                        ____result.PDFFilePath = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        continue;
                    case 67:
                        ____result.DetailDWGFilePath = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        continue;
                    case 68:
                        ____result.AssemblyBatteryQuantity = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                        continue;
                    case 69:
                        ____result.AssemblyBatteryBoxCapacity = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        continue;
                    case 70:
                        ____result.ExcludeFromLegend = formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Deserialize(ref reader, options);
                        continue;
                    case 71:
                        ____result.AddressQuantity = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                        continue;
                    case 72:
                        ____result.pnl_FunctionTypeId = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                        continue;
                    case 73:
                        ____result.pnl_PointTypeId = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                        continue;
                    case 74:
                        ____result.pnl_FunctionTypeIdSub1 = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                        continue;
                    case 75:
                        ____result.pnl_FunctionTypeIdSub2 = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                        continue;
                    case 76:
                        ____result.pnl_FunctionTypeIdSub3 = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                        continue;
                    case 77:
                        ____result.pnl_FunctionTypeIdSub4 = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                        continue;
                    case 78:
                        ____result.pnl_PointTypeIdSub1 = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                        continue;
                    case 79:
                        ____result.pnl_PointTypeIdSub2 = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                        continue;
                    case 80:
                        ____result.pnl_PointTypeIdSub3 = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                        continue;
                    case 81:
                        ____result.pnl_PointTypeIdSub4 = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                        continue;
                    case 82:
                        ____result.pnl_UseSubAddress = formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Deserialize(ref reader, options);
                        continue;
                    case 83:
                        ____result.pnl_SubAddressStart = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                        continue;
                    case 84:
                        ____result.pnl_Model = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        continue;
                    case 85:
                        ____result.pnl_AllowCrossTypePassthrough = formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Deserialize(ref reader, options);
                        continue;
                    case 86:
                        ____result.RequiredConnectionQty = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                        continue;
                    case 87:
                        ____result.UnitLoads = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                        continue;
                    case 88:
                        ____result.ChannelRole = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        continue;
                    default:
                        reader.Skip();
                        continue;
                }
            }

            reader.Depth--;
            return ____result;
        }
    }
}

#pragma warning restore 168
#pragma warning restore 219
