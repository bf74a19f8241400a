/*
 * Computes integer fingerprints for report data, stores report fingerprints and device records as
 * binary XData on drawing objects, and reads and searches for them again. Each Calculate method
 * writes its inputs as ordered text lines, hashes the UTF-8 bytes with SHA-256 and keeps the first
 * four bytes as an int. The summary methods hash lists of those per-circuit ints a second time.
 * SetReportFingerprint turns a ReportWorksheet into a ReportFingerprintInfo whose ReportType
 * string serves as a search key, registers the application name in the RegAppTable and writes the
 * serialized bytes as binary chunks; GetReportFingerprint joins the chunks back in order, and
 * FindReportTablesByType walks model space for tables whose key matches. The RiserDevice methods
 * repeat the same write, read and walk steps on block references under a second application name,
 * and the class has no fields, so each call depends only on its arguments and the open
 * transaction.
 */
using Autodesk.AutoCAD.DatabaseServices;
using SytaRa.Logging;
using BelveTix.AutocadDrawing.Helpers;
using BelveTix.AutocadDrawing.Interfaces;
using BelveTix.AutocadDrawing.Models;
using BelveTix.Data.Interfaces;
using BelveTix.Reports.Circuit.Models;
using BelveTix.Reports.Circuit.Models.BatteryCalc;
using BelveTix.Reports.Circuit.Models.DecibelLoss;
using BelveTix.Reports.Circuit.Models.LumpSum;
using BelveTix.Reports.Circuit.Models.PanelSummary;
using BelveTix.Reports.Circuit.Models.PointToPoint;
using BelveTix.Reports.Circuit.Models.SpeakerSchedule;
using BelveTix.Reports.Device.Models;
using BelveTix.Reports.Models;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BelveTix.AutocadDrawing.Services
{
	/// <summary>
	/// Has no fields and keeps no state between calls, so each method works only from its arguments
	/// and from the transaction the caller passes in.
	/// </summary>
	public class DrawingFingerprintService : IDrawingFingerprintService
	{
		public DrawingFingerprintService()
		{
		}

		/// <summary>
		/// Builds one ReportFingerprintInfo for the worksheet's report type and writes it through
		/// the three-argument overload. That overload rethrows, but every branch here catches and
		/// logs the exception, so a failed write never reaches the caller. The WorkingDbModel
		/// argument is read only by the DeviceSchedule branch.
		/// </summary>
		public void SetReportFingerprint(DBObject tb, jalnenex.workingdb.WorkingDbModel dc,
			Transaction tr, ReportWorksheet reportWorksheet)
		{
			Log.Debug("Type:{Type}", reportWorksheet.Type);
		
			// The ReportType string chosen here becomes the key that IsReportTypeMatch tests
			// later. Per-entity reports append "_" plus a handle, circuit id or node name and are
			// found by prefix. Summary and global reports store the bare enum name and are found
			// only by an exact match.
			switch (reportWorksheet.Type)
			{
				// The when guards mean DeviceLegend or BillOfMaterial with IsAll false match no
				// case and fall to default, so no fingerprint is written for them. Only the IsAll
				// variants break out to the shared block after the switch.
				case ReportType.DeviceLegend when reportWorksheet.IsAll:
				case ReportType.BillOfMaterial when reportWorksheet.IsAll:
					// 这两个类型使用下方的通用指纹信息
					break;

				// The stored WorksheetHashCode comes from the worksheet itself. Only the
				// per-circuit device counts are taken from the detailed schedule calculation.
				case ReportType.DeviceSchedule:
					try
					{
						// If CircuitIds is null and the working database holds at least one
						// circuit, the calculation throws inside its own try and returns an empty
						// dictionary. The fingerprint then carries no counts, while CircuitIds
						// below is stored as an empty list.
						var deviceCountPerCircuit = CalculateDeviceScheduleFingerprintDetailed(dc, reportWorksheet.CircuitIds).DeviceCountPerCircuit;

						var fingerprint = new ReportFingerprintInfo
						{
							ReportType = reportWorksheet.Type.ToString(),
							WorksheetHashCode = reportWorksheet.WorksheetHashCode,
							CircuitIds = reportWorksheet.CircuitIds ?? new List<Guid>(),
							DeviceCountPerCircuit = deviceCountPerCircuit,
							GeneratedAt = reportWorksheet.GeneratedAt
						};
						// A failure in the XData write is logged once by the inner overload and
						// once more by the catch below, and this method still returns normally.
						SetReportFingerprint(tb, tr, fingerprint);
					}
					catch (Exception ex)
					{
						ErrorLogger.LogException(ex, "设置设备报告表指纹信息", "SetReportFingerprint", "BelveTix.AutocadDrawing.Services.DrawingFingerprintService");
					}
					// Returning here skips the shared block after the switch, which is reached
					// only by the two IsAll cases.
					return;

				// Battery reports are keyed by the worksheet's EntityHandle rather than by
				// circuit. CircuitIds is always stored empty here, whatever the worksheet holds.
				case ReportType.BatteryCalc:
					try
					{
						var circuitIdentifier = $"{reportWorksheet.Type}_{reportWorksheet.EntityHandle}";
						// Stays null when Options is null, so the stored fingerprint then has no
						// QueryOptionsJson.
						string optionsJson = null;
						if (reportWorksheet.Options != null)
						{
							// 使用系统JsonSerializer，确保质询选项可序列化
							optionsJson = JsonSerializer.Serialize(reportWorksheet.Options);
						}
						var fingerprint = new ReportFingerprintInfo()
						{
							ReportType = circuitIdentifier,
							WorksheetHashCode = reportWorksheet.WorksheetHashCode,
							GeneratedAt = reportWorksheet.GeneratedAt,
							CircuitIds = new List<Guid>(),
							QueryOptionsJson = optionsJson
						};
						SetReportFingerprint(tb, tr, fingerprint);
					}
					catch (Exception ex)
					{
						ErrorLogger.LogException(ex, "设置电池报告表指纹信息", "SetReportFingerprint", "BelveTix.AutocadDrawing.Services.DrawingFingerprintService");
					}
					return;

				// Uses the same handle-based key as BatteryCalc, but it keeps the worksheet's
				// CircuitIds instead of an empty list.
				case ReportType.PanelSummary:
					try
					{
						// Panel summaries also carry the handle suffix, for example
						// "PanelSummary_1A2B", so FindReportTablesByType matches it by prefix, as it does
						// the battery calculation's "BatteryCalc_<handle>".
						var circuitIdentifier = $"{reportWorksheet.Type}_{reportWorksheet.EntityHandle}";
						string optionsJson = null;
						
						if (reportWorksheet.Options != null)
						{
							// 使用系统JsonSerializer，确保质询选项可序列化
							optionsJson = JsonSerializer.Serialize(reportWorksheet.Options);
						}
						
						var fingerprint = new ReportFingerprintInfo()
						{
							ReportType = circuitIdentifier,
							WorksheetHashCode = reportWorksheet.WorksheetHashCode,
							GeneratedAt = reportWorksheet.GeneratedAt,
							CircuitIds = reportWorksheet.CircuitIds ?? new List<Guid>(),
							QueryOptionsJson = optionsJson
						};
						SetReportFingerprint(tb, tr, fingerprint);
					}
					catch (Exception ex)
					{
						ErrorLogger.LogException(ex, "设置面板总览报告表指纹信息", "SetReportFingerprint", "BelveTix.AutocadDrawing.Services.DrawingFingerprintService");
					}
					return;

				// A single-circuit report is keyed by CircuitId, so each circuit's table gets its
				// own "LumpSum_<id>" key. A search for LumpSum still returns all of them through
				// the prefix match.
				case ReportType.LumpSum:
					Log.Debug("设置单个回路集总报告指纹 - 开始");

					try
					{
						// 生成回路标识符
						var circuitIdentifier = $"{reportWorksheet.Type}_{reportWorksheet.CircuitId}";
						string optionsJson = null;
						if (reportWorksheet.Options != null)
						{
							// 使用系统JsonSerializer，确保查询选项可序列化
							optionsJson = JsonSerializer.Serialize(reportWorksheet.Options);
						}
						
						var fingerprint = new ReportFingerprintInfo()
						{
							ReportType = circuitIdentifier,
							WorksheetHashCode = reportWorksheet.WorksheetHashCode,
							GeneratedAt = reportWorksheet.GeneratedAt,
							CircuitIds = reportWorksheet.CircuitIds ?? new List<Guid>(),
							QueryOptionsJson = optionsJson
						};
						
						SetReportFingerprint(tb, tr, fingerprint);
						Log.Debug("设置单个回路集总报告指纹 - 成功");
					}
					catch (Exception ex)
					{
						// Logs twice, once to the Serilog error stream and once through
						// ErrorLogger, which the handle-keyed branches do not do.
						Log.Error(ex, "设置单个回路集总报告指纹");
						ErrorLogger.LogException(ex, "设置单个回路集总报告指纹信息", "SetReportFingerprint", "BelveTix.AutocadDrawing.Services.DrawingFingerprintService");
					}
					return;

				// Same key shape as LumpSum: "PointToPoint_" followed by the CircuitId. Options of
				// any type are serialized if they are non-null.
				case ReportType.PointToPoint:
					try
					{
						var circuitIdentifier = $"{reportWorksheet.Type}_{reportWorksheet.CircuitId}";
						string optionsJson = null;
						if (reportWorksheet.Options != null)
						{
							// 使用系统JsonSerializer，确保查询选项可序列化
							optionsJson = JsonSerializer.Serialize(reportWorksheet.Options);
						}
						
						var fingerprint = new ReportFingerprintInfo()
						{
							ReportType = circuitIdentifier,
							WorksheetHashCode = reportWorksheet.WorksheetHashCode,
							GeneratedAt = reportWorksheet.GeneratedAt,
							CircuitIds = reportWorksheet.CircuitIds ?? new List<Guid>(),
							QueryOptionsJson = optionsJson
						};
						SetReportFingerprint(tb, tr, fingerprint);
					}
					catch (Exception ex)
					{
						ErrorLogger.LogException(ex, "设置点对点报告表指纹信息", "SetReportFingerprint", "BelveTix.AutocadDrawing.Services.DrawingFingerprintService");
					}
					return;

				// The summary stores the bare type name, so only an exact match finds it. Its
				// options are serialized only when they are LumpSumQueryOptions.
				case ReportType.LumpSumSummary:
					try
					{
						string optionsJson = null;
						// 集总报告总览的选项是LumpSumQueryOptions类型
						var lumpSumOptions = reportWorksheet.Options as LumpSumQueryOptions;
						// Options of any other type fail the as cast and give null here, the same
						// as when Options is null, so no QueryOptionsJson is stored.
						if (lumpSumOptions != null)
						{
							// 使用系统JsonSerializer，确保查询选项可序列化
							optionsJson = JsonSerializer.Serialize(lumpSumOptions);
						}
						
						var fingerprint = new ReportFingerprintInfo
						{
							ReportType = reportWorksheet.Type.ToString(),
							WorksheetHashCode = reportWorksheet.WorksheetHashCode,
							GeneratedAt = reportWorksheet.GeneratedAt,
							CircuitIds = reportWorksheet.CircuitIds ?? new List<Guid>(),
							QueryOptionsJson = optionsJson
						};
						SetReportFingerprint(tb, tr, fingerprint);
					}
					catch (Exception ex)
					{
						ErrorLogger.LogException(ex, "设置集总报告总览指纹信息", "SetReportFingerprint", "BelveTix.AutocadDrawing.Services.DrawingFingerprintService");
					}
					return;

				// Same pattern as LumpSumSummary: the key is the bare enum name, and options are
				// kept only if they are PointToPointQueryOptions.
				case ReportType.PointToPointSummary:
					try
					{
						string optionsJson = null;
						
						// 点对点报告总览的选项是PointToPointQueryOptions类型
						var pointToPointOptions = reportWorksheet.Options as PointToPointQueryOptions;
						if (pointToPointOptions != null)
						{
							// 使用系统JsonSerializer，确保查询选项可序列化
							optionsJson = JsonSerializer.Serialize(pointToPointOptions);
						}
						
						var fingerprint = new ReportFingerprintInfo
						{
							ReportType = reportWorksheet.Type.ToString(),
							WorksheetHashCode = reportWorksheet.WorksheetHashCode,
							GeneratedAt = reportWorksheet.GeneratedAt,
							CircuitIds = reportWorksheet.CircuitIds ?? new List<Guid>(),
							QueryOptionsJson = optionsJson
						};
						SetReportFingerprint(tb, tr, fingerprint);
					}
					catch (Exception ex)
					{
						ErrorLogger.LogException(ex, "设置点对点报告总览指纹信息", "SetReportFingerprint", "BelveTix.AutocadDrawing.Services.DrawingFingerprintService");
					}
					return;

				// Per-circuit decibel loss report keyed as "DecibelLoss_" plus CircuitId, with
				// non-null options of any type serialized.
				case ReportType.DecibelLoss:
					Log.Debug("设置单个回路分贝损失报告指纹 - 开始");

					try
					{
						// 生成回路标识符
						var circuitIdentifier = $"{reportWorksheet.Type}_{reportWorksheet.CircuitId}";
						string optionsJson = null;
						if (reportWorksheet.Options != null)
						{
							// 使用系统JsonSerializer，确保质询选项可序列化
							optionsJson = JsonSerializer.Serialize(reportWorksheet.Options);
						}
						
						var fingerprint = new ReportFingerprintInfo()
						{
							ReportType = circuitIdentifier,
							WorksheetHashCode = reportWorksheet.WorksheetHashCode,
							GeneratedAt = reportWorksheet.GeneratedAt,
							CircuitIds = reportWorksheet.CircuitIds ?? new List<Guid>(),
							QueryOptionsJson = optionsJson
						};

						SetReportFingerprint(tb, tr, fingerprint);
						Log.Debug("设置单个回路分贝损失报告指纹 - 成功");
					}
					catch (Exception ex)
					{
						Log.Error(ex, "设置单个回路分贝损失报告指纹");
						ErrorLogger.LogException(ex, "设置集总分贝损失指纹信息", "SetReportFingerprint", "BelveTix.AutocadDrawing.Services.DrawingFingerprintService");
					}
					return;

				// The summary key is the bare enum name. Options that are not
				// DecibelLossQueryOptions leave QueryOptionsJson null.
				case ReportType.DecibelLossSummary:
					try
					{
						string optionsJson = null;
						// 分贝损失报告的选项是DecibelLossQueryOptions类型
						var decibelLossOptions = reportWorksheet.Options as DecibelLossQueryOptions;
						if (decibelLossOptions != null)
						{
							// 使用系统JsonSerializer，确保查询选项可序列化
							optionsJson = JsonSerializer.Serialize(decibelLossOptions);
						}
						
						var fingerprint = new ReportFingerprintInfo
						{
							ReportType = reportWorksheet.Type.ToString(),
							WorksheetHashCode = reportWorksheet.WorksheetHashCode,
							GeneratedAt = reportWorksheet.GeneratedAt,
							CircuitIds = reportWorksheet.CircuitIds ?? new List<Guid>(),
							QueryOptionsJson = optionsJson
						};
						SetReportFingerprint(tb, tr, fingerprint);
					}
					catch (Exception ex)
					{
						ErrorLogger.LogException(ex, "设置分贝损失报告总览指纹信息", "SetReportFingerprint", "BelveTix.AutocadDrawing.Services.DrawingFingerprintService");
					}
					return;

				// Per-circuit speaker schedule keyed as "SpeakerSchedule_" plus CircuitId. It logs
				// through Serilog as well as ErrorLogger on failure.
				case ReportType.SpeakerSchedule:
					Log.Debug("设置单个回路扬声器时间表指纹 - 开始");

					try
					{
						// 生成回路标识符
						var circuitIdentifier = $"{reportWorksheet.Type}_{reportWorksheet.CircuitId}";
						string optionsJson = null;
						if (reportWorksheet.Options != null)
						{
							// 使用系统JsonSerializer，确保质询选项可序列化
							optionsJson = JsonSerializer.Serialize(reportWorksheet.Options);
						}
						
						var fingerprint = new ReportFingerprintInfo()
						{
							ReportType = circuitIdentifier,
							WorksheetHashCode = reportWorksheet.WorksheetHashCode,
							GeneratedAt = reportWorksheet.GeneratedAt,
							CircuitIds = reportWorksheet.CircuitIds ?? new List<Guid>(),
							QueryOptionsJson = optionsJson
						};

						SetReportFingerprint(tb, tr, fingerprint);
						Log.Debug("设置单个回路扬声器时间表指纹 - 成功");
					}
					catch (Exception ex)
					{
						Log.Error(ex, "设置单个回路扬声器时间表指纹");
						ErrorLogger.LogException(ex, "设置集总扬声器时间表指纹信息", "SetReportFingerprint", "BelveTix.AutocadDrawing.Services.DrawingFingerprintService");
					}
					return;

				// Exact-match summary key. Only SpeakerScheduleQueryOptions are serialized.
				case ReportType.SpeakerScheduleSummary:
					try
					{
						string optionsJson = null;
						// 扬声器时间表报告的选项是SpeakerScheduleQueryOptions类型
						var speakerScheduleOptions = reportWorksheet.Options as SpeakerScheduleQueryOptions;
						if (speakerScheduleOptions != null)
						{
							// 使用系统JsonSerializer，确保查询选项可序列化
							optionsJson = JsonSerializer.Serialize(speakerScheduleOptions);
						}
						
						var fingerprint = new ReportFingerprintInfo
						{
							ReportType = reportWorksheet.Type.ToString(),
							WorksheetHashCode = reportWorksheet.WorksheetHashCode,
							GeneratedAt = reportWorksheet.GeneratedAt,
							CircuitIds = reportWorksheet.CircuitIds ?? new List<Guid>(),
							QueryOptionsJson = optionsJson
						};
						SetReportFingerprint(tb, tr, fingerprint);
					}
					catch (Exception ex)
					{
						ErrorLogger.LogException(ex, "设置扬声器时间表报告总览指纹信息", "SetReportFingerprint", "BelveTix.AutocadDrawing.Services.DrawingFingerprintService");
					}
					return;

				// Keyed by node name, for example NodeName "N1" gives "AssistantTable_N1". Only
				// ReportType and GeneratedAt are set, so this fingerprint carries no
				// WorksheetHashCode, options JSON or worksheet CircuitIds.
				case ReportType.AssistantTable:
					try
					{
						var fingerprint = new ReportFingerprintInfo()
						{
							ReportType = $"{ReportType.AssistantTable.ToString()}_{reportWorksheet.NodeName}",
							GeneratedAt = reportWorksheet.GeneratedAt
						};
						SetReportFingerprint(tb, tr, fingerprint);
					}
					catch (Exception ex)
					{
						ErrorLogger.LogException(ex, "设置AssistantTable表指纹信息", "SetReportFingerprint", "BelveTix.AutocadDrawing.Services.DrawingFingerprintService");
					}
					return;

				// Every report type not listed above ends here without any XData, including
				// DeviceLegend and BillOfMaterial when IsAll is false.
				default:
					// 其他类型不进行指纹校验
					Log.Debug(" 其他类型不进行指纹校验");
					return;
			}

			// Reached only by DeviceLegend or BillOfMaterial with IsAll set. The bare type name is
			// stored, so IsReportTypeMatch needs an exact match for these.
			try
			{
				var fingerprint = new ReportFingerprintInfo
				{
					ReportType = reportWorksheet.Type.ToString(),
					WorksheetHashCode = reportWorksheet.WorksheetHashCode,
					GeneratedAt = reportWorksheet.GeneratedAt,
					CircuitIds = reportWorksheet.CircuitIds ?? new List<Guid>()
				};
				//这个是全局类的指纹信息进行设置
				SetReportFingerprint(tb, tr, fingerprint);
			}
			catch (Exception ex)
			{
				ErrorLogger.LogException(ex, "设置报告表指纹信息", "SetReportFingerprint", "BelveTix.AutocadDrawing.Services.DrawingFingerprintService");
			}
		}

		/// <summary>
		/// 设置图纸实体的报告指纹XData
		/// </summary>
		/// <param name="tableEntity">图纸实体（如Table对象）</param>
		/// <param name="transaction">事务对象</param>
		/// <param name="fingerprint">报告指纹信息</param>
		public void SetReportFingerprint(DBObject tableEntity, Transaction transaction, ReportFingerprintInfo fingerprint)
		{
			// Registers the application name if needed, serializes the fingerprint, splits the
			// bytes into binary chunks after the name entry and assigns them as the object's
			// XData. Any exception is logged and rethrown.
			try
			{
				// 使用已有的图纸 RegAppTable（如 Table 所属的 Database）
				Database db = tableEntity.Database;
				// XData can only be attached under a registered application name, so the
				// RegAppTable entry must exist before the assignment below. The table is opened
				// for read and upgraded only when the name is missing.
				RegAppTable regTable = (RegAppTable)transaction.GetObject(db.RegAppTableId, OpenMode.ForRead);

				// Registers the name once per drawing; later calls find it and skip the write
				// open.
				if (!regTable.Has(SytaRa.Constants.AutoCADXDataConstants.XDATA_APP_NAME_REPORT_FINGERPRINT))
				{
					regTable.UpgradeOpen();
					var regEntry = new RegAppTableRecord() { Name = SytaRa.Constants.AutoCADXDataConstants.XDATA_APP_NAME_REPORT_FINGERPRINT };
					regTable.Add(regEntry);
					// Hands the new record to the transaction, so it is committed or rolled back
					// with the rest of the caller's work.
					transaction.AddNewlyCreatedDBObject(regEntry, true);
					// Returns the table to read mode once the record is added, because the rest of
					// the method does not write to it.
					regTable.DowngradeOpen();
				}

				// 序列化报告指纹信息
				byte[] data = XRecordHelper.SerializeBinaryData(fingerprint);

				// 创建ResultBuffer
				var resultBuffer = new ResultBuffer();

				// 第一个元素：AppName
				resultBuffer.Add(new TypedValue((int)DxfCode.ExtendedDataRegAppName,
					SytaRa.Constants.AutoCADXDataConstants.XDATA_APP_NAME_REPORT_FINGERPRINT));

				// 分割字节数组并添加为BinaryChunk
				var chunks = XRecordHelper.SplitByteArray(data, XRecordHelper.binary_segment_length);
				// Chunks are added in the order SplitByteArray returns them, and
				// GetReportFingerprint depends on that order when it joins them. Assigning XData
				// later replaces what this application name held before, so repeated calls
				// overwrite rather than append.
				foreach (var chunk in chunks)
				{
					// Each binary chunk entry can hold only a limited number of bytes, which is
					// why the serialized data is cut at XRecordHelper.binary_segment_length rather
					// than stored as one value.
					resultBuffer.Add(new TypedValue((int)DxfCode.ExtendedDataBinaryChunk, chunk));
				}

				// 升级打开图纸实体
				tableEntity.UpgradeOpen();

				// 设置XData到图纸实体
				tableEntity.XData = resultBuffer;

				// 释放资源
				resultBuffer.Dispose();
			}
			catch (Exception ex)
			{
				// The null-conditional keeps the message from throwing when fingerprint itself is
				// null.
				ErrorLogger.LogException(ex,
					$"设置报告指纹XData失败，报告类型：{fingerprint?.ReportType}",
					"SetReportFingerprint",
					"BelveTix.AutocadDrawing.Services.DrawingFingerprintService");
				// Rethrows after logging, so the worksheet overload's catch sees the same
				// exception and logs it again.
				throw;
			}
		}

		/// <summary>
		/// 获取图纸实体的报告指纹XData
		/// </summary>
		/// <param name="tableEntity">图纸实体（如Table对象）</param>
		/// <returns>报告指纹信息，如果不存在返回null</returns>
		public ReportFingerprintInfo GetReportFingerprint(DBObject tableEntity)
		{
			// Returns null in three cases: the object has no XData for the fingerprint
			// application, the XData has no binary chunks, or reading or deserializing throws.
			// Otherwise it returns the deserialized fingerprint.
			try
			{
				// 获取图纸实体的XData
				var resultBuffer = tableEntity.GetXDataForApplication(SytaRa.Constants.AutoCADXDataConstants.XDATA_APP_NAME_REPORT_FINGERPRINT);

				if (resultBuffer == null)
				{
					return null;
				}

				var typedValues = resultBuffer.AsArray();
				var binaryChunks = new List<byte[]>();

				// 跳过第一个元素（AppName），收集二进制块
				for (int i = 1; i < typedValues.Length; i++)
				{
					// Entries with any other type code are ignored instead of failing, so only
					// binary chunks feed the merged buffer.
					if (typedValues[i].TypeCode == (int)DxfCode.ExtendedDataBinaryChunk)
					{
						binaryChunks.Add((byte[])typedValues[i].Value);
					}
				}

				// 如果没有二进制块，返回null
				if (binaryChunks.Count == 0)
				{
					// An XData block holding only the application name gives no data to
					// deserialize, so it is treated as no fingerprint.
					return null;
				}

				// 合并所有二进制块
				int totalLength = binaryChunks.Sum(chunk => chunk.Length);
				// Chunks are copied back to back in stored order. For example, chunks of 100, 100
				// and 40 bytes give a 240-byte buffer filled at offsets 0, 100 and 200.
				byte[] mergedData = new byte[totalLength];
				int offset = 0;
				foreach (var chunk in binaryChunks)
				{
					Buffer.BlockCopy(chunk, 0, mergedData, offset, chunk.Length);
					offset += chunk.Length;
				}

				// 反序列化报告指纹信息
				var reportFingerprint = XRecordHelper.DeserializeBinaryData<ReportFingerprintInfo>(mergedData);

				return reportFingerprint;
			}
			catch (Exception ex)
			{
				ErrorLogger.LogException(ex, "",
					"GetReportFingerprint",
					"BelveTix.AutocadDrawing.Services.DrawingFingerprintService");
				// Any failure, including bytes that do not deserialize as ReportFingerprintInfo,
				// is reported as no fingerprint. Callers cannot tell a missing fingerprint from an
				// unreadable one.
				return null;
			}
		}

		/// <summary>
		/// 从图纸数据库中获取报告指纹XData
		/// </summary>
		/// <param name="db">数据库对象</param>
		/// <param name="transaction">事务对象</param>
		/// <param name="tableId">图纸实体ID</param>
		/// <returns>报告指纹信息，如果不存在返回null</returns>
		public ReportFingerprintInfo GetReportFingerprint(Database db, Transaction transaction, ObjectId tableId)
		{
			// Opens the object by id and hands it to the DBObject overload. A null or invalid id
			// returns null without opening anything. An id whose object cannot be opened throws,
			// and the catch also returns null.
			try
			{
				if (tableId.IsNull || !tableId.IsValid)
				{
					return null;
				}

				// 获取图纸实体
				var tableEntity = transaction.GetObject(tableId, OpenMode.ForRead);
				if (tableEntity == null)
				{
					return null;
				}

				// 委托给重载方法处理
				return GetReportFingerprint(tableEntity);
			}
			catch (Exception ex)
			{
				ErrorLogger.LogException(ex, "从数据库对象获取报告指纹时发生致命错误，tableId:{tableId}", "GetReportFingerprint", "BelveTix.AutocadDrawing.Services.DrawingFingerprintService");
				return null;
			}
		}

		/// <summary>
		/// 查找指定类型的报告表
		/// </summary>
		/// <param name="db">数据库对象</param>
		/// <param name="transaction">事务对象</param>
		/// <param name="reportType">报告类型</param>
		/// <returns>匹配的表格ID列表</returns>
		public List<ObjectId> FindReportTablesByType(
			Database db,
			Autodesk.AutoCAD.DatabaseServices.Transaction transaction,
			ReportType reportType)
		{
			// Starts from model space only, so tables reached only through paper space layouts are
			// not found. If the walk throws partway, the ids collected before the failure are
			// still returned.
			var result = new List<ObjectId>();

			try
			{
				var bt = (BlockTable)transaction.GetObject(db.BlockTableId, OpenMode.ForRead);
				// The model space record is looked up by name in the block table and opened for
				// read; nothing in this search writes to the drawing.
				var ms = (BlockTableRecord)transaction.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead);

				FindReportTablesRecursive(ms, transaction, reportType, result, bt);
			}
			catch (Exception ex)
			{
				ErrorLogger.LogException(ex, "", "FindReportTablesByType",
					"BelveTix.AutocadDrawing.Services.DrawingFingerprintService");
			}

			return result;
		}

		/// <summary>
		/// 检查报告类型是否匹配（支持前缀匹配）
		/// </summary>
		/// <param name="fingerprintReportType">指纹中存储的报告类型</param>
		/// <param name="targetReportType">目标报告类型</param>
		/// <returns>是否匹配</returns>
		private bool IsReportTypeMatch(string fingerprintReportType, ReportType targetReportType)
		{
			// A null or empty stored key never matches any report type.
			if (string.IsNullOrEmpty(fingerprintReportType))
				return false;

			var targetReportTypeString = targetReportType.ToString();

			// 对于有回路ID后缀的报告类型（如BatteryCalc_7ECF），需要支持前缀匹配
			if (targetReportType == ReportType.BatteryCalc ||
				targetReportType == ReportType.PanelSummary ||
				targetReportType == ReportType.LumpSum ||
				targetReportType == ReportType.PointToPoint ||
				targetReportType == ReportType.DecibelLoss ||
				targetReportType == ReportType.SpeakerSchedule ||
				targetReportType == ReportType.AssistantTable)
			{
				// For prefix types the "_" is required after the name. For target LumpSum,
				// "LumpSum_abc" and "LumpSum" both match, but "LumpSumSummary" does not, so a
				// per-circuit search never picks up the summary table.
				return fingerprintReportType.StartsWith(targetReportTypeString + "_") ||
					   fingerprintReportType == targetReportTypeString;
			}

			// 其他报告类型进行精确匹配
			return fingerprintReportType == targetReportTypeString;
		}

		/// <summary>
		/// 递归查找报告表
		/// </summary>
		/// <param name="blockRecord">块表记录</param>
		/// <param name="transaction">事务对象</param>
		/// <param name="reportType">报告类型</param>
		/// <param name="result">结果列表</param>
		private void FindReportTablesRecursive(
			BlockTableRecord blockRecord,
			Autodesk.AutoCAD.DatabaseServices.Transaction transaction,
			ReportType reportType,
			List<ObjectId> result,
			BlockTable bt)
		{
			// Checks every entity in the block record. Tables are tested for a matching
			// fingerprint, and block references lead into their definitions only when those are
			// anonymous "*U" blocks that are not dynamic.
			foreach (ObjectId objId in blockRecord)
			{
				var entity = transaction.GetObject(objId, OpenMode.ForRead);

				// 检查是否是表格对象
				if (entity is Autodesk.AutoCAD.DatabaseServices.Table table)
				{
					// Tables without fingerprint XData return null here and are skipped.
					var fingerprint = GetReportFingerprint(entity);
					if (fingerprint != null && IsReportTypeMatch(fingerprint.ReportType, reportType))
					{
						// 检查表格是否在模型空间或其块定义中
						var tableOwner = transaction.GetObject(table.OwnerId, OpenMode.ForRead) as BlockTableRecord;
						// A table owned by model space, or by a block whose name starts with "*T",
						// is accepted directly. A table in any other block definition is accepted
						// only if that definition has at least one block reference.
						if (tableOwner != null)
						{
							// 如果是模型空间的表格，直接添加
							if (string.Equals(tableOwner.Name, BlockTableRecord.ModelSpace, StringComparison.OrdinalIgnoreCase) ||
								tableOwner.Name.StartsWith("*T", StringComparison.OrdinalIgnoreCase))
							{
								result.Add(objId);
							}
							else
							{
								// 检查是否有块引用指向这个块定义
								var blockReferences = tableOwner.GetBlockReferenceIds(true, false);
								// GetBlockReferenceIds is called with directOnly true, so only
								// inserts of this exact definition count, not inserts of blocks
								// that nest it.
								if (blockReferences != null && blockReferences.Count > 0)
								{
									result.Add(objId);
								}
							}
						}
						else
						{
							// When the owner does not open as a BlockTableRecord, the table is
							// still added.
							result.Add(objId);
						}
					}
				}
				else if (entity is BlockReference blockRef)
				{
					// 递归搜索块引用的定义
					try
					{
						var blockRecordEntity = (BlockTableRecord)transaction.GetObject(blockRef.BlockTableRecord, OpenMode.ForRead);
						// Named blocks and dynamic blocks are not searched; only anonymous
						// definitions whose names start with "*U" are walked into.
						if (!blockRecordEntity.IsDynamicBlock &&
							blockRecordEntity.Name.StartsWith("*U"))
						{
							FindReportTablesRecursive(blockRecordEntity, transaction, reportType, result, bt);
						}
					}
					catch (Exception ex)
					{
						// An error in one block reference is logged, and the loop goes on with the
						// next entity.
						ErrorLogger.LogException(ex,
							$"递归处理块引用时发生错误，块名称:{blockRef.Name}",
							"FindReportTablesRecursive",
							"BelveTix.AutocadDrawing.Services.DrawingFingerprintService");
					}
				}
			}
		}

		/// <summary>
		/// 计算设备报告数据的指纹值
		/// </summary>
		/// <param name="devices">设备数据列表</param>
		/// <returns>指纹哈希值</returns>
		public int CalculateDeviceReportFingerprint(List<DeviceReportRow> devices, List<DeviceReportRow> assemblyComponents)
		{
			// Writes one "Device:<id>:<qty>" line per device sorted by DeviceId, then one
			// "Assembly:" line per assembly component, and hashes the text. OrderBy is stable, so
			// equal DeviceIds keep their input order. A null or empty assembly list adds no lines,
			// while a null devices list throws and gives 0.
			try
			{
				// 构建用于生成指纹的字符串
				var fingerprintStringBuilder = new StringBuilder();

				// 按照设备ID排序确保一致性
				var sortedDevices = devices.OrderBy(d => d.DeviceId).ToList();

				foreach (var device in sortedDevices)
				{
					// A device with DeviceId 42 and Quantity 3 adds the line "Device:42:3".
					// AppendLine ends it with Environment.NewLine, so the exact newline is part of
					// the hashed text.
					fingerprintStringBuilder.AppendLine($"Device:{device.DeviceId}:{device.Quantity}");
				}
				//增加套件的组件信息

				if (assemblyComponents != null && assemblyComponents.Any())
				{
					var sortedAssemblys = assemblyComponents.OrderBy(d => d.DeviceId).ToList();
					foreach (var assembly in sortedAssemblys)
					{
						fingerprintStringBuilder.AppendLine($"Assembly:{assembly.DeviceId}:{assembly.Quantity}");
					}
				}

				// 使用SHA256生成哈希
				string fingerprintString = fingerprintStringBuilder.ToString();
				using (SHA256 sha256 = SHA256.Create())
				{
					// Only the first four hash bytes are kept, read in machine byte order. On a
					// little-endian machine, a hash that starts with 01 00 00 00 gives the int 1.
					byte[] hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(fingerprintString));
					// 取前4个字节转换为int
					int fingerprint = BitConverter.ToInt32(hashBytes, 0);
					return fingerprint;
				}
			}
			catch (Exception ex)
			{
				ErrorLogger.LogException(ex, "计算报告数据指纹时发生错误", "CalculateDeviceReportFingerprint", "BelveTix.AutocadDrawing.Services.DrawingFingerprintService");
				return 0; // 返回0表示计算失败
			}
		}

		/// <summary>
		/// 计算设备布线报告的指纹值（简化版本，保持向后兼容）
		/// </summary>
		/// <param name="workingDb">工作数据库</param>
		/// <param name="circuitIds">回路ID列表</param>
		/// <returns>指纹哈希值</returns>
		public int CalculateDeviceScheduleFingerprint(jalnenex.workingdb.WorkingDbModel workingDb, List<Guid> circuitIds)
		{
			// Returns only the hash part of the detailed calculation, which includes its fallback
			// of 0 when that calculation fails.
			var fingerprint = CalculateDeviceScheduleFingerprintDetailed(workingDb, circuitIds).Fingerprint;
			return fingerprint;
		}

		/// <summary>
		/// Keeps only the circuits whose ids are in circuitIds, sorts them by CircuitName and
		/// writes one Circuit line per circuit followed by its CircuitDevice lines sorted by
		/// Sequence. It also records each circuit's device count. Ids with no matching circuit add
		/// no line and no dictionary entry, and duplicate ids do not repeat a circuit because the
		/// filter runs over workingDb.Circuits.
		/// </summary>
		public (int Fingerprint, Dictionary<Guid, int> DeviceCountPerCircuit) CalculateDeviceScheduleFingerprintDetailed(
			jalnenex.workingdb.WorkingDbModel workingDb, List<Guid> circuitIds)
		{
			try
			{
				// 构建用于生成指纹的字符串
				var fingerprintStringBuilder = new StringBuilder();
				var deviceCountPerCircuit = new Dictionary<Guid, int>();

				// 按照回路顺序处理数据
				var orderedCircuits = workingDb.Circuits.ToList()
					.Where(c => circuitIds.Contains(c.CircuitId))
					.OrderBy(c => c.CircuitName)
					.ToList();
				// Takes one snapshot of all circuit devices, which each circuit then filters by
				// CircuitId.
				var orderedCircuitDevices = workingDb.CircuitDevices.ToList();
				int totalDeviceCount = 0;

				// Circuit "B" with two devices and circuit "A" with none are processed as A then
				// B, giving the counts {A: 0, B: 2}. Both circuits also appear in the hash text.
				foreach (var circuit in orderedCircuits)
				{
					// 收集回路信息
					fingerprintStringBuilder.AppendLine($"Circuit:{circuit.CircuitId}:{circuit.CircuitName}");

					// 按照Sequence顺序处理CircuitDevice实体
					var orderedCircuitDevicesForCircuit = orderedCircuitDevices
						.Where(cd => cd.CircuitId == circuit.CircuitId)
						.OrderBy(cd => cd.Sequence)
						.ToList();

					// 记录该回路的设备数量
					deviceCountPerCircuit[circuit.CircuitId] = orderedCircuitDevicesForCircuit.Count;
					totalDeviceCount += orderedCircuitDevicesForCircuit.Count;

					// Each line joins ids, handle, address and both sequence values, so a change
					// to any of them, or a device moving between circuits, changes the hash.
					foreach (var circuitDevice in orderedCircuitDevicesForCircuit)
					{
						// 收集设备信息 - 只收集关键信息用于比较
						fingerprintStringBuilder.AppendLine($"Device:{circuitDevice.CircuitDeviceId}:{circuitDevice.DrawingId}:{circuitDevice.EntityHandle.ToString()}:{circuitDevice.DeviceId}:{circuitDevice.Address}:{circuitDevice.MasterSequence}:{circuitDevice.Sequence}");
					}
				}

				// 使用SHA256生成哈希
				string fingerprintString = fingerprintStringBuilder.ToString();
				using (SHA256 sha256 = SHA256.Create())
				{
					byte[] hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(fingerprintString));
					// 取前4个字节转换为int
					int fingerprint = BitConverter.ToInt32(hashBytes, 0);
					return (fingerprint, deviceCountPerCircuit);
				}
			}
			catch (Exception ex)
			{
				ErrorLogger.LogException(ex, "计算设备布线报告指纹时发生错误",
					"CalculateDeviceScheduleFingerprintDetailed", "BelveTix.AutocadDrawing.Services.DrawingFingerprintService");
				// On failure the caller gets 0 and an empty dictionary, so SetReportFingerprint
				// then stores no device counts.
				return (0, new Dictionary<Guid, int>()); // 返回0和空字典表示计算失败
			}
		}

		/// <summary>
		/// 计算电池报告数据的指纹值
		/// </summary>
		/// <param name="batteryCalcData">电池计算数据</param>
		/// <param name="queryOptions">查询选项</param>
		/// <param name="alarmMinutes">报警时间</param>
		/// <returns>指纹哈希值</returns>
		public int CalculateBatteryCalcFingerprint(
			BatteryCalcRow batteryCalcData,
			 BatteryCalcQueryOptions queryOptions,
				int alarmMinutes)
		{
			// Hashes the panel identity, four option flags, alarmMinutes, the components sorted by
			// PartNo then IsAssemblyPart, and each circuit sorted by name then id together with
			// its device groups sorted by DeviceId then PartNo. Null data or options throw and
			// give 0.
			try
			{
				// 构建用于生成指纹的字符串
				var fingerprintStringBuilder = new StringBuilder();

				// 添加电池报告基本信息
				fingerprintStringBuilder.AppendLine($"BatteryCalc:{batteryCalcData.DrawingId}:{batteryCalcData.EntityHandle}:{batteryCalcData.PartNo}");
				Log.Debug($"电池报告: {batteryCalcData.PartNo}_{batteryCalcData.EntityHandle} 数据参数开始计算！");

				// 添加查询选项
				fingerprintStringBuilder.AppendLine($"QueryOptions:{queryOptions.IncludeChildCircuits}:{queryOptions.IncludeComponentsWithNoCurrent}:{queryOptions.IncludeCircuitsWithNoCurrent}:{queryOptions.ReportIgnoreEmptyCircuits}");
				fingerprintStringBuilder.AppendLine($"Parameters:{alarmMinutes}");

				Log.Debug($"查询选项: IncludeChildCircuits={queryOptions.IncludeChildCircuits}, IncludeComponentsWithNoCurrent={queryOptions.IncludeComponentsWithNoCurrent}, IncludeCircuitsWithNoCurrent={queryOptions.IncludeCircuitsWithNoCurrent}, ReportIgnoreEmptyCircuits={queryOptions.ReportIgnoreEmptyCircuits}");
				Log.Debug($"计算参数: alarmMinutes={alarmMinutes}");

				// 添加组件信息（按PartNo排序）
				var sortedComponents = batteryCalcData.Components.OrderBy(x => x.PartNo).ThenBy(x => x.IsAssemblyPart).ToList();
				Log.Debug($"组件数量: {sortedComponents.Count}");

				foreach (var component in sortedComponents)
				{
					// The F4 format rounds currents to four decimals, so 0.00001 and 0.00002 both
					// print as "0.0000" and leave the hash unchanged. The decimal separator comes
					// from the current culture.
					fingerprintStringBuilder.AppendLine($"Component:{component.PartNo}:{component.Quantity}:{component.StandbyCurrent:F4}:{component.AlarmCurrent:F4}:{component.IsAssemblyPart}");
					Log.Debug($"  组件: {component.PartNo}, 数量: {component.Quantity}, 静备: {component.StandbyCurrent:F4}, 报警: {component.AlarmCurrent:F4}, 是套件: {component.IsAssemblyPart}");
				}

				// 添加回路信息（按CircuitId排序）
				var sortedCircuits = batteryCalcData.Circuits.OrderBy(x => x.CircuitName).ThenBy(x => x.CircuitId).ToList();
				Log.Debug($"回路数量: {sortedCircuits.Count}");

				foreach (var circuit in sortedCircuits)
				{
					fingerprintStringBuilder.AppendLine($"Circuit:{circuit.CircuitId}:{circuit.CircuitName}:{circuit.IsEmpty}:{circuit.UsePowerLimitedCurrent}:{circuit.PowerLimitedStandbyCurrent:F4}:{circuit.CurrentLimit:F4}");
					Log.Debug($"回路: {circuit.CircuitName}, ID: {circuit.CircuitId}, 为空: {circuit.IsEmpty}, 设备组数: {circuit.DeviceGroups.Count}");

					// 添加设备组信息（按DeviceId排序）
					var sortedDeviceGroups = circuit.DeviceGroups.OrderBy(x => x.DeviceId).ThenBy(x => x.PartNo).ToList();
					foreach (var deviceGroup in sortedDeviceGroups)
					{
						// Only groups with a BoostTypeName get the extra segment. It repeats the
						// currents in invariant culture at full precision, so for boosted groups
						// even changes below four decimals alter the hash.
						var boostInfo = deviceGroup.BoostTypeName != null ?
							$":{deviceGroup.BoostTypeName}:{deviceGroup.StandbyMultiplier:F4}:{deviceGroup.AlarmMultiplier:F4}:{deviceGroup.StandbyCurrent.ToString(System.Globalization.CultureInfo.InvariantCulture)}:{deviceGroup.AlarmCurrent.ToString(System.Globalization.CultureInfo.InvariantCulture)}" : "";
						fingerprintStringBuilder.AppendLine($"  DeviceGroup:{deviceGroup.DeviceId}:{deviceGroup.PartNo}:{deviceGroup.Quantity}:{deviceGroup.StandbyCurrent:F4}:{deviceGroup.AlarmCurrent:F4}:{deviceGroup.IsExisting}:{deviceGroup.IsChildCircuitDevice}{boostInfo}");
						Log.Debug($"  设备组: {deviceGroup.PartNo}, 数量: {deviceGroup.Quantity}, 静备: {deviceGroup.StandbyCurrent:F4}, 报警: {deviceGroup.AlarmCurrent:F4}, 子回路: {deviceGroup.IsChildCircuitDevice}");
					}
				}

				// 使用SHA256生成哈希
				string fingerprintString = fingerprintStringBuilder.ToString();
				using (SHA256 sha256 = SHA256.Create())
				{
					byte[] hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(fingerprintString));
					// 取前4个字节转换为int
					int fingerprint = BitConverter.ToInt32(hashBytes, 0);

					Log.Debug($"指纹计算结果: {fingerprint}");
					Log.Debug($"指纹字符串长度: {fingerprintString.Length}");

					return fingerprint;
				}
			}
			catch (Exception ex)
			{
				ErrorLogger.LogException(ex, "计算电池报告数据指纹时发生错误", "CalculateBatteryCalcFingerprint", "BelveTix.AutocadDrawing.Services.DrawingFingerprintService");
				return 0; // 返回0表示计算失败
			}
		}

		/// <summary>
		/// 计算面板总览报告数据的指纹值
		/// </summary>
		/// <param name="panelSummaryData">面板总览数据</param>
		/// <param name="queryOptions">查询选项</param>
		/// <param name="alarmMinutes">报警时间</param>
		/// <returns>指纹哈希值</returns>
		public int CalculatePanelSummaryFingerprint(
			PanelSummaryRow panelSummaryData,
			PanelSummaryQueryOptions queryOptions,
			int alarmMinutes)
		{
			// Nests the battery calculation's int fingerprint as one line, so any change it
			// detects carries into this hash. It then adds the point-to-point flag and one line
			// per circuit detail sorted by CircuitId. A detail with no Cable writes AWG as 0,
			// while a missing Calculations object throws and the method returns 0.
			try
			{
				// 构建用于生成指纹的字符串
				var fingerprintStringBuilder = new StringBuilder();

				// 添加电池计算结果指纹（使用BatteryCalc的指纹计算）
				int batteryCalcFingerprint = CalculateBatteryCalcFingerprint(
					panelSummaryData.BatteryCalc,
					queryOptions.ToBatteryCalcQueryOptions(),
					alarmMinutes);
				fingerprintStringBuilder.AppendLine($"BatteryCalc:{batteryCalcFingerprint}");

				// 添加点对点计算选项
				fingerprintStringBuilder.AppendLine($"UsePointToPointCalc:{queryOptions.UsePointToPointCalc}");

				// 添加分贝计算结果（确保数值列表已计算）
				var circuitDetails = panelSummaryData.CircuitDetails.OrderBy(x => x.CircuitId).ToList();

				foreach (var detail in circuitDetails)
				{
					var calc = detail.Calculations;
					var decibelCalc = detail.DecibelCalculations;

					fingerprintStringBuilder.AppendLine($"CircuitCalc:{detail.CircuitId}:{detail.IncludeVoltageDrop}:{detail.IncludeDecibelLoss}:{calc.StartVoltage:F4}:{calc.TotalVoltageDrop:F4}:{calc.MinVoltage:F4}:{calc.TotalLength:F2}:{decibelCalc.TotalCircuitWatts:F4}:{decibelCalc.StartVoltage:F4}:{decibelCalc.MinVoltage:F4}:{detail.Cable?.AWG ?? 0}");
				}

				// 使用SHA256生成哈希
				string fingerprintString = fingerprintStringBuilder.ToString();
				using (SHA256 sha256 = SHA256.Create())
				{
					byte[] hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(fingerprintString));
					int fingerprint = BitConverter.ToInt32(hashBytes, 0);
					return fingerprint;
				}
			}
			catch (Exception ex)
			{
				ErrorLogger.LogException(ex, "计算面板总览报告数据指纹时发生错误",
					"CalculatePanelSummaryFingerprint",
					"BelveTix.AutocadDrawing.Services.DrawingFingerprintService");
				return 0;
			}
		}

		/// <summary>
		/// 计算单个回路集总报告数据的指纹值
		/// </summary>
		/// <param name="lumpSumData">集总报告数据</param>
		/// <param name="queryOptions">查询选项</param>
		/// <returns>指纹哈希值</returns>
		public int CalculateLumpSumFingerprint(LumpSumRow lumpSumData, LumpSumQueryOptions queryOptions)
		{
			// Hashes the circuit identity, two option flags, the columns sorted by ColumnName,
			// AllCircuitIds sorted, the devices sorted by PartNo then Description, and the
			// calculated totals. The Cable and CardSummary lines are written only when those
			// objects exist, so removing either one changes the hash.
			try
			{
				// 构建用于生成指纹的字符串
				var fingerprintStringBuilder = new StringBuilder();

				// 添加回路基本信息作为指纹标识
				fingerprintStringBuilder.AppendLine($"Circuit:{lumpSumData.Circuit.DrawingId}:{lumpSumData.Circuit.EntityHandle}:{lumpSumData.Circuit.PanelName}:{lumpSumData.Circuit.NodeName}:{lumpSumData.Circuit.CircuitName}");

				// 添加查询选项
				fingerprintStringBuilder.AppendLine($"QueryOptions:{queryOptions.IncludeChildCircuits}:{queryOptions.IgnoreEmptyCircuits}");

				// 添加列配置
				var sortedColumns = queryOptions.ReportColumns.OrderBy(x => x.ColumnName).ToList();
				foreach (var column in sortedColumns)
				{
					fingerprintStringBuilder.AppendLine($"Column:{column.ColumnName}:{column.QueryColumnName}");
				}

				// 添加所有回路ID信息（按CircuitId排序）
				var sortedCircuitIds = lumpSumData.AllCircuitIds.OrderBy(x => x).ToList();
				foreach (var circuitId in sortedCircuitIds)
				{
					fingerprintStringBuilder.AppendLine($"CircuitId:{circuitId}");
				}

				// 添加设备总览信息（按设备ID排序）
				var sortedDevices = lumpSumData.Devices.OrderBy(x => x.PartNo).ThenBy(x => x.Description).ToList();
				foreach (var device in sortedDevices)
				{
					fingerprintStringBuilder.AppendLine($"Device:{device.PartNo}:{device.Description}:{device.Quantity}:{device.RequiredCurrent:F4}:{device.Category}:{device.Manufacturer}");
				}

				// 添加计算结果
				var calc = lumpSumData.Calculations;
				fingerprintStringBuilder.AppendLine($"Calculations:{calc.StartVoltage:F4}:{calc.TotalVoltageDrop:F4}:{calc.MinVoltage:F4}:{calc.TotalCircuitCurrent:F4}:{calc.TotalLength:F2}:{calc.TotalResistance:F4}:{calc.ConnectionCount}:{calc.SpareCircuitCurrent:F4}");

				// 添加回路线缆关键信息
				if (lumpSumData.Cable != null)
				{
					fingerprintStringBuilder.AppendLine($"CircuitCable:{lumpSumData.Cable.CableId}:{lumpSumData.Cable.CableFriendlyName}:{lumpSumData.Cable.ResistanceMft:F6}");
				}

				// 添加卡片(电池)总览信息
				if (lumpSumData.CardSummary != null)
				{
					fingerprintStringBuilder.AppendLine($"CardSummary:{lumpSumData.CardSummary.TotalCardRequiredCurrent:F4}");
					fingerprintStringBuilder.AppendLine($"CardStandby:{lumpSumData.CardSummary.TotalCardStandbyCurrent:F4}");
					fingerprintStringBuilder.AppendLine($"CardWatts:{lumpSumData.CardSummary.TotalCardWatts:F4}");
				}

				// 使用SHA256生成哈希
				string fingerprintString = fingerprintStringBuilder.ToString();
				using (SHA256 sha256 = SHA256.Create())
				{
					byte[] hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(fingerprintString));
					// 取前4个字节转换为int
					int fingerprint = BitConverter.ToInt32(hashBytes, 0);
					return fingerprint;
				}
			}
			catch (Exception ex)
			{
				ErrorLogger.LogException(ex, "计算单个回路集总报告数据指纹时发生错误",
					"CalculateLumpSumFingerprint",
					"BelveTix.AutocadDrawing.Services.DrawingFingerprintService");
				return 0; // 返回0表示计算失败
			}
		}

		/// <summary>
		/// 计算集总报告总览的指纹值
		/// </summary>
		/// <param name="individualCircuitFingerprints">各个回路的指纹值列表</param>
		/// <returns>总览指纹</returns>
		public int CalculateLumpSumSummaryFingerprint(List<int> individualCircuitFingerprints)
		{
			// Sorting makes the result independent of circuit order: [5, -3] and [-3, 5] both hash
			// "LumpSumSummary:", "CircuitCount:2", "CircuitFingerprint:-3" and
			// "CircuitFingerprint:5". The leading label keeps this result apart from the other
			// summary methods given the same list. A null list throws and gives 0.
			try
			{
				var sortedFingerprints = individualCircuitFingerprints.OrderBy(x => x).ToList();

				var fingerprintStringBuilder = new StringBuilder("LumpSumSummary:");
				fingerprintStringBuilder.AppendLine();
				fingerprintStringBuilder.AppendLine($"CircuitCount:{sortedFingerprints.Count}");

				foreach (var fp in sortedFingerprints)
				{
					fingerprintStringBuilder.AppendLine($"CircuitFingerprint:{fp}");
				}

				string fingerprintString = fingerprintStringBuilder.ToString();
				using (SHA256 sha256 = SHA256.Create())
				{
					byte[] hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(fingerprintString));
					int fingerprint = BitConverter.ToInt32(hashBytes, 0);
					return fingerprint;
				}
			}
			catch (Exception ex)
			{
				ErrorLogger.LogException(ex, "计算集总报告总览指纹时发生错误",
					"CalculateLumpSumSummaryFingerprint",
					"BelveTix.AutocadDrawing.Services.DrawingFingerprintService");
				return 0;
			}
		}

		/// <summary>
		/// 计算点对点报告总览的指纹值
		/// </summary>
		/// <param name="individualCircuitFingerprints">各个回路的指纹值列表</param>
		/// <returns>总览指纹</returns>
		public int CalculatePointToPointSummaryFingerprint(List<int> individualCircuitFingerprints)
		{
			try
			{
				// Same procedure as the lump sum summary, but the "PointToPointSummary:" label
				// makes equal input lists give a different hash.
				var sortedFingerprints = individualCircuitFingerprints.OrderBy(x => x).ToList();

				var fingerprintStringBuilder = new StringBuilder("PointToPointSummary:");
				fingerprintStringBuilder.AppendLine();
				fingerprintStringBuilder.AppendLine($"CircuitCount:{sortedFingerprints.Count}");

				foreach (var fp in sortedFingerprints)
				{
					fingerprintStringBuilder.AppendLine($"CircuitFingerprint:{fp}");
				}

				string fingerprintString = fingerprintStringBuilder.ToString();
				using (SHA256 sha256 = SHA256.Create())
				{
					byte[] hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(fingerprintString));
					int fingerprint = BitConverter.ToInt32(hashBytes, 0);
					return fingerprint;
				}
			}
			catch (Exception ex)
			{
				ErrorLogger.LogException(ex, "计算点对点报告总览指纹时发生错误", "CalculatePointToPointSummaryFingerprint", "BelveTix.AutocadDrawing.Services.DrawingFingerprintService");
				return 0;
			}
		}

		/// <summary>
		/// 计算单个回路点对点报告数据的指纹值
		/// </summary>
		/// <param name="pointToPointData">点对点报告数据</param>
		/// <param name="queryOptions">查询选项</param>
		/// <returns>指纹哈希值</returns>
		public int CalculatePointToPointFingerprint(PointToPointRow pointToPointData, PointToPointQueryOptions queryOptions)
		{
			// Like the lump sum fingerprint, with one difference: each device also contributes its
			// AdditionalColumns sorted by key. A null dictionary counts as empty.
			try
			{
				// 构建用于生成指纹的字符串
				var fingerprintStringBuilder = new StringBuilder();

				// 添加回路基本信息作为指纹标识
				fingerprintStringBuilder.AppendLine($"Circuit:{pointToPointData.Circuit.DrawingId}:{pointToPointData.Circuit.EntityHandle}:{pointToPointData.Circuit.PanelName}:{pointToPointData.Circuit.NodeName}:{pointToPointData.Circuit.CircuitName}");

				// 添加查询选项
				fingerprintStringBuilder.AppendLine($"QueryOptions:{queryOptions.IncludeChildCircuits}");

				// 添加列配置
				var sortedColumns = queryOptions.ReportColumns.OrderBy(x => x.ColumnName).ToList();
				foreach (var column in sortedColumns)
				{
					fingerprintStringBuilder.AppendLine($"Column:{column.ColumnName}:{column.QueryColumnName}");
				}

				// 添加所有回路ID信息（按CircuitId排序）
				var sortedCircuitIds = pointToPointData.AllCircuitIds.OrderBy(x => x).ToList();
				foreach (var circuitId in sortedCircuitIds)
				{
					fingerprintStringBuilder.AppendLine($"CircuitId:{circuitId}");
				}

				// 添加设备总览信息（按设备ID排序）
				var sortedDevices = pointToPointData.Devices.OrderBy(x => x.PartNo).ThenBy(x => x.PartNo).ToList();
				foreach (var device in sortedDevices)
				{
					fingerprintStringBuilder.AppendLine($"Device:{device.PartNo}:{device.Description}:{device.Category}:{device.Depth}:{device.ParentPartNo}:{device.IsFromChildCircuit}");

					// 添加附加列的指纹信息（按列名排序）
					var sortedAdditionalColumns = (device.AdditionalColumns ?? new Dictionary<string, object>())
						.OrderBy(x => x.Key).ToList();
					// Floating-point values print with four decimals, and anything else uses
					// ToString, with null printed as empty text. For example, the double 2.5 gives
					// "2.5000", but the int 3 gives "3", so an int 3 and a double 3.0 hash
					// differently.
					foreach (var additionalColumn in sortedAdditionalColumns)
					{
						// 将动态值转为字符串以便指纹计算
						string valueStr = additionalColumn.Value switch
						{
							double d => d.ToString("F4"),
							float f => f.ToString("F4"),
							decimal dec => dec.ToString("F4"),
							_ => additionalColumn.Value?.ToString() ?? ""
						};
						fingerprintStringBuilder.AppendLine($"  AdditionalColumn:{additionalColumn.Key}:{valueStr}");
					}
				}

				// 添加计算结果
				var calc = pointToPointData.Calculations;
				fingerprintStringBuilder.AppendLine($"Calculations:{calc.StartVoltage:F4}:{calc.TotalVoltageDrop:F4}:{calc.TotalVoltageDropPercent:F4}:{calc.MinVoltage:F4}:{calc.TotalCircuitCurrent:F4}:{calc.TotalLength:F2}:{calc.TotalResistance:F4}:{calc.ConnectionCount}:{calc.SpareCircuitCurrent:F4}:{calc.SpareCircuitCurrentPercent:F4}");

				// 添加回路线缆关键信息
				if (pointToPointData.Cable != null)
				{
					// Unlike the lump sum version, this cable line also includes AWG.
					fingerprintStringBuilder.AppendLine($"CircuitCable:{pointToPointData.Cable.CableId}:{pointToPointData.Cable.CableFriendlyName}:{pointToPointData.Cable.ResistanceMft:F6}:{pointToPointData.Cable.AWG}");
				}

				// 添加卡片(电池)总览信息
				if (pointToPointData.CardSummary != null)
				{
					fingerprintStringBuilder.AppendLine($"CardSummary:{pointToPointData.CardSummary.TotalCardRequiredCurrent:F4}");
					fingerprintStringBuilder.AppendLine($"CardStandby:{pointToPointData.CardSummary.TotalCardStandbyCurrent:F4}");
					fingerprintStringBuilder.AppendLine($"CardWatts:{pointToPointData.CardSummary.TotalCardWatts:F4}");
				}

				// 使用SHA256生成哈希
				string fingerprintString = fingerprintStringBuilder.ToString();
				using (SHA256 sha256 = SHA256.Create())
				{
					byte[] hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(fingerprintString));
					// 取前4个字节转换为int
					int fingerprint = BitConverter.ToInt32(hashBytes, 0);
					return fingerprint;
				}
			}
			catch (Exception ex)
			{
				ErrorLogger.LogException(ex, "计算单个回路点对点报告数据指纹时发生错误", "CalculatePointToPointFingerprint", "BelveTix.AutocadDrawing.Services.DrawingFingerprintService");
				return 0; // 返回0表示计算失败
			}
		}

		/// <summary>
		/// Writes the device record as binary XData on the block reference under the circuit-device
		/// application name, using the same steps as SetReportFingerprint: register the name if
		/// missing, serialize, chunk, assign. Failures are logged and rethrown.
		/// </summary>
		public void SetRiserDeviceData(BlockReference blockReference, Transaction transaction, RiserDeviceXData riserData)
		{
			try
			{
				Log.Debug($"开始设置设备数据XData: CircuitDeviceId={riserData.CircuitDeviceId}, BlockRef={blockReference.ObjectId}");

				// 获取RegAppTable并添加应用程序名称（如果不存在）
				Database db = blockReference.Database;
				RegAppTable regTable = (RegAppTable)transaction.GetObject(db.RegAppTableId, OpenMode.ForRead);

				// Registers the circuit-device application name the first time; later calls skip
				// the write open of the table.
				if (!regTable.Has(SytaRa.Constants.AutoCADXDataConstants.XDATA_APP_NAME_CIRCUIT_DEVICE))
				{
					Log.Debug($"RegApp不存在，正在创建: {SytaRa.Constants.AutoCADXDataConstants.XDATA_APP_NAME_CIRCUIT_DEVICE}");

					regTable.UpgradeOpen();
					RegAppTableRecord regEntry = new RegAppTableRecord()
					{
						Name = SytaRa.Constants.AutoCADXDataConstants.XDATA_APP_NAME_CIRCUIT_DEVICE
					};
					regTable.Add(regEntry);
					transaction.AddNewlyCreatedDBObject(regEntry, true);
					regTable.DowngradeOpen();
				}

				// 序列化设备数据
				byte[] data = XRecordHelper.SerializeBinaryData(riserData);
				Log.Debug($"序列化完成，字节长度: {data.Length}");

				// 创建ResultBuffer
				ResultBuffer resultBuffer = new ResultBuffer();

				// 第一个元素：AppName
				resultBuffer.Add(new TypedValue(
					(int)DxfCode.ExtendedDataRegAppName,
					SytaRa.Constants.AutoCADXDataConstants.XDATA_APP_NAME_CIRCUIT_DEVICE
				));

				// 分割字节数组并添加为BinaryChunk
				// 设备数据可能较大，使用127字节块确保兼容性
				byte[][] chunks = XRecordHelper.SplitByteArray(data, XRecordHelper.binary_segment_length);
				Log.Debug($"数据被分割为 {chunks.Length} 个块");

				// Chunk order must be kept, because GetRiserDeviceData joins the chunks in the
				// order they are stored.
				foreach (byte[] chunk in chunks)
				{
					resultBuffer.Add(new TypedValue(
						(int)DxfCode.ExtendedDataBinaryChunk,
						chunk
					));
				}

				// 升级打开块引用
				blockReference.UpgradeOpen();

				// 设置XData到块引用
				blockReference.XData = resultBuffer;

				// 释放资源
				resultBuffer.Dispose();
				Log.Debug($"设置设备数据XData完成: BlockRef={blockReference.ObjectId}");
			}
			catch (Exception ex)
			{
				Log.Error(ex, "设置设备报告数据XData失败");
				ErrorLogger.LogException(
					ex,
					$"设置设备报告数据XData失败，设备ID:{riserData?.CircuitDeviceId}",
					"SetDeviceReportData",
					"BelveTix.AutocadDrawing.Services.DrawingFingerprintService"
				);
				throw;
			}
		}
		/// <summary>
		/// Mirrors GetReportFingerprint for the circuit-device application name. It returns null
		/// when there is no XData, when there are no binary chunks, or when reading or
		/// deserializing fails.
		/// </summary>
		public RiserDeviceXData GetRiserDeviceData(Autodesk.AutoCAD.DatabaseServices.BlockReference blockReference)
		{
			try
			{
				// 获取块引用的XData
				var resultBuffer = blockReference.GetXDataForApplication(SytaRa.Constants.AutoCADXDataConstants.XDATA_APP_NAME_CIRCUIT_DEVICE);

				if (resultBuffer == null)
				{
					Log.Debug($"块引用没有设备数据XData: {blockReference.ObjectId}");
					return null;
				}

				var typedValues = resultBuffer.AsArray();
				var binaryChunks = new List<byte[]>();

				// 跳过第一个元素（AppName），收集二进制块
				for (int i = 1; i < typedValues.Length; i++)
				{
					// Only binary chunk entries after the application name are collected; any
					// other type code is skipped.
					if (typedValues[i].TypeCode == (int)DxfCode.ExtendedDataBinaryChunk)
					{
						binaryChunks.Add((byte[])typedValues[i].Value);
					}
				}

				// 如果没有二进制块，返回null
				if (binaryChunks.Count == 0)
				{
					Log.Debug($"设备数据XData没有BinaryChunk: {blockReference.ObjectId}");
					return null;
				}

				// 合并所有二进制块
				int totalLength = binaryChunks.Sum(chunk => chunk.Length);
				// The chunks are joined back to back in stored order into one buffer of their
				// summed length before deserializing.
				byte[] mergedData = new byte[totalLength];
				int offset = 0;
				foreach (var chunk in binaryChunks)
				{
					Buffer.BlockCopy(chunk, 0, mergedData, offset, chunk.Length);
					offset += chunk.Length;
				}

				Log.Debug($"合并XData块完成，总字节数: {mergedData.Length}");

				// 反序列化设备数据
				var riserData = XRecordHelper.DeserializeBinaryData<RiserDeviceXData>(mergedData);

				return riserData;
			}
			catch (Exception ex)
			{
				Log.Error(ex, "获取设备报告数据XData失败");
				ErrorLogger.LogException(ex, "", "GetDeviceReportData",
					"BelveTix.AutocadDrawing.Services.DrawingFingerprintService");
				return null;
			}
		}

		/// <summary>
		/// 查找图纸中所有设备元素（包括嵌套块中的设备元素）
		/// </summary>
		/// <param name="db">数据库对象</param>
		/// <param name="tr">事务对象</param>
		/// <returns>设备数据列表</returns>
		public List<RiserDeviceXData> FindRiserDeviceElements(Database db, Transaction tr)
		{
			// Collects device records from model space and every block definition reached from it.
			// One processedBlocks set is shared across the whole walk, so each definition's
			// contents are scanned once. If two model space inserts of definition D each carry
			// XData, both are added, but a device nested inside D is added only once.
			var devices = new List<RiserDeviceXData>();
			var processedBlocks = new HashSet<ObjectId>();
			try
			{
				Log.Debug("开始查找设备元素");

				// Model space is the only starting point; paper space layouts are not walked.
				var bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;

				// 从模型空间开始递归查找
				var ms = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;
				FindRiserDeviceElementsRecursive(ms, tr, bt, devices, processedBlocks);

				Log.Debug($"查找完成，共找到 {devices.Count} 个设备元素");
			}
			catch (Exception ex)
			{
				Log.Error(ex, "查找设备元素时发生错误");
				ErrorLogger.LogException(ex, "", "FindRiserDeviceElements", "BelveTix.AutocadDrawing.Services.DrawingFingerprintService");
			}
			return devices;
		}

		/// <summary>
		/// 递归查找设备元素
		/// </summary>
		/// <param name="blockRecord">当前块记录</param>
		/// <param name="tr">事务对象</param>
		/// <param name="bt">块表</param>
		/// <param name="devices">设备数据列表</param>
		/// <param name="processedBlocks">已处理的块集合（防止循环引用）</param>
		private void FindRiserDeviceElementsRecursive(
			BlockTableRecord blockRecord,
			Transaction tr,
			BlockTable bt,
			List<RiserDeviceXData> devices,
			HashSet<ObjectId> processedBlocks)
		{
			// 防止循环引用导致无限递归
			if (processedBlocks.Contains(blockRecord.ObjectId))
			{
				return;
			}
			// The record is marked before its entities are read, so a definition that reaches
			// itself through nested inserts stops at the check above.
			processedBlocks.Add(blockRecord.ObjectId);

			int blockRefCount = 0;
			int deviceCount = 0;

			foreach (ObjectId objId in blockRecord)
			{
				// Every entity is opened for read, but only block references are examined further.
				var entity = tr.GetObject(objId, OpenMode.ForRead);

				// 只处理块引用，跳过其他类型以提高性能
				if (entity is BlockReference blockRef)
				{
					blockRefCount++;

					// 检查当前块引用是否是设备元素
					var deviceData = GetRiserDeviceData(blockRef);
					// A block reference counts as a device only when its own XData yields a
					// record; its definition is searched further down either way.
					if (deviceData != null)
					{
						deviceCount++;
						devices.Add(deviceData);
						Log.Debug($"在块 '{blockRecord.Name}' 中找到设备: CircuitDeviceId={deviceData.CircuitDeviceId}");
					}

					// 递归检查块引用的定义
					// 静默跳过无效的block引用，避免产生无意义的异常和日志
					if (!blockRef.BlockTableRecord.IsNull)
					{
						try
						{
							var blockRecordEntity = tr.GetObject(blockRef.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
							// Layout records are not entered, so a reference cannot lead the walk
							// back into model space or a paper space layout.
							if (blockRecordEntity != null && !blockRecordEntity.IsLayout)
							{
								FindRiserDeviceElementsRecursive(blockRecordEntity, tr, bt, devices, processedBlocks);
							}
						}
						catch
						{
							// 静默跳过无效block，不记录异常日志
							// 这些通常是外部引用、损坏的定义或不在当前图纸的block
							continue;
						}
					}
				}
			}

			// 只有在找到块引用或设备的块才输出日志
			if (blockRefCount > 0)
			{
				// The two counters feed only this log line, which is skipped for blocks that
				// contain no block references.
				Log.Debug($"块 '{blockRecord.Name}': 找到 {blockRefCount} 个块引用, {deviceCount} 个设备元素");
			}
		}

		/// <summary>
		/// Hashes the child-circuit flag, the column names sorted and joined with "|", the devices
		/// sorted by PartNo then DeviceId, and six circuit values at two decimals. Columns "B" and
		/// "A" give "ReportColumns:A|B", and a null or empty column list writes no column line at
		/// all.
		/// </summary>
		public int CalculateDecibelLossFingerprint(List<DecibelLossDevice> devices,
		   CircuitCalculationData circuitData, DecibelLossQueryOptions queryOptions)
		{
			try
			{
				// 构建用于生成指纹的字符串
				var fingerprintStringBuilder = new StringBuilder();

				// 添加查询选项
				fingerprintStringBuilder.AppendLine($"QueryOptions:{queryOptions.IncludeChildCircuits}");

				// 添加列配置
				if (queryOptions.ReportColumns?.Count > 0)
				{
					// Only QueryColumnName is used, so renaming a column's display name does not
					// change this hash.
					var sortedColumns = string.Join("|", queryOptions.ReportColumns.Select(c => c.QueryColumnName).OrderBy(n => n));
					fingerprintStringBuilder.AppendLine($"ReportColumns:{sortedColumns}");
				}

				// 添加设备数据（按PartNo和DeviceId排序确保一致性）
				var sortedDevices = devices.OrderBy(d => d.PartNo).ThenBy(d => d.DeviceId).ToList();
				foreach (var device in sortedDevices)
				{
					// 只收集关键信息用于比较
					fingerprintStringBuilder.AppendLine(
						$"DecibelDevice:{device.PartNo}:{device.Description}:{device.Quantity}:{device.DecibelLoss:F2}");
				}

				// 添加计算参数
				fingerprintStringBuilder.AppendLine(
					$"CircuitData:{circuitData.StartVoltage:F2}:{circuitData.TotalVoltageDrop:F2}:{circuitData.MinVoltage:F2}:{circuitData.TotalCircuitCurrent:F2}:{circuitData.TotalLength:F2}:{circuitData.TotalResistance:F2}");

				// 使用SHA256生成哈希
				string fingerprintString = fingerprintStringBuilder.ToString();
				using (SHA256 sha256 = SHA256.Create())
				{
					byte[] hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(fingerprintString));
					// 取前4个字节转换为int
					int fingerprint = BitConverter.ToInt32(hashBytes, 0);
					return fingerprint;
				}
			}
			catch (Exception ex)
			{
				ErrorLogger.LogException(ex, "计算分贝损失报告指纹时发生错误",
					"CalculateDecibelLossFingerprint",
					"BelveTix.AutocadDrawing.Services.DrawingFingerprintService");
				return 0; // 返回0表示计算失败
			}
		}

		/// <summary>
		/// 计算分贝损失报告总览指纹
		/// </summary>
		/// <param name="individualFingerprints">各回路指纹列表</param>
		/// <returns>总览指纹</returns>
		public int CalculateDecibelLossSummaryFingerprint(List<int> individualFingerprints)
		{
			// Same sorted-list procedure as the other summaries, with the "DecibelLossSummary:"
			// label separating its hashes from theirs.
			try
			{
				// 对各回路指纹进行排序和组合
				var sortedFingerprints = individualFingerprints.OrderBy(x => x).ToList();

				// 构建组合字符串
				var combinedStringBuilder = new StringBuilder("DecibelLossSummary:");
				combinedStringBuilder.AppendLine();
				combinedStringBuilder.AppendLine($"CircuitCount:{sortedFingerprints.Count}");

				foreach (var fp in sortedFingerprints)
				{
					combinedStringBuilder.AppendLine($"CircuitFingerprint:{fp}");
				}

				// 计算总体指纹
				string combinedString = combinedStringBuilder.ToString();
				using (SHA256 sha256 = SHA256.Create())
				{
					byte[] hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(combinedString));
					int fingerprint = BitConverter.ToInt32(hashBytes, 0);

					return fingerprint;
				}
			}
			catch (Exception ex)
			{
				ErrorLogger.LogException(ex, "计算分贝损失总览指纹时发生错误",
					"CalculateDecibelLossSummaryFingerprint",
					"BelveTix.AutocadDrawing.Services.DrawingFingerprintService");
				return 0; // 返回0表示计算失败
			}
		}

		/// <summary>
		/// 计算单个回路扬声器时间表报告数据的指纹值
		/// </summary>
		public int CalculateSpeakerScheduleFingerprint(List<SpeakerScheduleDevice> devices,
			CircuitCalculationData circuitData, SpeakerScheduleQueryOptions queryOptions)
		{
			// Devices are hashed in the order given, not sorted, so passing the same devices in a
			// different order gives a different fingerprint. Each device line includes
			// CircuitDeviceId, branch and sequence data, followed by its additional columns sorted
			// by key.
			try
			{
				// 构建用于生成指纹的字符串
				var fingerprintStringBuilder = new StringBuilder();

				// 添加查询选项
				fingerprintStringBuilder.AppendLine($"QueryOptions:{queryOptions.IncludeChildCircuits}");

				// 添加列配置
				if (queryOptions.ReportColumns?.Count > 0)
				{
					var sortedColumns = string.Join("|", queryOptions.ReportColumns.Select(c => c.QueryColumnName).OrderBy(n => n));
					fingerprintStringBuilder.AppendLine($"ReportColumns:{sortedColumns}");
				}

				// 添加设备数据
				foreach (var device in devices)
				{
					fingerprintStringBuilder.AppendLine(
						$"SpeakerDevice:{device.CircuitDeviceId}:{device.PartNo}:{device.Description}:{device.Category}:{device.BranchNo}:{device.MasterSequence}:{device.Depth}:{device.IsFromChildCircuit}");

					// 添加附加列的指纹信息（按列名排序）
					if (device.AdditionalColumns?.Count > 0)
					{
						var sortedEntries = device.AdditionalColumns.OrderBy(x => x.Key).ToList();
						foreach (var entry in sortedEntries)
						{
							// 将动态值转为字符串以便指纹计算
							string valueStr = entry.Value switch
							{
								double d => d.ToString("F4"),
								float f => f.ToString("F4"),
								decimal dec => dec.ToString("F4"),
								_ => entry.Value?.ToString() ?? ""
							};
							fingerprintStringBuilder.AppendLine($"  AdditionalColumn:{entry.Key}:{valueStr}");
						}
					}
				}

				// 添加计算参数
				fingerprintStringBuilder.AppendLine(
					$"CircuitData:{circuitData.StartVoltage:F2}:{circuitData.TotalVoltageDrop:F2}:{circuitData.MinVoltage:F2}:{circuitData.TotalCircuitCurrent:F2}:{circuitData.TotalLength:F2}:{circuitData.TotalResistance:F2}");

				// The card watt limit is part of the hash, so changing it alone marks the speaker
				// schedule as changed.
				fingerprintStringBuilder.AppendLine(
					$"CardWattLimit:{circuitData.CardWattLimit:F2}");

				// 使用SHA256生成哈希
				string fingerprintString = fingerprintStringBuilder.ToString();
				using (SHA256 sha256 = SHA256.Create())
				{
					byte[] hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(fingerprintString));
					int fingerprint = BitConverter.ToInt32(hashBytes, 0);
					return fingerprint;
				}
			}
			catch (Exception ex)
			{
				ErrorLogger.LogException(ex, "计算扬声器时间表指纹时发生错误",
					"CalculateSpeakerScheduleFingerprint",
					"BelveTix.AutocadDrawing.Services.DrawingFingerprintService");
				return 0;
			}
		}

		/// <summary>
		/// 计算扬声器时间表报告总览指纹
		/// </summary>
		/// <param name="individualFingerprints">各回路指纹列表</param>
		/// <returns>总览指纹</returns>
		public int CalculateSpeakerScheduleSummaryFingerprint(List<int> individualFingerprints)
		{
			// Sorts the per-circuit ints and hashes them under the "SpeakerScheduleSummary:" label
			// with a count line. An empty list still hashes the label and "CircuitCount:0".
			try
			{
				// 对各回路指纹进行排序和组合
				var sortedFingerprints = individualFingerprints.OrderBy(x => x).ToList();

				// 构建组合字符串
				var combinedStringBuilder = new StringBuilder("SpeakerScheduleSummary:");
				combinedStringBuilder.AppendLine();
				combinedStringBuilder.AppendLine($"CircuitCount:{sortedFingerprints.Count}");

				foreach (var fp in sortedFingerprints)
				{
					combinedStringBuilder.AppendLine($"CircuitFingerprint:{fp}");
				}

				// 计算总体指纹
				string combinedString = combinedStringBuilder.ToString();
				using (SHA256 sha256 = SHA256.Create())
				{
					byte[] hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(combinedString));
					int fingerprint = BitConverter.ToInt32(hashBytes, 0);

					return fingerprint;
				}
			}
			catch (Exception ex)
			{
				ErrorLogger.LogException(ex, "计算扬声器时间表总览指纹时发生错误",
					"CalculateSpeakerScheduleSummaryFingerprint",
					"BelveTix.AutocadDrawing.Services.DrawingFingerprintService");
				return 0;
			}
		}
	}
}
