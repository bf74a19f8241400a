/*
 * Supplies a WPF Application object when none exists, so code reading Application.Current finds
 * one.
 */
using System;
using System.Windows;

namespace jalnenex.master.Classes
{
    public class ThemeHelper
    {
        public ThemeHelper()
        {
        }

        /// <summary>
        /// Ensure Application.Current exists before calling InitializeComponent
        /// </summary>
        public static void EnsureApplicationExists()
        {
            try
            {
                if (System.Windows.Application.Current == null)
                {
                    // Constructing an Application sets Application.Current as a side effect, so
                    // the object is not stored.
                    var dummyApp = new System.Windows.Application();
                    // This keeps the application running after its windows close, until Shutdown
                    // is called.
                    dummyApp.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                }
            }
            catch (Exception)
            {
                // Continue
            }
        }
    }
}
