using System.Runtime.InteropServices;

namespace jalnenex.Dialogs
{
    /// <summary>
    /// The Windows shell progress dialog (IProgressDialog): a title, three text lines, a bar from
    /// 0 to <see cref="Maximum"/> and a cancel button. Settings made before <see cref="Show"/> are
    /// applied when it opens; with <see cref="SuppressForAutomation"/> nothing opens and the values
    /// are only kept.
    /// </summary>
    public sealed class JalnenexProgressDialog : IDisposable
    {
        private static readonly HashSet<IntPtr> ActiveHandles = new();

        private IProgressDialog? _dialog;
        private IntPtr _handle;
        private string _title = string.Empty;
        private readonly string[] _lines = { string.Empty, string.Empty, string.Empty };
        private int _value;
        private int _maximum = 100;

        /// <summary>Supplies the owner window of dialogs that are opened without one.</summary>
        public static Func<IntPtr>? DefaultParentHandleProvider { get; set; }

        /// <summary>When true no dialog opens.</summary>
        public static bool SuppressForAutomation { get; set; }

        /// <summary>True when <paramref name="windowHandle"/> is an open progress dialog.</summary>
        public static bool IsActiveHandle(IntPtr windowHandle)
        {
            lock (ActiveHandles)
            {
                return windowHandle != IntPtr.Zero && ActiveHandles.Contains(windowHandle);
            }
        }

        public ProgressDialogState State { get; private set; } = ProgressDialogState.Stopped;

        public bool AutoClose { get; set; } = true;
        public bool CancelButton { get; set; } = true;
        public bool Marquee { get; set; }
        /// <summary>Opens the dialog modal to its owner window.</summary>
        public bool Modal { get; set; }
        public bool ShowTimeRemaining { get; set; } = true;
        public bool CompactPaths { get; set; }

        /// <summary>A further condition that counts as the user cancelling.</summary>
        public Func<bool>? AlsoCancelWhen { get; set; }

        public string Title
        {
            get => _title;
            set { _title = value ?? string.Empty; _dialog?.SetTitle(_title); }
        }

        public string Line1 { get => _lines[0]; set => SetLine(1, value); }
        public string Line2 { get => _lines[1]; set => SetLine(2, value); }
        public string Line3 { get => _lines[2]; set => SetLine(3, value); }

        public int Maximum
        {
            get => _maximum;
            set { _maximum = value; UpdateProgress(); }
        }

        /// <summary>The steps done; with <see cref="AutoClose"/> the dialog closes when it reaches <see cref="Maximum"/>.</summary>
        public int Value
        {
            get => _value;
            set
            {
                _value = value;
                UpdateProgress();
                if (AutoClose && _maximum > 0 && _value >= _maximum)
                {
                    Close();
                }
            }
        }

        public bool HasUserCancelled => (_dialog?.HasUserCancelled() ?? false) || (AlsoCancelWhen?.Invoke() ?? false);

        public void PerformStep() => Value++;

        public void Show()
        {
            if (SuppressForAutomation || _dialog != null)
            {
                return;
            }

            Type shellType = Type.GetTypeFromCLSID(new Guid("F8383852-FCD3-11d1-A6B9-006097DF5BD4"), true)!;
            _dialog = (IProgressDialog)Activator.CreateInstance(shellType)!;
            uint flags = (Modal ? 0x1u : 0u) | (Marquee ? 0x20u : 0u) | (CancelButton ? 0u : 0x40u) | (ShowTimeRemaining ? 0x2u : 0x4u);
            _dialog.SetTitle(_title);
            for (uint line = 1; line <= 3; line++)
            {
                _dialog.SetLine(line, _lines[line - 1], CompactPaths, IntPtr.Zero);
            }
            _dialog.StartProgressDialog(DefaultParentHandleProvider?.Invoke() ?? IntPtr.Zero, null, flags, IntPtr.Zero);
            UpdateProgress();
            State = ProgressDialogState.Running;

            if (_dialog is IOleWindow window && window.GetWindow(out _handle) == 0)
            {
                lock (ActiveHandles)
                {
                    ActiveHandles.Add(_handle);
                }
            }
        }

        /// <summary>Hides the dialog while a prompt is open; disposing the result shows it again.</summary>
        public IDisposable SuspendForPrompt()
        {
            IntPtr handle = _handle;
            if (handle == IntPtr.Zero)
            {
                return new Resume(null);
            }

            ShowWindow(handle, 0);
            _dialog?.Timer(2, null);
            State = ProgressDialogState.Paused;
            return new Resume(() =>
            {
                if (_dialog == null)
                {
                    return;
                }
                _dialog.Timer(3, null);
                ShowWindow(handle, 5);
                State = ProgressDialogState.Running;
            });
        }

        public void Close()
        {
            if (_dialog == null)
            {
                return;
            }

            lock (ActiveHandles)
            {
                ActiveHandles.Remove(_handle);
            }
            _dialog.StopProgressDialog();
            Marshal.FinalReleaseComObject(_dialog);
            _dialog = null;
            _handle = IntPtr.Zero;
            State = ProgressDialogState.Stopped;
        }

        public void Dispose() => Close();

        private void SetLine(uint line, string? text)
        {
            _lines[line - 1] = text ?? string.Empty;
            _dialog?.SetLine(line, _lines[line - 1], CompactPaths, IntPtr.Zero);
        }

        private void UpdateProgress()
        {
            if (_dialog != null && !Marquee)
            {
                _dialog.SetProgress((uint)Math.Max(0, Math.Min(_value, _maximum)), (uint)Math.Max(0, _maximum));
            }
        }

        private sealed class Resume : IDisposable
        {
            private Action? _resume;

            public Resume(Action? resume) => _resume = resume;

            public void Dispose()
            {
                _resume?.Invoke();
                _resume = null;
            }
        }

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [ComImport, Guid("EBBC7C04-315E-11d2-B62F-006097DF5BD4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IProgressDialog
        {
            void StartProgressDialog(IntPtr hwndParent, [MarshalAs(UnmanagedType.IUnknown)] object? punkEnableModless, uint dwFlags, IntPtr pvResevered);
            void StopProgressDialog();
            void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string pwzTitle);
            void SetAnimation(IntPtr hInstAnimation, ushort idAnimation);
            [PreserveSig]
            [return: MarshalAs(UnmanagedType.Bool)]
            bool HasUserCancelled();
            void SetProgress(uint dwCompleted, uint dwTotal);
            void SetProgress64(ulong ullCompleted, ulong ullTotal);
            void SetLine(uint dwLineNum, [MarshalAs(UnmanagedType.LPWStr)] string pwzString, [MarshalAs(UnmanagedType.VariantBool)] bool fCompactPath, IntPtr pvResevered);
            void SetCancelMsg([MarshalAs(UnmanagedType.LPWStr)] string pwzCancelMsg, [MarshalAs(UnmanagedType.IUnknown)] object? pvResevered);
            void Timer(uint dwTimerAction, [MarshalAs(UnmanagedType.IUnknown)] object? pvResevered);
        }

        [ComImport, Guid("00000114-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IOleWindow
        {
            [PreserveSig]
            int GetWindow(out IntPtr phwnd);
            void ContextSensitiveHelp([MarshalAs(UnmanagedType.Bool)] bool fEnterMode);
        }
    }
}
