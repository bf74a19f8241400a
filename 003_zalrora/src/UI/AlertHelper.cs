using System;
using BelveTix.UI;

namespace zalrora.UI
{
    /// <summary>
    /// Static helper class for consistent alert messaging across the application
    /// Uses the IAlertService singleton to avoid code duplication
    /// </summary>
    public static class AlertHelper
    {
        /// <summary>
        /// Defaults to the dialog-based service; assigning another implementation redirects every
        /// alert raised through this helper.
        /// </summary>
        private static IAlertService instance = new AlertService();

        public static IAlertService Instance
        {
            get => instance;
            // No null check, so assigning null makes later ShowInfo and ShowError calls throw.
            set => instance = value;
        }

        public static void ShowInfo(string message, string header, Action closed = null)
        {
            Instance.ShowInfo(message, header, closed);
        }

        public static void ShowError(string userMessage, string header, Exception ex)
        {
            Instance.ShowError(userMessage, header, ex);
        }
    }
}
