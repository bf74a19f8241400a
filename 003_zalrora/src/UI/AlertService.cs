/*
 * Shows modal Telerik alert dialogs with wrapped message text and a minimum window size. ShowError
 * first sends the exception to Serilog and to ErrorLogger, then reuses ShowInfo with no close
 * callback.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using BelveTix.UI;
using Serilog;
using Telerik.Windows.Controls;
using SytaRa.Logging;

namespace zalrora.UI
{
    public class AlertService : IAlertService
    {
        public void ShowInfo( string message, string header, Action closed = null)
        {
            var dialogParameters = new DialogParameters()
            {
                Content = CreateMessageText(message),
                Header = header
            };
            if (closed != null)
            {
                // Adapts the parameterless callback to the dialog's closed event, discarding
                // sender and arguments. When the callback is null, no handler is attached.
                dialogParameters.Closed = (_, _) => closed();
            }
            
            // The style has to be on the parameters before RadWindow.Alert opens the window, and a
            // new Style is built for every alert.
            ApplyWindowStyle(dialogParameters);
            RadWindow.Alert(dialogParameters);
        }

        public void ShowError(string userMessage, string header, Exception ex)
        {
            // Both log calls run before the dialog is shown.
            Log.Logger.Error(ex, userMessage);
            ErrorLogger.LogException(ex, string.Empty, nameof(AlertService),
                nameof(ShowError), 34);
            ShowInfo(userMessage, header);
        }

        private static TextBlock CreateMessageText(string message)
        {
            // Capping the width at 400 with wrapping keeps long messages from stretching the
            // dialog sideways.
            var textBlock = new TextBlock
            {
                Text = message,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 400,
                Margin = new Thickness(4)
            };
            return textBlock;
        }

        private static void ApplyWindowStyle(DialogParameters dialogParameters)
        {
            var windowStyle = new Style(typeof(RadWindow));
            // SizeToContent lets the window grow with the text, while the minimums keep a short
            // message from giving a tiny dialog.
            windowStyle.Setters.Add(new Setter(FrameworkElement.MinWidthProperty, 350.0));
            windowStyle.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 150.0));
            windowStyle.Setters.Add(new Setter(RadWindow.SizeToContentProperty, true));
            dialogParameters.WindowStyle = windowStyle;
        }
    }
}
