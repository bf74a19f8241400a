// Stands in for the CAD host's .NET API (Autodesk.AutoCAD.Windows): palette sets that hold WPF
// controls as tabs. No window is shown here; the set keeps its tabs, size and state.
using System.Windows;

namespace Autodesk.AutoCAD.Windows
{
    [Flags]
    public enum PaletteSetStyles
    {
        ShowPropertiesMenu = 0x2, ShowAutoHideButton = 0x4, ShowCloseButton = 0x8
    }

    [Flags]
    public enum DockSides { None = 0, Left = 0x1000, Right = 0x2000, Top = 0x4000, Bottom = 0x8000 }

    public enum StateEventIndex { Show = 0, Hide = 1 }

    public class Palette
    {
        internal Palette(string name, UIElement visual) { Name = name; Visual = visual; }
        public string Name { get; set; }
        internal UIElement Visual { get; }
    }

    public class PaletteActivatedEventArgs : EventArgs
    {
        public PaletteActivatedEventArgs(Palette activated, Palette deactivated) { Activated = activated; Deactivated = deactivated; }
        public Palette Activated { get; }
        public Palette Deactivated { get; }
    }

    public class PaletteSetStateEventArgs : EventArgs
    {
        public PaletteSetStateEventArgs(StateEventIndex newState) { NewState = newState; }
        public StateEventIndex NewState { get; }
    }

    public delegate void PaletteActivatedEventHandler(object sender, PaletteActivatedEventArgs e);
    public delegate void PaletteSetStateEventHandler(object sender, PaletteSetStateEventArgs e);

    public class PaletteSet : Window
    {
        private readonly List<Palette> _palettes = new();
        private bool _visible;
        private int _active = -1;

        public PaletteSet(string name) : this(name, Guid.Empty) { }
        public PaletteSet(string name, Guid toolId) { Name = name; Id = toolId; }

        public string Name { get; set; }
        public Guid Id { get; }
        public PaletteSetStyles Style { get; set; }
        public DockSides DockEnabled { get; set; }
        public DockSides Dock { get; set; } = DockSides.None;
        public System.Drawing.Size Size { get; set; } = new(300, 600);
        public System.Drawing.Size MinimumSize { get; set; }
        public int Count => _palettes.Count;
        public Palette this[int index] => _palettes[index];

        public new bool Visible
        {
            get => _visible;
            // Only the flag and StateChanged change here, whereas in AutoCAD setting Visible also
            // shows or hides the palette window.
            set
            {
                if (_visible == value) return;
                _visible = value;
                StateChanged?.Invoke(this, new PaletteSetStateEventArgs(value ? StateEventIndex.Show : StateEventIndex.Hide));
            }
        }

        public event PaletteActivatedEventHandler PaletteActivated;
        public event PaletteSetStateEventHandler StateChanged;

        public Palette AddVisual(string name, UIElement control) => AddVisual(name, control, true);

        /// <summary>
        /// bResizable is ignored and the control is only stored, whereas AutoCAD also adds it as a
        /// tab.
        /// </summary>
        public Palette AddVisual(string name, UIElement control, bool bResizable)
        {
            var p = new Palette(name, control);
            _palettes.Add(p);
            return p;
        }

        public void Activate(int index)
        {
            var old = _active >= 0 && _active < _palettes.Count ? _palettes[_active] : null;
            _active = index;
            PaletteActivated?.Invoke(this, new PaletteActivatedEventArgs(_palettes[index], old));
        }

        /// <summary>
        /// The body is empty in this stub, whereas AutoCAD re-lays out the dock site.
        /// </summary>
        public void RecalculateDockSiteLayout() { }
    }
}
