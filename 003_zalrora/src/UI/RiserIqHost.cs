/*
 * Supports the Riser IQ tool on the host side: it converts suggested setting values from text,
 * applies them to a TreeLayoutSettings object or to per-circuit riser entries, and shows a report
 * in a modal WPF window. Show lists each suggestion as a checkbox paired with its suggestion. When
 * Apply suggestions is clicked, each checked suggestion goes through Apply, which finds the
 * property by name and gets its value from ParseValue. ApplyCircuit works separately on
 * CircuitRiserSettings entries and returns an undo action, so a caller can revert a change it
 * applied. Title and Describe turn setting names and enum values into display text, and the
 * settings object is changed in place, so the caller sees applied values after the dialog returns.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using zalrora.Settings;

namespace zalrora.UI
{
    /// <summary>
    /// Host-side helpers for the Riser IQ tool.
    /// </summary>
    public static class RiserIqHost
    {
        /// <summary>
        /// Delegate that builds a report from project settings and a list of circuit selections; it
        /// is assigned from outside this class and is null until then, so it must be set before it
        /// is invoked.
        /// </summary>
        public static Func<ProjectSettings, List<CircuitSelectionClass>, RiserIqReport> Run { get; set; }

        /// <summary>
        /// Convert a suggested value string into the property type.
        /// Enums accept the member name or its <c>[Description]</c> text; bools accept true/yes or false/no.
        /// </summary>
        public static object ParseValue(string setting, string value)
        {
            // Only public instance properties of TreeLayoutSettings are found, so an unknown name
            // leaves prop and t null; a nullable type such as bool? is unwrapped to bool so both
            // forms parse the same way.
            var prop = typeof(TreeLayoutSettings).GetProperty(setting, BindingFlags.Instance | BindingFlags.Public);
            var t = prop?.PropertyType;
            t = t == null ? null : Nullable.GetUnderlyingType(t) ?? t;
            // Any type other than bool or enum falls through to the final null, so numeric or
            // string properties are never parsed here, and Apply therefore refuses them.
            if (t == null || value == null) return null;

            // Bool text is matched ignoring case; any other word, e.g. "on", yields null rather
            // than false.
            if (t == typeof(bool))
            {
                if (value.Equals("true", StringComparison.OrdinalIgnoreCase) || value.Equals("yes", StringComparison.OrdinalIgnoreCase)) return true;
                if (value.Equals("false", StringComparison.OrdinalIgnoreCase) || value.Equals("no", StringComparison.OrdinalIgnoreCase)) return false;
                return null;
            }
            if (t.IsEnum)
            {
                // Spaces are removed and case is ignored first, so "right to left" matches a
                // member named RightToLeft; only if that fails are the [Description] texts
                // compared, against the value with its spaces kept.
                if (Enum.TryParse(t, value.Replace(" ", string.Empty), true, out var parsed)) return parsed;
                // An enum's members are its public static fields, so this loop visits each named
                // value and returns the first whose description equals the text, ignoring case.
                foreach (var f in t.GetFields(BindingFlags.Public | BindingFlags.Static))
                {
                    var d = f.GetCustomAttribute<DescriptionAttribute>()?.Description;
                    if (string.Equals(d, value, StringComparison.OrdinalIgnoreCase)) return f.GetValue(null);
                }
            }
            return null;
        }

        /// <summary>Readable name for an enum value: its [Description], else the member name.</summary>
        public static string Describe(Enum value)
        {
            // ToString gives a member name only for a defined single value; for an undefined
            // number or a flag combination the field lookup returns null and the plain ToString
            // text is returned.
            var f = value.GetType().GetField(value.ToString());
            return f?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? value.ToString();
        }

        /// <summary>
        /// Apply a circuit change to the circuit's entry in this device tree's riser settings and
        /// return an action that undoes it, or null when the change cannot be applied. With
        /// <paramref name="addMissing"/>, a missing entry is added for the supported properties.
        /// </summary>
        public static System.Action ApplyCircuit(TreeLayoutSettings settings, RiserIqCircuitChange change,
            bool addMissing = false)
        {
            if (settings == null || change == null) return null;
            // Entries are matched by CircuitId; if several share an id, only the first is changed.
            var entry = settings.CircuitRiserSettings?.FirstOrDefault(e => e.CircuitId == change.CircuitId);
            // A missing entry is created only for the three properties the switch below handles,
            // so an unsupported property never leaves an empty entry behind.
            if (entry == null && addMissing
                && (change.Property == "WrapEvery" || change.Property == "DrawRightToLeft" || change.Property == "SplitWavePriority"))
            {
                // Creates the list on first use, so a settings object with no circuit entries can
                // still receive one.
                settings.CircuitRiserSettings ??= new List<CircuitRiserSettings>();
                var added = new CircuitRiserSettings
                    { CircuitId = change.CircuitId, DisplayName = change.Name };
                settings.CircuitRiserSettings.Add(added);
                // Recursing with addMissing false applies the change to the new entry through the
                // normal switch; if the value is rejected, the entry is removed again so the list
                // is as it was.
                var revert = ApplyCircuit(settings, change, false);
                if (revert == null)
                {
                    settings.CircuitRiserSettings.Remove(added);
                    return null;
                }
                // Undo for a newly added entry removes the whole entry instead of restoring its
                // properties, since it held no earlier values.
                return () => settings.CircuitRiserSettings.Remove(added);
            }
            if (entry == null) return null;
            switch (change.Property)
            {
                case "WrapEvery":
                    // The value must be an invariant-culture integer of at least 1; e.g. "4" turns
                    // wrapping on with 4 devices per wrap, while "0" or "four" returns null and
                    // changes nothing.
                    if (!int.TryParse(change.Value, System.Globalization.NumberStyles.Integer,
                            System.Globalization.CultureInfo.InvariantCulture, out var wrapQty) || wrapQty < 1) return null;
                    // Both old values are captured before writing so the undo restores the wrap
                    // flag and the device count together.
                    var wwrap = entry.WrapCircuit;
                    var wdevs = entry.WrapDeviceQty;
                    entry.WrapCircuit = true;
                    entry.WrapDeviceQty = wrapQty;
                    return () =>
                    {
                        entry.WrapCircuit = wwrap;
                        entry.WrapDeviceQty = wdevs;
                    };
                case "DrawRightToLeft":
                    // change.Value is not read for this property: the entry is always set to draw
                    // right to left, and undo restores the previous flag.
                    var wdir = entry.DrawRightToLeft;
                    entry.DrawRightToLeft = true;
                    return () => entry.DrawRightToLeft = wdir;
                case "SplitWavePriority":
                    // Priority accepts zero or more; a negative or non-integer value returns null
                    // with the entry untouched.
                    if (!int.TryParse(change.Value, System.Globalization.NumberStyles.Integer,
                            System.Globalization.CultureInfo.InvariantCulture, out var wv) || wv < 0) return null;
                    var wprev = entry.Priority;
                    entry.Priority = wv;
                    return () => entry.Priority = wprev;
                default:
                    return null;
            }
        }

        /// <summary>Set one TreeLayoutSettings property from its name. Returns false if unknown.</summary>
        public static bool Apply(TreeLayoutSettings settings, string setting, string value)
        {
            // The settings object must be given, the property must exist and have a setter, and
            // the text must parse; failing any of these returns false without writing.
            var prop = typeof(TreeLayoutSettings).GetProperty(setting, BindingFlags.Instance | BindingFlags.Public);
            var parsed = ParseValue(setting, value);
            if (settings == null || prop == null || parsed == null || !prop.CanWrite) return false;
            prop.SetValue(settings, parsed);
            return true;
        }

        /// <summary>The readable name for a setting, or the setting itself when it has none.</summary>
        public static string Title(string setting)
        {
            // Maps known setting names to display labels; any other name is shown as given.
            switch (setting)
            {
                case "RiserIqHome": return "Tree layout";
                case "RiserIqHomeDataModel": return "Standard GFCI receptacle outlet UL 2-pole ***New***";
                case "ClipConnectorLabelByDevice": return "Write dropped wire labels on the device";
                case "StaggerBaseDrops": return "Stagger wires off the labels";
                case "MaxLabelsPerWireRun": return "Labels per wire run";
                case "AcceptWiresWithinLabels": return "Run wires within labels";
                case "ClipMissingStaggerClaims": return "Wire labels on wires";
                case "NewCircuitsSplit": return "New circuits start new rows";
                case "RightMargin": return "Page right margin";
                case "LowerMargin": return "Page lower margin";
                default: return setting;
            }
        }

        /// <summary>
        /// Present the report in a standard, movable, owner-parented window with selectable
        /// recommended changes. The suggestion may be toggled before applying.
        /// </summary>
        public static void Show(RiserIqReport report, TreeLayoutSettings settings, Window owner)
        {
            // Invariant culture keeps the numbers in the scenario table formatted the same under
            // every machine locale.
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            var body = new StackPanel { Margin = new Thickness(12) };
            // Each checkbox is kept with its suggestion so the Apply handler can read the user's
            // choices after the window is built.
            var checks = new List<(CheckBox Box, RiserIqSuggestion Suggestion)>();

            // The error, the cancellation notice and the notes section come before the
            // suggestions, each only when present.
            if (!string.IsNullOrEmpty(report.Error))
                body.Children.Add(new TextBlock
                {
                    Text = "Riser IQ: " + report.Error, TextWrapping = TextWrapping.Wrap,
                    Foreground = Brushes.Firebrick, Margin = new Thickness(0, 0, 0, 8)
                });

            if (report.Cancelled)
                body.Children.Add(new TextBlock
                {
                    Text = "Cancelled. Partial recommendations are shown.", Margin = new Thickness(0, 0, 0, 8)
                });

            if (report.Notes.Count > 0)
            {
                body.Children.Add(new TextBlock
                {
                    Text = "Not measured", FontWeight = FontWeights.SemiBold, FontSize = 14
                });
                foreach (var n in report.Notes)
                    body.Children.Add(new TextBlock
                    {
                        Text = n, TextWrapping = TextWrapping.Wrap, MaxWidth = 780, Margin = new Thickness(0, 4, 0, 10)
                    });
            }

            body.Children.Add(new TextBlock
            {
                Text = "Suggested settings", FontWeight = FontWeights.SemiBold, FontSize = 14
            });

            // With no suggestions, the message differs by whether the run reported an error.
            if (report.Suggestions.Count == 0)
                body.Children.Add(new TextBlock
                {
                    Text = string.IsNullOrEmpty(report.Error) ? "No changes are suggested." : "No changes suggested from the measurements.",
                    Margin = new Thickness(0, 4, 0, 8)
                });

            foreach (var s in report.Suggestions)
            {
                // A checkbox starts checked only when the suggestion is recommended; the user can
                // change it before applying.
                var check = new CheckBox { IsChecked = s.Recommended, Margin = new Thickness(0, 8, 0, 0) };
                var text = new StackPanel();
                text.Children.Add(new TextBlock
                {
                    Text = Title(s.Setting) + ": " + s.CurrentValue + " -> " + s.SuggestedValue,
                    FontWeight = FontWeights.SemiBold
                });
                text.Children.Add(new TextBlock { Text = s.Reason, TextWrapping = TextWrapping.Wrap, MaxWidth = 760 });
                if (s.Circuits.Count > 0)
                    text.Children.Add(new TextBlock
                    {
                        Text = "Circuits: " + string.Join("; ", s.Circuits.Select(c => c.Name)),
                        TextWrapping = TextWrapping.Wrap, MaxWidth = 760
                    });
                text.Children.Add(new TextBlock
                { Text = "Measured at " + s.Measured, Foreground = Brushes.DimGray });
                // The note turns red when the suggestion is not recommended, alongside its
                // checkbox starting unchecked.
                if (!string.IsNullOrEmpty(s.Note))
                    text.Children.Add(new TextBlock
                    {
                        Text = s.Note, TextWrapping = TextWrapping.Wrap, MaxWidth = 760,
                        Foreground = s.Recommended ? Brushes.DimGray : Brushes.Firebrick
                    });
                check.Content = text;
                body.Children.Add(check);
                checks.Add((check, s));
            }

            if (report.Candidates.Count > 0)
            {
                body.Children.Add(new TextBlock
                {
                    Text = "Scenarios measured", FontWeight = FontWeights.SemiBold, FontSize = 14,
                    Margin = new Thickness(0, 14, 0, 4)
                });
                var grid = new Grid();
                string[] headers = { "Layout", "Device crossings", "Label over label", "Label over device", "Wires through labels", "Pages / overflow" };
                // The first column takes the remaining width and the metric columns size to their
                // content.
                for (var c = 0; c < headers.Length; c++)
                    grid.ColumnDefinitions.Add(new ColumnDefinition
                    {
                        Width = c == 0 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto
                    });
                grid.RowDefinitions.Add(new RowDefinition());
                for (var c = 0; c < headers.Length; c++)
                    AddCell(0, c, headers[c], true, ref grid);
                // The highlighted candidate is the error-free one with the fewest label-over-label
                // overlaps, ties going to the smaller Height; if every candidate failed, shown is
                // null and no row is highlighted.
                var shown = report.Candidates
                    .Where(c => c.Error == null)
                    .OrderBy(c => c.LabelOnLabel)
                    .ThenBy(c => c.Height)
                    .FirstOrDefault();
                var r = 1;
                foreach (var c in report.Candidates)
                {
                    grid.RowDefinitions.Add(new RowDefinition());
                    // The suffix is added only when there is more than one candidate to compare
                    // against.
                    var name = c.Name + (ReferenceEquals(c, shown) && report.Candidates.Count > 1 ? " (widest layout)" : string.Empty);
                    // A failed candidate fills only the name and the first metric column, with its
                    // error text, and skips the other metrics.
                    if (c.Error != null)
                    {
                        AddCell(r, 0, name, false, ref grid);
                        AddCell(r, 1, "Failed: " + c.Error, false, ref grid);
                        r++;
                        continue;
                    }
                    AddCell(r, 0, name, ReferenceEquals(c, shown), ref grid);
                    AddCell(r, 1, c.DeviceOverlaps.ToString(inv), false, ref grid);
                    AddCell(r, 2, c.LabelOnLabel.ToString(inv), false, ref grid);
                    AddCell(r, 3, c.LabelOnDevice.ToString(inv), false, ref grid);
                    AddCell(r, 4, c.WiresThroughLabels.ToString(inv), false, ref grid);
                    // When PagesWide is positive the cell shows page counts, else raw width and
                    // height; "0.#" keeps at most one decimal, e.g. 2.46 by 3 prints "2.5 x 3".
                    AddCell(r, 5, c.PagesWide > 0
                        ? c.PagesWide.ToString("0.#", inv) + " x " + c.PagesHigh.ToString("0.#", inv)
                        : c.Width.ToString("0.#", inv) + " x " + c.Height.ToString("0.#", inv), false, ref grid);
                    r++;
                }
                body.Children.Add(grid);
                body.Children.Add(new TextBlock
                {
                    Text = "Rows and Labels per row above change the measured scenario; the remaining recommendations protect its gaps. Wider diagrams use more horizontal space, so label benefit is measured per page height. Lower-left is the best recommended scenario. Pages over one mean the drawing is splitting across pages. Device crossings and Wires through labels measure circuit-line obstacles; a column wire label that moves to a free lane is counted there and is no longer a wire through a label. Expanded summaries are shown by the toggles above.",
                    TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DimGray, Margin = new Thickness(0, 6, 0, 0), MaxWidth = 780
                });
            }
            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, 14, 0, 0)
            };
            // SizeToContent fits the window to the panel up to 900 by 760; past that height the
            // ScrollViewer set below scrolls the content. Without an owner the window centers on
            // screen.
            var host = new Window
            {
                Title = "Riser IQ Recommendations", SizeToContent = SizeToContent.WidthAndHeight,
                MaxWidth = 900, MaxHeight = 760, MinWidth = 520,
                WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
                Owner = owner, ResizeMode = ResizeMode.CanResize, ShowInTaskbar = false,
            };
            // IsDefault lets Enter trigger this button; it is disabled when there are no
            // suggestions to select.
            var apply = new Button { Content = "Apply suggestions", Padding = new Thickness(14, 4, 14, 4), Margin = new Thickness(0, 0, 8, 0), IsEnabled = checks.Count > 0, IsDefault = true };
            apply.Click += (_, _) =>
            {
                var anySelected = false;
                foreach (var check in checks)
                {
                    // Only boxes explicitly checked are applied; a null IsChecked counts as
                    // unchecked.
                    if (!(check.Box.IsChecked == true)) continue;
                    anySelected = true;
                    // Apply's false result is not checked, so a suggestion whose value cannot be
                    // parsed, or whose property is not a bool or enum, leaves the setting as it
                    // was.
                    Apply(settings, check.Suggestion.Setting, check.Suggestion.SuggestedValue);
                }
                // Setting DialogResult closes the modal window; if boxes exist but none is
                // checked, nothing is set and the window stays open, and the result is true only
                // when suggestions were present.
                if (anySelected || checks.Count == 0) host.DialogResult = checks.Count > 0;
            };
            // IsCancel makes Escape close the window with a false result.
            var close = new Button { Content = "Close", Padding = new Thickness(14, 4, 14, 4), IsCancel = true };
            close.Click += (_, _) => host.DialogResult = false;
            buttons.Children.Add(apply);
            buttons.Children.Add(close);
            body.Children.Add(buttons);
            host.Content = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            // ShowDialog blocks until DialogResult is set or the window is closed; its result is
            // not returned to the caller.
            host.ShowDialog();
        }

        /// <summary>
        /// Places one text cell at the given row and column; the name column is left-aligned and
        /// metric columns right-aligned, with a 16-unit right margin separating columns.
        /// </summary>
        private static void AddCell(int row, int col, string text, bool bold, ref Grid grid)
        {
            var cell = new TextBlock
            {
                Text = text, Margin = new Thickness(0, 2, 16, 2),
                FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = col == 0 ? System.Windows.HorizontalAlignment.Left : System.Windows.HorizontalAlignment.Right,
            };
            Grid.SetRow(cell, row);
            Grid.SetColumn(cell, col);
            grid.Children.Add(cell);
        }
    }
}
