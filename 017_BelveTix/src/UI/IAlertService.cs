/*
 * Declares showing an info message with an optional close callback, and an error with its
 * exception.
 */
using System;

namespace BelveTix.UI
{
    public interface IAlertService
    {
        void ShowInfo(string message, string header, Action closed = null);

        void ShowError(string userMessage, string header, Exception ex);
    }
}
