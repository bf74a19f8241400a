using System.IO;
using System.Reflection;
using System.Text;
using System;
using System.Collections.Generic;
using System.Linq;

namespace jalnenex.workingdb.Migrations;

/// <summary>
/// Reads the SQL scripts embedded as resources named {assembly}.Resources.{folder}.{file}.
/// </summary>
public static class SqlResourceLoader
{
    private static readonly Assembly _asm = typeof(SqlResourceLoader).Assembly;

    /// <summary>
    /// Gets the sql files from a resource folder
    /// </summary>
    /// <returns>The sql resource file names mapped to their contents</returns>
    public static IReadOnlyDictionary<string, string> GetSqlFilesFromFolder(string folderName)
    {
        // The trailing dot matches only names inside this folder; without it, a folder whose name
        // starts with this one would also match.
        var prefix = $"{_asm.GetName().Name}.Resources.{folderName}.";

        // A sorted, case-insensitive map, so callers always see scripts in name order. For
        // example, 01_a.sql runs before 02_b.sql. Names that differ only in case collapse to one
        // entry, and the last one read wins.
        var result = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        var matches = _asm.GetManifestResourceNames()
                          .Where(n => n.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                          .OrderBy(n => n);

        foreach (var full in matches)
        {
            var content = ReadManifestUtf8(full);
            // Files that are empty or whitespace-only are skipped, so they never reach
            // migrationBuilder.Sql. A folder holding only such files counts as empty.
            if (string.IsNullOrWhiteSpace(content))
                continue;

            // Compose a friendly identifier inside the folder
            var relative = full.Substring(prefix.Length);
            // The key is the name after the prefix. For a prefix of "X.Resources.Tables.",
            // "X.Resources.Tables.a.sql" gives "a.sql".
            result[relative] = content;
        }

        return result;
    }



    /// <summary>
    /// Gets a specific sql file from the resource folders
    /// </summary>
    /// <returns>a string with all of the contents of the file</returns>
    public static string? GetSqlFile(string folderName, string fileName) 
    {

        // Returns null when no resource has this exact name.
        return ReadManifestUtf8($"{_asm.GetName().Name}.Resources.{folderName}.{fileName}");
    }

    public static bool HasSqlFiles(string folderName)
    {
        // Basic guard: does any manifest name match Resources.{folderName}.?
        var prefix = $"{_asm.GetName().Name}.Resources.{folderName}.";
        // Unlike GetSqlFilesFromFolder, this also counts resources that are blank.
        return _asm.GetManifestResourceNames()
                   .Any(n => n.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
    }

    public static IEnumerable<string> GetAvailableFolders()
    {

        // Folder names are taken from the third dot-separated part of each .sql resource name.
        // Names with fewer than four parts are dropped.
        return _asm.GetManifestResourceNames()
                   .Where(n => n.EndsWith(".sql", StringComparison.OrdinalIgnoreCase))
                   .Select(n =>
                   {
                       // derive folder from the fully-qualified name: {Asm}.Resources.{Folder}.{rest...}
                       var parts = n.Split('.');
                       // index: 0..."Asm", 1.."Resources", 2..."Folder", rest files
                       return parts.Length >= 4 ? parts[2] : null;
                   })
                   .Where(f => !string.IsNullOrWhiteSpace(f))
                   .Distinct()
                   .OrderBy(f => f);
    }

    private static string? ReadManifestUtf8(string fullResourceName)
    {
        using var stream = _asm.GetManifestResourceStream(fullResourceName);
        // No resource by that name gives null instead of throwing.
        if (stream == null) return null;
        using var reader = new StreamReader(stream, Encoding.UTF8);
        // Surrounding whitespace is trimmed, so a blank file becomes an empty string.
        return reader.ReadToEnd().Trim();
    }

}
