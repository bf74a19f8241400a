using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace zalrora.Helpers;

/// <summary>Copies of the sample templates left in My Documents\JALNENEX. A file is one of these exactly
/// when its content hash is one of the known ones, and only then is it deleted.</summary>
public static class ShippedTemplateCopies
{
    internal static readonly HashSet<string> KnownHashes = new(StringComparer.OrdinalIgnoreCase)
    {
        "36066642320A06652B186D118A24C227EB3A401520B491AC8583722939876EDE",
        "A9A000524C37A1623E7B48464384251DC6E6A8487C12FCC2146B0E46E37F3FBE",
    };

    /// <summary>The only directory this gets to delete files in, so the scan can't wander.</summary>
    public static bool IsInstallerFolder(string directory)
    {
        try
        {
            // The folder is compared by full path, case-insensitively, with trailing slashes
            // trimmed, so "…\JALNENEX\" matches.
            var home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "JALNENEX");
            return string.Equals(
                Path.GetFullPath(directory).TrimEnd('\\', '/'),
                Path.GetFullPath(home).TrimEnd('\\', '/'),
                StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            // A path that cannot be resolved counts as not the folder, so nothing is deleted in
            // it.
            return false;
        }
    }

    /// <summary>Deletes the .dwg files in <paramref name="userDirectory"/> whose content hash is one of
    /// <paramref name="hashes"/>, and returns them. Nothing is deleted unless the file is identical to a
    /// shipped original, so a user's own drawing of the same name survives. Only the top level is looked
    /// at, so a drawing in a subfolder is never touched.</summary>
    public static List<string> Remove(string userDirectory, ISet<string> hashes = null)
    {
        // Callers may pass their own set; its comparer decides hex case, while the default ignores
        // it.
        hashes ??= KnownHashes;
        var removed = new List<string>();

        if (!Directory.Exists(userDirectory)) return removed;

        IEnumerable<string> files;
        // The pattern only lists the top level; an unreadable folder gives an empty list, not an
        // exception.
        try { files = Directory.EnumerateFiles(userDirectory, "*.dwg"); }
        catch (Exception) { return removed; }

        foreach (var file in files)
        {
            try
            {
                string hash;
                using (var stream = File.OpenRead(file))
                    hash = Convert.ToHexString(SHA256.HashData(stream));
                // A file is judged by content alone; its name plays no part.
                if (!hashes.Contains(hash)) continue;

                File.Delete(file);
                removed.Add(file);
            }
            catch (Exception)
            {
                // leave it where it is
            }
        }

        // Holds only files that were actually deleted; ones that failed to open or delete stay put
        // and are left out.
        return removed;
    }
}
