using System;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.ApplicationServices;
using System.Windows;
using System.Windows.Interop;

namespace zalrora.Helpers
{
    public static class WindowHelper
    {
        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hwnd, int nIndex);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hwnd, int nIndex, int dwNewLong);

        // Win32 foreground/focus helpers used to pick the owner of new dialogs.
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hwnd);

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern bool IsWindow(IntPtr hwnd);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint processId);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern int MessageBoxW(IntPtr hwnd, string? lpText, string? lpCaption, uint uType);

        /// <summary>
        /// Parents the shared progress dialog to the AutoCAD main window.
        /// </summary>
        public static void InstallProgressDialogOwnerProvider()
        {
            jalnenex.Dialogs.JalnenexProgressDialog.DefaultParentHandleProvider = JalnenexProgressDialogOwnerHandle;
        }

        /// <summary>
        /// Disables minimize button on a modal WPF window.
        /// This prevents the modal from being lost when the main application is minimized.
        /// </summary>
        public static void DisableMinimize(Window window)
        {
            IntPtr hwnd = new WindowInteropHelper(window).Handle;
            if (hwnd == IntPtr.Zero)
            {
                return;
            }

            const int GWL_STYLE = -16;
            const int WS_MINIMIZEBOX = 0x20000;

            int style = GetWindowLong(hwnd, GWL_STYLE);
            SetWindowLong(hwnd, GWL_STYLE, style & ~WS_MINIMIZEBOX);
        }

        /// <summary>
        /// Returns the Win32 handle to use as an owner for new modal dialogs:
        /// the foreground window when it belongs to this process and is not the
        /// progress dialog, otherwise the AutoCAD main window.
        /// </summary>
        private static IntPtr GetPreferredOwnerHandle()
        {
            try
            {
                var foreground = GetForegroundWindow();
                // The progress dialog is skipped as an owner even when it has focus.
                if (foreground != IntPtr.Zero && IsWindow(foreground) && !IsJalnenexProgressWindow(foreground))
                {
                    GetWindowThreadProcessId(foreground, out var foregroundProcessId);
                    // Windows of other processes are never used as owners; this process's main
                    // window is used instead.
                    if (foregroundProcessId == (uint)System.Diagnostics.Process.GetCurrentProcess().Id)
                        return foreground;
                }
            }
            catch
            {
                // Fall back to the AutoCAD main window.
            }

            return JalnenexProgressDialogOwnerHandle();
        }

        internal static IntPtr JalnenexProgressDialogOwnerHandle()
        {
            try
            {
                return Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle;
            }
            catch
            {
                // Zero makes ShowMessageBox fall back to the unowned WPF message box.
                return IntPtr.Zero;
            }
        }

        /// <summary>The CAD main window, under the names the dialogs use for it.</summary>
        public static IntPtr AutoCadHwnd => JalnenexProgressDialogOwnerHandle();

        public static IntPtr MainWindowHandle() => JalnenexProgressDialogOwnerHandle();

        public static IntPtr GetAcadMainWindowHandle() => JalnenexProgressDialogOwnerHandle();

        /// <summary>The owner for a new modal dialog (see GetPreferredOwnerHandle).</summary>
        public static IntPtr GetOwnerHwnd() => GetPreferredOwnerHandle();

        /// <summary>
        /// True when <paramref name="windowHandle"/> is the progress dialog,
        /// which is not a valid owner for message boxes.
        /// </summary>
        private static bool IsJalnenexProgressWindow(IntPtr windowHandle)
        {
            try
            {
                return jalnenex.Dialogs.JalnenexProgressDialog.IsActiveHandle(windowHandle);
            }
            catch
            {
                return false;
            }
        }

        private static bool automationSuppressed;

        /// <summary>
        /// When true no dialog runs; the progress dialog is suppressed as well.
        /// </summary>
        public static bool SuppressForAutomation
        {
            get => automationSuppressed;
            set
            {
                // The progress dialog flag is set together with this one so both stay in step.
                automationSuppressed = value;
                jalnenex.Dialogs.JalnenexProgressDialog.SuppressForAutomation = value;
            }
        }

        /// <summary>
        /// Receives the text of every message box suppressed for automation.
        /// </summary>
        public static Action<string>? AutomationMessageSink { get; set; }

        /// <summary>
        /// The answer a suppressed message box reports: the caller's default
        /// result when one was given, Yes for Yes/No button sets, OK otherwise.
        /// </summary>
        private static MessageBoxResult AutomationResult(
            MessageBoxButton buttons,
            MessageBoxResult defaultResult)
        {
            // With no default given, a suppressed YesNo or YesNoCancel box answers Yes, so
            // automation takes the affirmative path.
            if (defaultResult != MessageBoxResult.None)
                return defaultResult;

            return buttons switch
            {
                MessageBoxButton.YesNo => MessageBoxResult.Yes,
                MessageBoxButton.YesNoCancel => MessageBoxResult.Yes,
                _ => MessageBoxResult.OK,
            };
        }

        /// <summary>
        /// Shows a modal message box owned by the preferred owner window.
        /// </summary>
        /// <summary>The caption of the plug-in's own questions.</summary>
        public static string ApplicationTitle => "CircuitTools";

        public static MessageBoxResult ShowMessageBox(string messageBoxText)
        {
            return ShowMessageBox(messageBoxText, string.Empty, MessageBoxButton.OK, MessageBoxImage.None);
        }

        /// <param name="messageBoxText">The message to show in the dialog.</param>
        /// <param name="caption">The caption of the dialog.</param>
        public static MessageBoxResult ShowMessageBox(string messageBoxText, string caption)
        {
            return ShowMessageBox(messageBoxText, caption, MessageBoxButton.OK, MessageBoxImage.None);
        }

        /// <param name="messageBoxText">The message to show in the dialog.</param>
        /// <param name="caption">The caption of the dialog.</param>
        /// <param name="button">Which buttons to display in the dialog.</param>
        public static MessageBoxResult ShowMessageBox(string messageBoxText, string caption, MessageBoxButton button)
        {
            return ShowMessageBox(messageBoxText, caption, button, MessageBoxImage.None);
        }

        /// <summary>
        /// Brings the owner window to the foreground when it is not already there.
        /// </summary>
        private static void ActivateOwnerIfBuildBridge(IntPtr ownerHandle)
        {
            if (ownerHandle == IntPtr.Zero)
                return;

            try
            {
                if (GetForegroundWindow() == ownerHandle)
                    return;

                // The result is ignored; the message box still sets MB_SETFOREGROUND itself.
                SetForegroundWindow(ownerHandle);
            }
            catch
            {
            }
        }

        /// <param name="messageBoxText">The message to show in the dialog.</param>
        /// <param name="caption">The caption of the dialog.</param>
        /// <param name="button">Which buttons to display in the dialog.</param>
        /// <param name="icon">The icon to display in the dialog.</param>
        public static MessageBoxResult ShowMessageBox(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            if (SuppressForAutomation)
            {
                // The sink sees "caption: text (buttons)", e.g. "Save: Overwrite? (YesNo)".
                AutomationMessageSink?.Invoke($"{caption}: {messageBoxText} ({button})");
                return AutomationResult(button, MessageBoxResult.None);
            }

            var ownerHandle = GetPreferredOwnerHandle();
            // A zero owner means no owner window was found, so the WPF box is shown instead of the
            // Win32 one.
            if (ownerHandle != IntPtr.Zero)
            {
                ActivateOwnerIfBuildBridge(ownerHandle);

                const uint MB_TOPMOST = 0x00040000u;
                const uint MB_SETFOREGROUND = 0x00010000u;
                // TOPMOST keeps the box above the host window so it is not hidden behind it.
                var style =
                    MapMessageBoxButtonStyle(button) |
                    MapMessageBoxImage(icon) |
                    MB_TOPMOST |
                    MB_SETFOREGROUND;
                var win32Result = MessageBoxW(ownerHandle, messageBoxText, caption, style);
                return MapWin32MessageBoxResult(win32Result);
            }

            return System.Windows.MessageBox.Show(messageBoxText, caption, button, icon);
        }

        public static MessageBoxResult ShowMessageBox(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult)
        {
            if (SuppressForAutomation)
            {
                AutomationMessageSink?.Invoke($"{caption}: {messageBoxText} ({button})");
                return AutomationResult(button, defaultResult);
            }

            var ownerHandle = GetPreferredOwnerHandle();
            if (ownerHandle != IntPtr.Zero)
            {
                ActivateOwnerIfBuildBridge(ownerHandle);

                const uint MB_TOPMOST = 0x00040000u;
                const uint MB_SETFOREGROUND = 0x00010000u;
                var style =
                    MapMessageBoxButtonStyle(button) |
                    MapMessageBoxImage(icon) |
                    MapMessageBoxDefaultResult(button, defaultResult) |
                    MB_TOPMOST |
                    MB_SETFOREGROUND;
                var win32Result = MessageBoxW(ownerHandle, messageBoxText, caption, style);
                return MapWin32MessageBoxResult(win32Result);
            }

            return System.Windows.MessageBox.Show(messageBoxText, caption, button, icon, defaultResult);
        }

        private static uint MapMessageBoxButtonStyle(MessageBoxButton button)
        {
            return button switch
            {
                MessageBoxButton.OK => 0u,
                MessageBoxButton.OKCancel => 1u,
                MessageBoxButton.YesNo => 4u,
                MessageBoxButton.YesNoCancel => 3u,
                _ => 0u,
            };
        }

        private static uint MapMessageBoxImage(MessageBoxImage image)
        {
            return image switch
            {
                MessageBoxImage.Error => 16u,
                MessageBoxImage.Question => 32u,
                MessageBoxImage.Warning => 48u,
                MessageBoxImage.Information => 64u,
                _ => 0u,
            };
        }

        private static uint MapMessageBoxDefaultResult(MessageBoxButton button, MessageBoxResult defaultResult)
        {
            return button switch
            {
                MessageBoxButton.OKCancel when defaultResult == MessageBoxResult.Cancel => 256u,
                MessageBoxButton.YesNo when defaultResult == MessageBoxResult.No => 256u,
                MessageBoxButton.YesNoCancel when defaultResult == MessageBoxResult.No => 256u,
                MessageBoxButton.YesNoCancel when defaultResult == MessageBoxResult.Cancel => 512u,
                _ => 0u,
            };
        }

        private static MessageBoxResult MapWin32MessageBoxResult(int result)
        {
            // Win32 IDOK, IDCANCEL, IDYES, IDNO; any other return, such as 0 on failure, maps to
            // None.
            return result switch
            {
                1 => MessageBoxResult.OK,
                2 => MessageBoxResult.Cancel,
                6 => MessageBoxResult.Yes,
                7 => MessageBoxResult.No,
                _ => MessageBoxResult.None,
            };
        }
    }
}
