using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;

namespace SytaRa.Utils
{
    public static class GlobalExtensionMethods
    {
        /// <summary>
        /// Deserializes a JSON file string to a T type.
        /// </summary>
        /// <typeparam name="T">The type</typeparam>
        /// <param name="value">Target JSON file string</param>
        public static T? FromJson<T>(this string value)
        {
            // Case-insensitive matching lets camelCase JSON fill PascalCase properties. A null or
            // malformed string makes the serializer throw rather than return null.
            T? target = System.Text.Json.JsonSerializer.Deserialize<T>(value,
                new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                });
            return target;
        }

        /// <summary>
        /// Formats a property value as text; returns null when the value is null.
        /// </summary>
        public static string? PropertyToString(this PropertyInfo prop, object obj)
        {
            object? propValue = prop.GetValue(obj);
            if (propValue == null)
                return null;

            Type? propType = prop.PropertyType;
            if (propType == null)
                return propValue?.ToString();

            switch (propType)
            {
                case Type when propType == typeof(string):
                    return propValue as string;
                // Enums format by member name, independent of the current culture.
                case Type when propType.IsEnum:
                    return Convert.ToString(propValue, System.Globalization.CultureInfo.InvariantCulture);
                // Round-trip style with milliseconds and offset, e.g. "2024-01-02T03:04:05.678Z"
                // for a UTC value; invariant culture keeps the separators fixed.
                case Type when propType == typeof(DateTime):
                    return ((DateTime)propValue).ToString("yyyy-MM-ddTHH:mm:ss.fffK", System.Globalization.CultureInfo.InvariantCulture);
                // A boxed DateTime? arrives as a plain DateTime or null, and null was already
                // returned above.
                case Type when propType == typeof(DateTime?):
                    DateTime? nullableDate = (DateTime?)propValue;
                    return nullableDate.HasValue ? nullableDate.Value.ToString("yyyy-MM-ddTHH:mm:ss.fffK", System.Globalization.CultureInfo.InvariantCulture) : null;
                default:
                    return propValue?.ToString();
            }
        }

        /// <summary>
        /// Gets the value of a property from an object using its name.
        /// </summary>
        /// <param name="obj">The object to reflect on.</param>
        /// <param name="propertyName">The name of the property.</param>
        /// <returns>The property value, or null if not found.</returns>
        public static object? GetValueByPropertyName(this object obj, string propertyName)
        {
            // Only public instance or static properties match, by exact case. An ambiguous name
            // makes GetProperty throw.
            var prop = obj.GetType().GetProperty(propertyName);
            return prop?.GetValue(obj);
        }

