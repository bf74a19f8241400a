/*
 * Kinds of background jobs; the only one defined is analytics upload.
 */
namespace SytaRa.AsyncTasks.DTOs
{
    public enum JobType
    {
        UploadAnalytics
    }
}
