/*
 * Turns GUIDs into display text: a manufacturer name, a circuit label prefixed with its panel and
 * node names, and custom-property strings for a device. The property-string methods find a
 * property grid type by name among the loaded assemblies, build it with the resolved manager and a
 * null second argument, and call a method of the same name through reflection. Lookup failures
 * give a fallback (null for the name, an empty string for property strings), but the circuit label
 * builder has no catch.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.SqlClient;

namespace jalnenex.workingdb
{
    /// <summary>
    /// Enhanced cache helper for dropdown lists and display value lookups
    /// </summary>
    public static partial class CacheHelper
    {
        #region Cached Lookup Methods

        /// <summary>
        /// Get cached manufacturer name by GUID
        /// </summary>
        public static string GetManufacturerName(Guid? manufacturerGuid)
        {
            // Any exception, including a run-time binding error on the dynamic manager, is
            // swallowed and reported as null.
            try
            {
                if (manufacturerGuid == null) return null;

                dynamic manager = ResolveServiceByName();
                if (manager == null) return null;

                // This call binds at run time; a null result or a null Value yields a null name
                // rather than an error.
                var manufacturer = manager.CacheHelper.LookupManufacturerSimpleByIdCached(manufacturerGuid.Value);
                return manufacturer?.Value?.Name;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Build display name for circuit with panel and node context
        /// </summary>
        public static string BuildCircuitDisplayName(Guid circuitId, string circuitName, string separator = "•")
        {
            // Example: panel "P1", an empty node name and circuit "C3" with the default separator
            // give "P1•C3", because empty parts are skipped and so no separator is doubled; the
            // circuit name is added even when empty.
            var (panelName, nodeName) = GetPanelAndNode(circuitId);

            var parts = new List<string>();

            if (!string.IsNullOrEmpty(panelName))
                parts.Add(panelName);

            if (!string.IsNullOrEmpty(nodeName))
                parts.Add(nodeName);

            parts.Add(circuitName);

            return string.Join(separator, parts);
        }

        /// <summary>
        /// Get custom properties for a device as a concatenated string
        /// </summary>
        public static string GetCustomPropertiesString(Guid deviceId)
        {
            try
            {
                dynamic manager = ResolveServiceByName();
                if (manager == null) return string.Empty;

                // Get the property grid control type
                var propertyGridType = FindLoadedType("amtsdevicedatavisulizer._core.Controls.JalnenexPropertyGrid");
                if (propertyGridType == null) return string.Empty;

                // Create instance and call GetCustomPropertiesString
                var instance = Activator.CreateInstance(propertyGridType, manager, null);
                if (instance == null) return string.Empty;

                // Looking up by name alone throws if the method is overloaded, which also ends in
                // the catch and an empty result.
                var method = propertyGridType.GetMethod("GetCustomPropertiesString");

                if (method != null)
                {
                    // A result that is not a string becomes null through the cast and then an
                    // empty string.
                    var result = method.Invoke(instance, new object[] { deviceId }) as string;
                    return result ?? string.Empty;
                }

                return string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Get delimited custom properties string suitable for search operations
        /// </summary>
        public static string GetDelimitedCustomPropertiesString(Guid deviceId)
        {
            try
            {
                dynamic manager = ResolveServiceByName();
                if (manager == null) return string.Empty;

                var propertyGridType = FindLoadedType("amtsdevicedatavisulizer._core.Controls.JalnenexPropertyGrid");
                if (propertyGridType == null) return string.Empty;

                // A new grid instance is built on every call; nothing here is cached.
                var instance = Activator.CreateInstance(propertyGridType, manager, null);
                if (instance == null) return string.Empty;

                var method = propertyGridType.GetMethod("GetDelimitedCustomPropertiesString");

                if (method != null)
                {
                    var result = method.Invoke(instance, new object[] { deviceId }) as string;
                    return result ?? string.Empty;
                }

                return string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        #endregion

        /// <summary>
        /// Type.GetType with a namespace-qualified name searches only the calling assembly and the
        /// core library, so each loaded assembly is then tried in turn; the first match wins, and
        /// null comes back if the defining assembly is not loaded yet.
        /// </summary>
        private static Type FindLoadedType(string typeName)
        {
            var type = Type.GetType(typeName);
            if (type != null) return type;

            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                type = assembly.GetType(typeName, false);
                if (type != null) return type;
            }

            return null;
        }

    }
}
