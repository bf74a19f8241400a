/*
 * Pairs a job type with untyped metadata. Each instance makes its own SQLite-friendly UUID when it
 * is constructed and exposes it read-only as DedupId.
 */
using System.Text.Json.Serialization;
using UUIDNext;

namespace SytaRa.AsyncTasks.DTOs
{
    public class SubmissionDto
    {
        public required JobType JobType { get; set; }

        public required object Metadata { get; set; }

        private readonly string _id = Uuid.NewDatabaseFriendly(Database.SQLite).ToString();
        public string DedupId => _id;
    }
}
