/*
 * Checks that the device-schedule report still matches the working database by plugging
 * device-specific behaviour into the ReportValidationRule base. Each hook asks the fingerprint
 * service for a detailed fingerprint over the circuits listed in the stored fingerprint, which
 * gives a hash and a per-circuit device count. RecalculateFingerprint builds a fresh fingerprint
 * for comparison, and AnalyzeChanges turns per-circuit count differences into a message.
 * ValidateAdditional separately flags circuits that have devices but are absent from the stored
 * list, and the result overrides tag outcomes with details.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using jalnenex.workingdb;
using BelveTix.AutocadDrawing.Interfaces;
using BelveTix.DependencyInjection;
using BelveTix.DesignAssistant.Rules.Abstractions;
using SytaRa.Logging;
using BelveTix.DesignAssistant.Validation.Models;
using ValidationResult = BelveTix.DesignAssistant.Validation.Models.ValidationResult;
using BelveTix.Reports.Models;

namespace BelveTix.DesignAssistant.Rules.Precheck.Report
{
    /// <summary>
    /// [МОНГОЛ] Төхөөрөмжийн жагсаалтын хэрэгслийн мета мэдээлэл шалгах дүрэм
    /// [RU] Правило проверки метаданных отчета "Ведомость устройств"
    /// [EN] Device schedule tool report metadata rule
    /// </summary>
    public class DeviceScheduleRule : ReportValidationRule
    {
        /// <summary>
        /// Passing null, the default, resolves the fingerprint service from the ServiceLocator, so
        /// parameterless construction depends on that registration.
        /// </summary>
        public DeviceScheduleRule(IDrawingFingerprintService reportFingerprintService = null)
            : base(reportFingerprintService ?? ServiceLocator.GetRequiredService<IDrawingFingerprintService>())
        {
        }

        public override string RuleId => "REPORT_DEVICE_SCHEDULE";
        public override string RuleName => "Төхөөрөмжийн жагсаалтын шалгалт";
        public override string Description => "Төхөөрөмжийн жагсаалтын хэрэгслийн мета мэдээлэл шалгах";
        public override ValidationRuleType RuleType => ValidationRuleType.ProjectMetadata;
        public override ValidationSeverity Severity => ValidationSeverity.High;

        protected override ReportType ReportType => ReportType.DeviceSchedule;

        public override RuleCategory Category => RuleCategory.Report;

        protected override AutocadDrawing.Models.ReportFingerprintInfo RecalculateFingerprint(
            WorkingDbModel workingDb,
            AutocadDrawing.Models.ReportFingerprintInfo storedFingerprint)
        {
            // The stored circuit list is passed in and carried into the new fingerprint, so both
            // fingerprints cover the same circuits; GeneratedAt is the current UTC time.
            var result = ReportFingerprintService.CalculateDeviceScheduleFingerprintDetailed(
                workingDb,
                storedFingerprint.CircuitIds);

            return new AutocadDrawing.Models.ReportFingerprintInfo
            {
                ReportType = "DeviceSchedule",
                WorksheetHashCode = result.Fingerprint,
                GeneratedAt = DateTime.UtcNow,
                CircuitIds = storedFingerprint.CircuitIds,
                DeviceCountPerCircuit = result.DeviceCountPerCircuit
            };
        }

        protected override string AnalyzeChanges(
            AutocadDrawing.Models.ReportFingerprintInfo storedFingerprint,
            WorkingDbModel workingDb)
        {
            // The counts are recomputed here rather than taken from RecalculateFingerprint, so the
            // service is called again for the same circuits.
            var result = ReportFingerprintService.CalculateDeviceScheduleFingerprintDetailed(
                workingDb,
                storedFingerprint.CircuitIds);

            var changeDetail = BuildDeviceChangeDetail(
                storedFingerprint.DeviceCountPerCircuit,
                result.DeviceCountPerCircuit,
                workingDb);

            return changeDetail;
        }

        protected override string ValidateAdditional(
            WorkingDbModel workingDb,
            AutocadDrawing.Models.ReportFingerprintInfo storedFingerprint,
            int tableCount)
        {
            // ValidateCircuitCount returns null when nothing is wrong and returns message text
            // otherwise.
            var deviceCountError = ValidateCircuitCount(workingDb, storedFingerprint.CircuitIds);
            return deviceCountError;
        }

        protected override ValidationResult CreateMissingReportResult()
        {
            // The action_taken detail is added to the base result both here and for out-of-date
            // reports, and names the device-schedule creation step.
            return base.CreateMissingReportResult()
                .WithDetail("action_taken", "create_device_schedule");
        }

        protected override ValidationResult CreateOutOfDateResult(
            WorkingDbModel workingDb,
            AutocadDrawing.Models.ReportFingerprintInfo storedFingerprint,
            AutocadDrawing.Models.ReportFingerprintInfo currentFingerprint)
        {
            return base.CreateOutOfDateResult(workingDb, storedFingerprint, currentFingerprint)
                .WithDetail("action_taken", "create_device_schedule");
        }

        protected override ValidationResult CreateSuccessResult(
            AutocadDrawing.Models.ReportFingerprintInfo storedFingerprint,
            DateTime generatedDate,
            WorkingDbModel workingDb)
        {
            // The circuit count in the message comes from the stored list, while the device total
            // is recomputed from the current database.
            var deviceCountPerCircuit = ReportFingerprintService
                .CalculateDeviceScheduleFingerprintDetailed(workingDb, storedFingerprint.CircuitIds)
                .DeviceCountPerCircuit;

            // An empty count dictionary sums to 0.
            var totalDevices = System.Linq.Enumerable.Sum(deviceCountPerCircuit.Values);

            // generatedDate is formatted with a 24-hour clock, for example 2000-01-01 14:05:09.
            return ValidationResult.Pass(RuleName,
                    $"✅ Төхөөрөмжийн жагсаалт (Device Schedule) нь {storedFingerprint.CircuitIds.Count} хэлхээний {totalDevices} төхөөрөмжтэй актив байна")
                .WithDetail("report_type", "DeviceSchedule")
                .WithDetail("circuits_covered", storedFingerprint.CircuitIds.Count.ToString())
                .WithDetail("total_devices", totalDevices.ToString())
                .WithDetail("report_created", generatedDate.ToString("yyyy-MM-dd HH:mm:ss"));
        }

        /// <summary>
        /// [МОНГОЛ] Төхөөрөмжийн тооны өөрчлөлтийг илрүүлэх (per-circuit)
        /// [RU] Обнаружение изменения количества устройств (per-circuit)
        /// [EN] Detect device count change (per-circuit)
        /// </summary>
        private string BuildDeviceChangeDetail(
            Dictionary<Guid, int> storedCounts,
            Dictionary<Guid, int> currentCounts,
            WorkingDbModel workingDb)
        {
            try
            {
                // The union includes circuits that appear on only one side, and a missing side is
                // then counted as 0 devices.
                var allCircuitIds = new HashSet<Guid>(storedCounts.Keys);
                allCircuitIds.UnionWith(currentCounts.Keys);

                // ToDictionary below throws if two circuits share an Id, and the catch block then
                // returns the generic error text.
                var changes = new List<string>();
                // A circuit with a null name falls back to its Id text.
                var circuitNames = workingDb.Circuits
                    .ToList()
                    .Where(c => allCircuitIds.Contains(c.CircuitId))
                    .ToDictionary(c => c.CircuitId, c => c.CircuitName ?? c.CircuitId.ToString());

                foreach (var circuitId in allCircuitIds)
                {
                    // For stored {A:3} and current {A:5, B:2}, this yields "A: 3→5 (+2)" and "B:
                    // 0→2 (+2)".
                    var stored = storedCounts.ContainsKey(circuitId) ? storedCounts[circuitId] : 0;
                    var current = currentCounts.ContainsKey(circuitId) ? currentCounts[circuitId] : 0;

                    if (stored != current)
                    {
                        // A circuit that no longer exists in the database has no name entry and is
                        // shown by its Guid text.
                        var name = circuitNames.ContainsKey(circuitId)
                            ? circuitNames[circuitId]
                            : circuitId.ToString();
                        var diff = current - stored;
                        // Negative values already carry a minus sign, and zero cannot occur here
                        // because stored differs from current.
                        var diffStr = diff > 0 ? $"+{diff}" : diff.ToString();
                        changes.Add($"{name}: {stored}→{current} ({diffStr})");
                    }
                }

                // When nothing changed, the message reports the current total and the number of
                // circuits counted.
                if (changes.Count == 0)
                {
                    var totalCurrent = System.Linq.Enumerable.Sum(currentCounts.Values);
                    return $"Төхөөрөмжийн тоо өөрчлөгдөөгүй ({totalCurrent} төхөөрөмж, {currentCounts.Count} хэлхээ)";
                }

                // Up to five changed circuits are listed individually; from six on, only totals
                // are shown. For example, six changes with totals 40→46 give "(нийт 40→46, +6)",
                // and rises and falls that cancel out show "0".
                if (changes.Count <= 5)
                {
                    return $"{changes.Count} хэлхээнд төхөөрөмжийн тоо өөрчлөгдсөн: {string.Join(", ", changes)}";
                }

                var totalStored = System.Linq.Enumerable.Sum(storedCounts.Values);
                var totalCurrentCount = System.Linq.Enumerable.Sum(currentCounts.Values);
                var totalDiff = totalCurrentCount - totalStored;
                var totalDiffStr = totalDiff > 0 ? $"+{totalDiff}" : totalDiff.ToString();
                return $"{changes.Count} хэлхээнд төхөөрөмжийн тоо өөрчлөгдсөн (нийт {totalStored}→{totalCurrentCount}, {totalDiffStr})";
            }
            catch (Exception ex)
            {
                // The exception is logged under the AnalyzeChanges operation name, and a fixed
                // message replaces the change detail so validation can continue.
                ErrorLogger.LogException(ex, "AnalyzeChanges", "DeviceScheduleRule", "DesignAssistant", 146);
                return "Төхөөрөмжийн тооны өөрчлөлтийн талаарх дэлгэрэнгүй мэдээлэл боловсруулахад алдаа гарлаа";
            }
        }

        private string ValidateCircuitCount(WorkingDbModel workingDb, List<Guid> storedCircuitIds)
        {
            try
            {
                // Only circuits that still exist are considered, so devices pointing at deleted
                // circuits are ignored.
                var actualCircuits = workingDb.Circuits.ToList()
                    .Select(c => c.CircuitId)
                    .ToList();

                // Distinct reduces the devices to the set of existing circuits that hold at least
                // one device.
                var devicesInCircuits = workingDb.CircuitDevices
                    .ToList()
                    .Where(cd => actualCircuits.Contains(cd.CircuitId))
                    .Select(cd => cd.CircuitId)
                    .Distinct()
                    .ToList();

                // Only circuits that have devices but are missing from the report are flagged;
                // report circuits that are now empty are not. For example, devices in A, B and C
                // with stored [A, B] give 1 missing, 3 in total and 2 in the report.
                var missingCircuits = devicesInCircuits.Except(storedCircuitIds).ToList();
                if (missingCircuits.Any())
                {
                    return $"Тайланд байхгүй хэлхээ: {missingCircuits.Count} хэлхээ (нийт {devicesInCircuits.Count} хэлхээ, тайлант {storedCircuitIds.Count} хэлхээ байна)";
                }

                // Null tells the base class that there is no additional problem.
                return null;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(ex, "ValidateCircuitCount", "DeviceScheduleRule", "DesignAssistant", 195);
                // Unlike the change-detail path, this message appends the exception text.
                return "Хэлхээний тоог шалгахад алдаа гарлаа: " + ex.Message;
            }
        }
    }
}