        /// <summary>
        /// Tries to get the value of a property from an object using its name.
        /// </summary>
        /// <param name="obj">The object to reflect on.</param>
        /// <param name="propertyName">The name of the property.</param>
        /// <param name="value">The property value if found; otherwise, null.</param>
        /// <returns>True if the property exists and has a non-null value; otherwise, false.</returns>
        public static bool TryGetValueByPropertyName(this object obj, string propertyName, out object? value)
        {
            value = GetValueByPropertyName(obj, propertyName);

            // A property that exists but holds null reports false, the same as a missing property.
            return value != null;
        }
    }

    /// <summary>
    /// Picks an already-loaded assembly for a resolve request, so a second copy is not loaded.
    /// </summary>
    public static class LoadedAssemblyMatch
    {
        // Return an already-loaded assembly that answers the request, or null.
        public static Assembly? Find(IEnumerable<Assembly> loaded, string requestedName, IEnumerable<string> candidatePaths)
        {
            if (loaded == null || string.IsNullOrWhiteSpace(requestedName))
                return null;

            Version requestedVersion = null;
            string name;
            try
            {
                // AssemblyName throws on a malformed display name; the catch then falls back to
                // the text before the first comma.
                var assemblyName = new AssemblyName(requestedName);
                name = assemblyName.Name;
                requestedVersion = assemblyName.Version;
            }
            catch (Exception)
            {
                // A weak-name request, or a bare name — matched by simple name.
                name = requestedName.Split(',')[0].Trim();
            }
            if (string.IsNullOrEmpty(name))
                return null;

            // Candidate file paths, normalised for comparison.
            var candidateSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string path in candidatePaths ?? Enumerable.Empty<string>())
            {
                if (string.IsNullOrWhiteSpace(path))
                    continue;
                try
                {
                    candidateSet.Add(Path.GetFullPath(path));
                }
                catch (Exception)
                {
                    // Not a normalisable path — ignore it.
                }
            }

            foreach (Assembly assembly in loaded)
            {
                // Dynamic assemblies have no file location to compare, so they are skipped.
                if (assembly == null || assembly.IsDynamic)
                    continue;

                string assemblyName;
                try
                {
                    assemblyName = assembly.GetName().Name;
                }
                catch (Exception)
                {
                    continue;
                }
                if (!string.Equals(assemblyName, name, StringComparison.OrdinalIgnoreCase))
                    continue;

                string location;
                try
                {
                    location = assembly.Location;
                }
                catch (Exception)
                {
                    location = string.Empty;
                }

                // An assembly with no location was loaded from bytes. It is accepted when no
                // version was requested, or when its version is at least the requested one, e.g.
                // 2.1 answers a request for 2.0.
                if (string.IsNullOrEmpty(location))
                {
                    Version loadedVersion;
                    try
                    {
                        loadedVersion = assembly.GetName().Version;
                    }
                    catch (Exception)
                    {
                        loadedVersion = null;
                    }
                    if (requestedVersion == null || (loadedVersion != null && loadedVersion >= requestedVersion))
                        return assembly;
                }
                else
                {
                    // An assembly loaded from a file matches only when its full path is one of the
                    // candidates, whatever its version.
                    try
                    {
                        if (candidateSet.Contains(Path.GetFullPath(location)))
                            return assembly;
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            return null;
        }
    }

    public static class FrameworkAssemblyProbe
    {
        // Strong-name public-key tokens of the shared framework assemblies.
        private static readonly string[] FrameworkPublicKeyTokens = new string[]
        {
            "cc7b13ffcd2ddd51",
            "b77a5c561934e089",
            "adb9793829ddae60",
        };

        // Does an assembly name carry one of the framework public-key tokens?
        public static bool IsFrameworkAssembly(System.Reflection.AssemblyName name)
        {
            // Assemblies without a public-key token are never treated as framework assemblies.
            byte[] bytes = name.GetPublicKeyToken();
            if (bytes == null || bytes.Length == 0)
                return false;
            // Hex is lower-cased because the token list is lower-case.
            string token = Convert.ToHexString(bytes).ToLowerInvariant();
            return FrameworkPublicKeyTokens.Contains(token);
        }

        // Return the candidate path to accept for `fileName`, or null.
        public static string FindCandidate(string fileName, string runtimeDirectory, int runtimeMajor)
        {
            // Returns null when either input is blank.
            if (string.IsNullOrWhiteSpace(fileName) || string.IsNullOrWhiteSpace(runtimeDirectory))
                return null;

            // Strip only trailing directory separators.
            string runtimeFolder = runtimeDirectory.TrimEnd(
                System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);

            string selfCandidate = System.IO.Path.Combine(runtimeFolder, fileName);
            if (System.IO.File.Exists(selfCandidate))
                return selfCandidate;

            string runtimeParent = System.IO.Path.GetDirectoryName(runtimeFolder);
            if (runtimeParent == null || !System.IO.Directory.Exists(runtimeParent))
                return null;

            // Sibling folders whose names parse as versions with the same major are tried in
            // descending order, e.g. 8.0.11 before 8.0.2. Folders with non-version names are
            // ignored.
            return System.IO.Directory.GetDirectories(runtimeParent)
                .Select(directory =>
                {
                    Version version = Version.TryParse(System.IO.Path.GetFileName(directory), out Version parsed) ? parsed : null;
                    return (Directory: directory, Version: version);
                })
                .Where(candidate => candidate.Version != null
                    && candidate.Version.Major == runtimeMajor)
                .OrderByDescending(candidate => candidate.Version)
                // Try the newest generation first and skip one that holds no
                // such file.
                .Select(candidate => System.IO.Path.Combine(candidate.Directory, fileName))
                .FirstOrDefault(System.IO.File.Exists);
        }
    }
}
