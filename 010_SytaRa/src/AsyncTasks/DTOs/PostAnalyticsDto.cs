/*
 * Groups an id, a file path, a project id and a license; all four are required members, so an
 * object initializer must set each one.
 */
using System.Text.Json.Serialization;

namespace SytaRa.AsyncTasks.DTOs
{
    public class PostAnalyticsDto
    {
        public required string Id { get; set; }

        public required string FilePath { get; set; }

        public required string ProjectId { get; set; }

        public required LicenseDto License { get; set; }
    }
}
