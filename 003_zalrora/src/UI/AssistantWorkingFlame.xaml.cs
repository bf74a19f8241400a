using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace zalrora.UI
{
    /// <summary>
    /// Ambient working indicator shown while the assistant is generating content.
    /// The indicator is hidden until it is made active. While it is active, it runs a
    /// looping storyboard.
    /// </summary>
    public partial class AssistantWorkingFlame : UserControl
    {
        /// <summary>
        /// Looked up from Resources on first start and reused, so a later stop acts on the same
        /// storyboard.
        /// </summary>
        private Storyboard workingStoryboard;
        private bool _active;

        public AssistantWorkingFlame()
        {
            InitializeComponent();
            // Starts collapsed so nothing shows until Active is set to true.
            Visibility = Visibility.Collapsed;
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        /// <summary>Whether the ambient loop should be running.</summary>
        public bool Active
        {
            get { return _active; }
            set
            {
                // Setting the same value again neither restarts nor stops the loop.
                if (_active == value) return;
                _active = value;
                Visibility = value ? Visibility.Visible : Visibility.Collapsed;
                if (value) StartLoop();
                else StopLoop();
            }
        }

        private void StartLoop()
        {
            // Before the control is loaded the storyboard is not begun; OnLoaded starts it if
            // Active is already true.
            if (!IsLoaded) return;

            if (workingStoryboard == null)
            {
                workingStoryboard = (Storyboard)Resources["WorkingStoryboard"];
            }
            // Begun as controllable against this control, which lets StopLoop stop it later with
            // Stop(this).
            workingStoryboard.Begin(this, true);
        }

        private void StopLoop()
        {
            // Does nothing if the loop was never started, because the storyboard is only fetched
            // in StartLoop.
            workingStoryboard?.Stop(this);
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (_active) StartLoop();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Stops the loop on unload; if the control is loaded again while Active, OnLoaded
            // starts it again.
            StopLoop();
        }
    }
}
