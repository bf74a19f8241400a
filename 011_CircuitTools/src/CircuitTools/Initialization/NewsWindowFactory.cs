namespace CircuitTools.Initialization
{
    using System;
    using System.Windows;
    using zalrora.UI;
    using SytaRa.AsyncTasks.DTOs;

    /// <summary>
    /// Factory class for creating and managing news notification windows.
    /// </summary>
    public static class NewsWindowFactory
    {
        /// <summary>
        /// Shared by every news window this factory opens; each closed window takes 130 (120 height
        /// plus 10 gap) off it, and it is clamped so it never goes below zero.
        /// </summary>
        private static double stackingOffset = 0;

        /// <summary>
        /// Creates and shows a news notification window with the specified news item.
        /// </summary>
        /// <param name="newsItem">The news item to display</param>
        /// <param name="index">The index of the news item in the collection</param>
        /// <param name="onClosed">Callback to execute when the window is closed</param>
        public static void CreateNewsWindow(NewsItemDto newsItem, int index, Action onClosed)
        {
            var newsWindow = RadWindowHelper.CreateNewsNotificationWindow(
                title: newsItem.Title,
                message: newsItem.Message,
                iconUrl: newsItem.IconUrl,
                actionUrl: newsItem.ActionUrl,
                actionButtonText: newsItem.ActionButtonText,
                displayDurationSeconds: newsItem.DisplayDurationSeconds ?? 8 // Default to 8 seconds if not specified
            );

            // Stacking position of this window
            const int windowHeight = 120;
            // Always zero here, so the SourceInitialized handler leaves the window where the
            // helper placed it.
            var verticalOffset = 0d;

            newsWindow.SourceInitialized += (sender, e) =>
            {
                if (sender is Window window)
                {
                    // The position the helper chose is read after the native window exists and
                    // then shifted down by the offset.
                    var basePosition = window.Top;
                    window.Top = basePosition + verticalOffset;
                }
            };

            // Subscribe to window closed event
            newsWindow.Closed += (sender, e) =>
            {
                // The caller's callback runs before the shared offset is reduced.
                onClosed?.Invoke();
                
                // Remove this window's offset from stacking when it closes
                stackingOffset = Math.Max(0, stackingOffset - (windowHeight + 10));
            };

            // Show the window (not modal)
            newsWindow.Show();
        }

        /// <summary>
        /// Resets the stacking position. Should be called when all news windows are closed.
        /// </summary>
        public static void ResetStackingPosition()
        {
            // Only resets the shared offset; windows that are already open keep where they are.
            stackingOffset = 0;
        }
    }
}
