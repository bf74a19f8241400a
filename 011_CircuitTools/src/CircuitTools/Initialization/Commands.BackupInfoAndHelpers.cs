/*
 * Implements the atbackup_info AutoCAD command, which reads every XRecord entry stored in the
 * active drawing, sorts the entries into groups by key and shows their sizes and counts in a
 * message box. Profile entries are read a second time so their stored text can be listed, and one
 * of them is shown as a local date and time when it parses as one. The rest of the file holds
 * small static helpers for this partial Commands class: byte-size and stopwatch formatting,
 * file-name cleanup, case-insensitive replacement, adding numbered panel points, and showing news
 * notifications.
 */
using System.Diagnostics;
using System.IO;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

using CircuitTools.Logging;

using zalrora.Helpers;

using Autodesk.AutoCAD.Runtime;

using SytaRa.DependencyInjection;
using SytaRa.Services;
using BelveTix.AutocadDrawing.Helpers;

using Serilog;

using Exception = System.Exception;

using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using Point = zalrora.PanelUI.Point;

namespace CircuitTools.Initialization
{
    public partial class Commands
    {
        [CommandMethod("atbackup_info")]
        [LogCommand]
        public void atbackup_info()
        {
            // The null-conditional chain yields null when there is no document manager or no
            // active document, and the command then returns without any message.
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager?.MdiActiveDocument;
            if(doc == null)
            {
                return;
            }

            var ed = doc.Editor;
            var db = doc.Database;
            try
            {
                List<(string key, long size)> allEntries;
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    // All entries are read in one transaction that is committed straight away, so
                    // the grouping below works on the returned list alone.
                    allEntries = XRecordHelper.GetAllXRecordEntries(db, tr);
                    tr.Commit();
                }

                if(allEntries.Count == 0)
                {
                    WindowHelper.ShowMessageBox("No backup data exists for this drawing.",
                        "Project File Backup", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                long cwSize = 0, layoutSize = 0;
                int layoutCount = 0;
                long profileSize = 0;
                var profiles = new List<(string key, long size)>();
                long otherSize = 0;
                var others = new List<(string key, long size)>();

                // Each entry goes into exactly one bucket, so the bucket counts add up to the
                // total item count. JALNENEX_CW keeps only the last size seen if the key occurs twice.
                foreach(var (key, size) in allEntries)
                {
                    if(key == "JALNENEX_CW")
                        cwSize = size;
                    else if(key.StartsWith("JALNENEX_LAYOUT_"))
                    {
                        layoutCount++;
                        layoutSize += size;
                    }
                    else if(key == "JALNENEX_PROFILE_INI" || key == "JALNENEX_PROJECTFILES" || key == "JALNENEX_PROFILE_NAME")
                    {
                        profileSize += size;
                        profiles.Add((key, size));
                    }
                    else
                    {
                        otherSize += size;
                        others.Add((key, size));
                    }
                }

                // The total is summed over every entry rather than over the groups, so it also
                // counts a JALNENEX_CW entry that the size check below leaves out.
                long totalSize = allEntries.Sum(e => e.size);

                StringBuilder info = new StringBuilder("This project file has a backup.\n");
                info.AppendLine();
                info.AppendLine(new string('-', 40));
                info.AppendLine();

                // A group line is printed only when that group has something in it, so a
                // JALNENEX_CW entry of size 0 still counts in Total items but gets no line of its
                // own.
                if(cwSize > 0)
                    info.AppendLine($"Circuit window data:  {FormatByteSize(cwSize)}");
                if(layoutCount > 0)
                    info.AppendLine($"Layout visibility:     {layoutCount} tabs, {FormatByteSize(layoutSize)}");
                if(profiles.Count > 0)
                    info.AppendLine($"Profiles:             {profiles.Count} entries, {FormatByteSize(profileSize)}");
                if(others.Count > 0)
                    info.AppendLine($"Other data:           {others.Count} entries, {FormatByteSize(otherSize)}");

                info.AppendLine();
                info.AppendLine($"Total items:          {allEntries.Count}");
                info.AppendLine($"Total size:           {FormatByteSize(totalSize)}");

                // Show profile names
                if(profiles.Count > 0)
                {
                    info.AppendLine();
                    info.AppendLine("Profiles:");
                    foreach(var (key, size) in profiles)
                    {
                        // Each profile key opens its own short transaction, and it is committed
                        // before the bytes are decoded. A null result is shown as "Unknown".
                        using (var tr = db.TransactionManager.StartTransaction())
                        {
                            var bytes = XRecordHelper.GetXRecordRawBytes(db, tr, key);
                            tr.Commit();
                            var str = bytes != null ? Encoding.UTF8.GetString(bytes) : "Unknown";
                            // Format datetime values as local time
                            if(key == "JALNENEX_PROJECTFILES" && DateTime.TryParse(str, null, System.Globalization.DateTimeStyles.RoundtripKind,
                                   out var dt))
                            {
                                // Only JALNENEX_PROJECTFILES is treated as a timestamp. RoundtripKind
                                // keeps a UTC or offset marker, so ToLocalTime converts correctly;
                                // a value with no marker is Unspecified and ToLocalTime treats it
                                // as UTC.
                                str = dt.ToLocalTime().ToString("d MMM yyyy, h:mm tt");
                            }

                            // Profile values other than a parsed timestamp are listed as their
                            // decoded UTF-8 text, and so is a JALNENEX_PROJECTFILES value that
                            // fails to parse.
                            info.AppendLine($"  {key}: {str}");
                        }
                    }
                }

                // Show other entries
                if(others.Count > 0)
                {
                    info.AppendLine();
                    info.AppendLine("Other data:");
                    foreach(var (key, size) in others)
                    {
                        // Other entries are listed by size only, because their contents are not
                        // read.
                        info.AppendLine($"  {key}: {FormatByteSize(size)}");
                    }
                }

                WindowHelper.ShowMessageBox(info.ToString(),
                    "Project File Backup",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch(Exception ex)
            {
                // A failure anywhere above is logged and written to the command line. In that case
                // no message box is shown.
                Log.Error(ex, "atbackup_info command failed");
                ed.WriteMessage("Error retrieving backup info: " + ex.Message);
            }
        }

        /// <summary>
        /// Values below 1024 are shown in bytes, and anything else is shown in KB with one decimal
        /// in the current culture: 1536 becomes "1.5 KB". There is no MB unit, so 5,242,880 becomes
        /// "5120.0 KB".
        /// </summary>
        private static string FormatByteSize(long bytes)
        {
            if(bytes < 1024) return $"{bytes} B";
            return $"{bytes / 1024.0:F1} KB";
        }

        /// <summary>
        /// Every character in the platform's invalid file-name set is dropped and the result is
        /// then trimmed, so "a:b?.txt " becomes "ab.txt". The result can be an empty string.
        /// </summary>
        private static string SanitizeFileName(string name)
        {
            var invalidChars = Path.GetInvalidFileNameChars();
            return string.Concat(name.Where(c => !invalidChars.Contains(c))).Trim();
        }

        /// <summary>
        /// Nothing is added unless both type and function have values. For index 3 and step 2 the
        /// point gets the name "Point 3.2" and the address 3.2. The step goes up only when a point
        /// is added, and because counter is passed by ref the caller sees the new value.
        /// </summary>
        private static void AddPanelPoint(int? type, int? function, ref AddressState state, ref PanelCounter counter)
        {
            if(!type.HasValue || !function.HasValue)
            {
                return;
            }

            var points = state.Position.Points;
            var point = new Point
            {
                Name = $"Point {state.Index.Value}.{counter.Step}",
                Address = state.Index.Value + (decimal)(counter.Step * 0.1),
                Type = type.Value,
                Function = function.Value,
                Points = new List<Point>()
            };
            points.Add(point);
            counter.Step++;
        }

        internal static double StopwatchTicksToMs(long ticks)
        {
            // Multiplying by 1000d first makes the division floating-point. With a frequency of
            // 10,000,000, 25,000 ticks give 2.5 ms.
            return ticks * 1000d / Stopwatch.Frequency;
        }

        internal static string ReplaceIgnoreCase(string input, string search, string replacement)
        {
            // The search text is escaped so it matches literally, and a null replacement becomes
            // empty, so ("Foo foo", "FOO", "x") gives "x x". The replacement still goes through
            // Regex substitution, so any $ sequences in it are interpreted.
            return Regex.Replace(input, Regex.Escape(search), replacement ?? string.Empty, RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Runs only when EnsureLicensed returns true. The window factory and the stacking-reset
        /// delegate are set on the service before the notifications are requested, and any failure
        /// is logged and shown to the user.
        /// </summary>
        private static async Task ShowNews()
        {
            if(EnsureLicensed())
            {
                try
                {
                    var newsService = ServiceLocator.GetRequiredService<IFireCADNewsService>();
                    newsService.SetNewsWindowFactory(NewsWindowFactory.CreateNewsWindow);
                    newsService.SetStackingResetDelegate(NewsWindowFactory.ResetStackingPosition);
                    await newsService.ShowNewsNotificationsAsync(3);
                }
                catch(Exception ex)
                {
                    Log.Error(ex, "Failed to show news notifications");
                    WindowHelper.ShowMessageBox("Failed to get news for you: " + ex.Message, "FireCAD News");
                }
            }
        }
    }
}
