/*
 * Reads panel names, load names and conduit fill percentages from a graph cache service that is
 * found at run time by reflection and used through dynamic calls. Each public method resolves the
 * service again on every call, and no state is shared between them. Any failure returns an empty
 * string or zero instead of throwing.
 */
using System;
using System.Reflection;
using SytaRa.DependencyInjection;

namespace jalnenex.workingdb
{
    public static partial class CacheHelper
    {
        private static dynamic? ResolveServiceByName()
        {
            try
            {
                // Type.GetType returns null rather than throwing when this assembly-qualified type
                // cannot be found, so callers get null.
                var t = Type.GetType("Amt.GraphCacheService, FireCAD_Core");
                if (t == null) return null;
                var mi = typeof(ServiceLocator).GetMethod("GetService");
                if (mi == null) return null;
                // The generic GetService is closed over the found type and invoked as a static
                // method with no arguments.
                var g = mi.MakeGenericMethod(t);
                return g.Invoke(null, null);
            }
            catch { return null; }
        }

        /// <summary>
        /// Возвращает имя щита по ID Circuit из глобального GraphCache
        /// </summary>
        public static string GetPanelName(Guid circuitId)
        {
            try
            {
                dynamic? cache = ResolveServiceByName();
                if (cache == null) return string.Empty;
                // Member binding happens at run time, so a missing method or a non-string result
                // throws and falls to the catch, returning empty.
                string panelName = cache.Cache.GetPanelName(circuitId);
                return panelName ?? string.Empty;
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Возвращает имя нагрузки (ноды) по ID Circuit из глобального GraphCache
        /// </summary>
        public static string GetNodeName(Guid circuitId)
        {
            try
            {
                dynamic? cache = ResolveServiceByName();
                if (cache == null) return string.Empty;
                string nodeName = cache.Cache.GetNodeName(circuitId);
                return nodeName ?? string.Empty;
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Возвращает и имя щита, и имя нагрузки по ID Circuit из глобального GraphCache одним вызовом
        /// </summary>
        public static (string panelName, string nodeName) GetPanelAndNode(Guid circuitId)
        {
            try
            {
                dynamic? cache = ResolveServiceByName();
                if (cache == null) return (string.Empty, string.Empty);
                var circuit = cache.Cache.GetCircuitById(circuitId);
                // A null circuit throws here and gives two empty strings, but a null property
                // value is returned as null.
                string panel = (string)circuit.PanelName;
                string node = (string)circuit.NodeName;
                return (panel, node);
            }
            catch { return (string.Empty, string.Empty); }
        }

        /// <summary>
        /// Возвращает процент наполнения участка по ID из глобального GraphCache.
        /// </summary>
        public static decimal GetConduitFillPercentage(Guid segmentId)
        {
            try
            {
                dynamic? cache = ResolveServiceByName();
                if (cache == null) return 0m;
                var seg = cache.Cache.GetSegmentById(segmentId);
                // Zero is returned both for a real empty segment and for any lookup or conversion
                // failure, so callers cannot tell them apart.
                return (decimal)seg.ConduitFillPercentage;
            }
            catch { return 0m; }
        }
    }
}
