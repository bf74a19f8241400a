/*
 * Holds one news entry with ready defaults: empty id, title and message, a "Learn More" button,
 * category "General", priority 0, and not repeating daily. The optional URLs, expiration date and
 * display duration start as null.
 */
using System;
using System.Text.Json.Serialization;

namespace SytaRa.AsyncTasks.DTOs
{
    public class NewsItemDto
    {
        public string Id { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        public string? ActionUrl { get; set; }
        public string ActionButtonText { get; set; } = "Learn More";
        public string? IconUrl { get; set; }
        public DateTime PublishedDate { get; set; }
        /// <summary>
        /// Null when no expiration date is set.
        /// </summary>
        public DateTime? ExpirationDate { get; set; }
        public int Priority { get; set; } = 0;
        public string Category { get; set; } = "General";
        public bool RepeatDaily { get; set; } = false;
        public int? DisplayDurationSeconds { get; set; }
        /// <summary>
        /// Each new instance starts unshown.
        /// </summary>
        public bool IsShown { get; set; } = false;
    }

}
