using System.IO;

namespace zalrora.Helpers;

public static partial class PathValidation
{
    /// <summary>Creates the directory when missing; false when it can't be had.</summary>
    private static bool TryCreateDirectory(string path)
    {
        try
        {
            Directory.CreateDirectory(path);
            return Directory.Exists(path);
        }
        catch (Exception)
        {
            return false;
        }
    }
}
