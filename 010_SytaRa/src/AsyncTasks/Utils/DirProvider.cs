/*
 * Works out a per-user data folder and a machine-wide data folder under one fixed subpath, and
 * creates job-type subfolders beneath them on demand. The static constructor computes both roots
 * once. It creates only the per-user root; the shared root comes into being only when
 * SharedJobDataDir creates a subfolder under it.
 */
namespace SytaRa.AsyncTasks.Utils;

public static class DirProvider
{
    private static readonly string _serviceDataDir;
    private static readonly string _sharedDataDir;

    static DirProvider()
    {
        _serviceDataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "PrisaNia/FireCAD");

        _sharedDataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "PrisaNia/FireCAD");

        if (!Directory.Exists(ServiceDataDir))
        {
            Directory.CreateDirectory(ServiceDataDir);
        }
    }

    public static string ServiceDataDir => _serviceDataDir;

    public static string SharedDataDir => _sharedDataDir;

    /// <summary>
    /// Example: jobType "NewsItem" gives ServiceDataDir/AsyncTasks/NewsItem, created if absent, so
    /// callers can write to the returned path at once.
    /// </summary>
    public static string JobDataDir(string jobType)
    {
        var path = Path.Combine(ServiceDataDir, "AsyncTasks", jobType);
        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
        }

        return path;
    }

    /// <summary>
    /// Directory.CreateDirectory also creates the missing AsyncTasks level and the shared root
    /// along the way.
    /// </summary>
    public static string SharedJobDataDir(string jobType)
    {
        var path = Path.Combine(SharedDataDir, "AsyncTasks", jobType);
        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
        }

        return path;
    }
}
