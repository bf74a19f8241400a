using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using zalrora.Enums;
using zalrora.Helpers;
using Serilog;

namespace zalrora.UI;

/// <summary>The user's answer: what to do + whether to "don't ask again".</summary>
public readonly struct MovedUserWiresChoice
{
    public MovedDeviceUserWiresMode Action { get; }
    public bool Remember { get; }

    public MovedUserWiresChoice(MovedDeviceUserWiresMode action, bool remember)
    {
        Action = action;
        Remember = remember;
    }
}

/// <summary>
/// Modal confirmation dialog shown when a moved device has user wires
/// connected to it.
/// </summary>
public partial class MovedUserWiresDialog : Window
{
    private MovedDeviceUserWiresMode _choice = MovedDeviceUserWiresMode.Leave;
    private bool _confirmed;

    /// <summary>
    /// Private so callers go through Prompt, which reads the result after ShowDialog returns.
    /// </summary>
    private MovedUserWiresDialog(int wireCount)
    {
        InitializeComponent();

        // Owner = AutoCAD so the dialog centers on / floats above the drawing window.
        var hwnd = WindowHelper.GetAcadMainWindowHandle();
        // With no AutoCAD handle the dialog runs unowned, and CenterOwner then has no owner to
        // center on.
        if (hwnd != IntPtr.Zero)
            new WindowInteropHelper(this).Owner = hwnd;

        // Disable only the Minimize button (keep close) after the HWND is live.
        SourceInitialized += (_, _) => WindowHelper.DisableMinimize(this);

        // Text is filled here, not in XAML, because the count is only known at construction.
        TxtHeadline.Text = MovedUserWiresText.Headline(wireCount);
    }

    /// <summary>Shows the dialog modally and returns the chosen action.</summary>
    public static MovedUserWiresChoice Prompt(int wireCount)
    {
        // Under automation no window is shown and MoveEnds is returned without remembering, so
        // scripted runs never block on a modal prompt.
        if (WindowHelper.SuppressForAutomation)
        {
            WindowHelper.AutomationMessageSink?.Invoke(
                $"[moved-user-wires-automation] {MovedUserWiresText.Headline(wireCount)} => MoveEnds");
            return new MovedUserWiresChoice(MovedDeviceUserWiresMode.MoveEnds, remember: false);
        }

        var dlg = new MovedUserWiresDialog(wireCount);
        dlg.ShowDialog();
        // Remember is honoured only when a button set _confirmed; closing with Escape or the close
        // button drops the checkbox even if it was ticked.
        return new MovedUserWiresChoice(dlg._choice, dlg._confirmed && (dlg.ChkRemember.IsChecked ?? false));
    }

    /// <summary>
    /// The window has no system title bar, so this border is the only drag handle.
    /// </summary>
    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        => DragMove();

    /// <summary>
    /// Every button path sets both the action and _confirmed before closing, so Prompt can tell a
    /// choice from a dismissal.
    /// </summary>
    private void Finish(MovedDeviceUserWiresMode action)
    {
        _choice = action;
        _confirmed = true;
        DialogResult = true;
        Close();
    }

    private void BtnReroute_Click(object sender, RoutedEventArgs e) => Finish(MovedDeviceUserWiresMode.Reroute);
    private void BtnMoveEnds_Click(object sender, RoutedEventArgs e) => Finish(MovedDeviceUserWiresMode.MoveEnds);
    private void BtnLeave_Click(object sender, RoutedEventArgs e) => Finish(MovedDeviceUserWiresMode.Leave);

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
            return;

        // Escape = cancel (Leave wires alone, nothing remembered).
        e.Handled = true;
        // Reuses the cancel path so Escape and the close button give the same Leave result.
        BtnCancel_Click(sender, new RoutedEventArgs());
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        // Reverts to the safe default in aftermath.
        _choice = MovedDeviceUserWiresMode.Leave;
        DialogResult = false;
        Close();
    }
}

/// <summary>UI-friendly wording for the moved-device user wire prompt.</summary>
public static class MovedUserWiresText
{
    /// <summary>
    /// Singular wording only for exactly 1; zero and negative counts use the plural form.
    /// </summary>
    public static string Headline(int wireCount)
        => wireCount == 1
            ? "The selected device has 1 user wire connected to it."
            : $"The selected device has {wireCount} user wires connected to it.";
}
