using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Telerik.Windows.Controls;

namespace zalrora.UI;

/// <summary>
/// Edits the label override of the selected wires: shows the calculated label, validates
/// the typed text, previews it against the wire and offers the variables it may use.
/// </summary>
public partial class OverrideSegmentLabel : UserControl
{
    private RadWindow? host;
    private SegmentLabelOverrideChoice choice = SegmentLabelOverrideChoice.Cancel;
    private Func<string, string>? preview;
    private readonly bool overridesDiffer;

    public OverrideSegmentLabel(
        int segmentCount,
        string calculated,
        string currentOverride,
        bool overridesDiffer)
    {
        InitializeComponent();

        // Naming a disagreement between the selected wires tells the designer that saving
        // stamps the same override on each of them.
        this.overridesDiffer = overridesDiffer;
        // The clause about different overrides is attached only to the plural text; when a single
        // wire is selected, overridesDiffer has no effect on this line.
        segmentLine.Text = segmentCount == 1
            ? "One selected wire carries a change."
            : $"{segmentCount} of the selected wires carry a change."
                + (overridesDiffer ? "  Some carry different ones." : string.Empty);
        calculatedBox.Text = calculated;
        variablesList.ItemsSource = AlriMex.EntityCache.LabelGenerators.SegmentLabelOverride.Variables;
        textBox.Text = currentOverride ?? string.Empty;
        // Clear is also offered when the current override is empty but the selected wires
        // disagree, because in that case some of them still carry one.
        clearOverride.IsEnabled = !string.IsNullOrEmpty(currentOverride) || overridesDiffer;

        // The preview waits until Loaded, because Preview is set as a property after the
        // constructor returns and would still be null here.
        Loaded += (_, _) =>
        {
            RefreshPreview();
            textBox.Focus();
            textBox.SelectAll();
        };
    }

    public RadWindow? Host
    {
        get => host;
        set => host = value;
    }

    /// <summary>
    /// Resolves the current text against the wire - injected rather than computed here so
    /// the dialog stays testable without a drawing behind it. Called as the text changes.
    /// </summary>
    public Func<string, string>? Preview
    {
        get => preview;
        set => preview = value;
    }

    public SegmentLabelOverrideChoice Choice => choice;

    /// <summary>
    /// The text to store, already normalised by the same path the generator reads it with.
    /// </summary>
    public string? OverrideText { get; private set; }

    /// <summary>
    /// Revalidates as the designer types rather than waiting for Apply, so the dialog
    /// cannot offer a healthy-looking label that validation would reject.
    /// </summary>
    private void RefreshPreview()
    {
        var typed = textBox.Text;

        var error = AlriMex.EntityCache.LabelGenerators.SegmentLabelOverride.Validate(typed);
        errorLine.Text = error ?? string.Empty;
        {
            errorLine.Visibility = error == null ? Visibility.Collapsed : Visibility.Visible;
        }

        // Clear stays available: a wrongly applied override is worse left in place than
        // invalid text, and clearing one that was never applied costs nothing.
        {
            // Apply needs two things: text that passes validation, and ForApply returning a choice
            // for the normalised text. Validation alone is not enough.
            applyButton.IsEnabled = error == null
                && zalrora.UI.SegmentLabelOverrideChoiceLogic.ForApply(AlriMex.EntityCache.LabelGenerators.SegmentLabelOverride.Normalize(typed), overridesDiffer).HasValue;
        }

        if (error != null)
        {
            renderedBox.Text = string.Empty;
            return;
        }

        // An exception from the injected preview only empties the preview box, so a failing
        // resolver does not end the dialog while the designer is typing.
        try
        {
            renderedBox.Text = Preview?.Invoke(AlriMex.EntityCache.LabelGenerators.SegmentLabelOverride.Normalize(typed)) ?? string.Empty;
        }
        catch
        {
            renderedBox.Text = string.Empty;
        }
    }

    private void textBox_TextChanged(object sender, TextChangedEventArgs e) => RefreshPreview();

    private void variablesList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (variablesList.SelectedItem is not KeyValuePair<string, string> variable)
        {
            return;
        }

        // Inserted at the caret rather than appended, so a designer who positions where
        // they want it does not have to delete it back out again.
        var caret = textBox.CaretIndex;
        // The caret is moved to the end of the inserted key, so double-clicking several variables
        // in a row places them one after another.
        textBox.Text = textBox.Text.Insert(caret, variable.Key);
        textBox.CaretIndex = caret + variable.Key.Length;
        textBox.Focus();
    }

    private void apply_Click(object sender, RoutedEventArgs e)
    {
        var typed = textBox.Text;
        // Validation runs again on click, because Enter triggers Apply through IsDefault and that
        // does not wait for any text-change refresh.
        var error = AlriMex.EntityCache.LabelGenerators.SegmentLabelOverride.Validate(typed);

        if (error != null)
        {
            zalrora.Helpers.WindowHelper.ShowMessageBox(error, "Invalid label", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK);
            return;
        }

        var normalised = AlriMex.EntityCache.LabelGenerators.SegmentLabelOverride.Normalize(typed);

        var intent = zalrora.UI.SegmentLabelOverrideChoiceLogic.ForApply(normalised, overridesDiffer);
        // When ForApply gives no choice, the dialog stays open and shows no message; Choice is
        // left as Cancel.
        if (intent is null)
        {
            return;
        }

        OverrideText = normalised;
        choice = intent.Value;
        if (Host != null)
        {
            // Setting DialogResult comes before Close so the host can read the outcome once the
            // window has closed.
            Host.DialogResult = true;
            Host.Close();
        }
    }

    private void clear_Click(object sender, RoutedEventArgs e)
    {
        // Clear reports a null OverrideText, while Apply always sets a string, so callers can tell
        // which of the two happened.
        OverrideText = null;
        choice = SegmentLabelOverrideChoice.Clear;
        if (Host != null)
        {
            Host.DialogResult = true;
            Host.Close();
        }
    }

    private void cancel_Click(object sender, RoutedEventArgs e)
    {
        choice = SegmentLabelOverrideChoice.Cancel;
        if (Host != null)
        {
            // Without a Host nothing closes, and the caller only sees the result through Choice.
            Host.DialogResult = false;
            Host.Close();
        }
    }
}
