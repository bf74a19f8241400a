// Stand-in for Telerik UI for WPF: docking and ribbon, laid out with WPF panels, tabs and buttons.
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls.Docking;

namespace Telerik.Windows.Controls
{
    public enum Orientation
    {
        Horizontal,
        Vertical
    }

    /// <summary>Docks its split containers at their InitialPosition and fills the rest with DocumentHost.</summary>
    public class RadDocking : DockPanel
    {
        private readonly ContentControl host = new ContentControl();

        public RadDocking()
        {
            LastChildFill = true;
        }

        /// <summary>The document host is kept as the last child, so it fills what the docked panes leave.</summary>
        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            Children.Remove(host);
            Children.Add(host);
        }

        public object DocumentHost
        {
            get => host.Content;
            set => host.Content = value;
        }
    }

    public class RadSplitContainer : StackPanel
    {
        public DockState InitialPosition
        {
            get => initialPosition;
            set
            {
                initialPosition = value;
                DockPanel.SetDock(this, value switch
                {
                    DockState.DockedRight => Dock.Right,
                    DockState.DockedTop => Dock.Top,
                    DockState.DockedBottom => Dock.Bottom,
                    _ => Dock.Left,
                });
            }
        }

        private DockState initialPosition;
    }

    public class RadPaneGroup : TabControl
    {
    }

    public class RadPane : TabItem
    {
        public bool CanUserClose { get; set; }

        public bool CanFloat { get; set; }

        public Visibility PaneHeaderVisibility { get; set; }

        /// <summary>Takes the pane out of the group that holds it.</summary>
        public void RemoveFromParent()
        {
            (Parent as ItemsControl)?.Items.Remove(this);
        }
    }

    public class RadRibbonView : TabControl
    {
    }

    public class RadRibbonTab : TabItem
    {
    }

    public class RadRibbonButton : Button
    {
    }

    public class RadRibbonBackstageItem : Button
    {
    }
}

namespace Telerik.Windows.Controls.Docking
{
    public enum DockState
    {
        DockedLeft,
        DockedRight,
        DockedTop,
        DockedBottom
    }
}
