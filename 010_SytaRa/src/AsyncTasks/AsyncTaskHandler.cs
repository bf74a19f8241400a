/*
 * Forwards an analytics upload request, with the current licence details, to a handler installed
 * elsewhere, logging rather than throwing when the path is empty or anything fails.
 */
using System;
using SytaRa.AsyncTasks.DTOs;

namespace SytaRa.AsyncTasks;

public static class AsyncTaskHandler
{
    // Installed at startup; when unset, SendAnalytics does nothing.
    public static Action<string, Guid, LicenseDto>? AnalyticsUploadHandler { get; set; }

    public static void SendAnalytics(string path, Guid projectId)
    {
        try
        {
            if (string.IsNullOrEmpty(path))
            {
                Serilog.Log.Logger.Warning("No active licence key found or path is empty");
                return;
            }

            // With no handler installed, the null-conditional call skips the licence lookup as
            // well.
            AnalyticsUploadHandler?.Invoke(path, projectId, Licensing.LicenseStatusHelper.GetLicenseDto());
        }
        catch (Exception e)
        {
            Serilog.Log.Logger.Error(e, "An error occurred while checking the license status.");
        }
    }
}
