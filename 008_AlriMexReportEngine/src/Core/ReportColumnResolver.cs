/*
 * Looks up the value of one report cell. It dispatches on the column's Source to the matching
 * object in a ReportRowContext and reads the column's PropertyName from it by case-insensitive
 * reflection. Cache columns prefer the row's precomputed label data; otherwise they generate
 * labels through the ProjectCache from the entity's drawing id and handle. Property lookups are
 * memoized per runtime type and name in an instance dictionary, so reusing one resolver across
 * rows avoids repeating the reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlriMex.EntityCache.Core;
using AlriMex.EntityCache.LabelGenerators;
using AlriMex.ReportEngine.Configuration;
using AlriMex.ReportEngine.Core;

namespace AlriMex.ReportEngine.Core
{
    /// <summary>
    /// Resolves property values for ColumnDefinition using cache and entity data.
    /// </summary>
    public class ReportColumnResolver
    {
        private readonly ProjectCache _cache;
        /// <summary>
        /// Null results are stored too, so a name matching no property on a type is not searched
        /// again. Keys compare names case-sensitively while the lookup ignores case, so "partno"
        /// and "PartNo" get separate entries resolving to the same property.
        /// </summary>
        private readonly Dictionary<(Type type, string prop), System.Reflection.PropertyInfo?> _propertyCache = new();

        public ReportColumnResolver(ProjectCache cache)
        {
            _cache = cache;
        }

        /// <summary>
        /// Resolves the value for a column definition from the given report row context.
        /// </summary>
        public object? ResolveValue(ColumnDefinition column, ReportRowContext context)
        {
            // Computed, Custom and any unlisted enum value yield null. Every object-backed source
            // returns null when its context member is missing.
            return column.Source switch
            {
                ColumnSource.Cache => ResolveFromCache(column, context),
                ColumnSource.Entity => ResolveFromEntity(column, context.Entity),
                ColumnSource.Device => ResolveFromDevice(column, context.Device),
                ColumnSource.Manufacturer => ResolveFromManufacturer(column, context.Manufacturer),
                ColumnSource.Category => ResolveFromCategory(column, context.Category),
                ColumnSource.ProductLine => ResolveFromProductLine(column, context.ProductLine),
                ColumnSource.BlockDefinition => ResolveFromBlockDefinition(column, context.BlockDefinition),
                ColumnSource.AssemblyConfig => ResolveFromAssemblyConfig(column, context.AssemblyConfig),
                ColumnSource.Computed => null,
                ColumnSource.Custom => ResolveCustom(column, context),
                _ => null
            };
        }

        private object? ResolveFromCache(ColumnDefinition column, ReportRowContext context)
        {
            // Precomputed LabelData takes priority, so no labels are generated when the row
            // already carries them.
            if (context.LabelData is not null)
            {
                return GetPropertyValue(context.LabelData, column.PropertyName);
            }

            if (_cache == null || context.Entity is null)
            {
                return null;
            }

            var drawingId = context.Entity.DrawingId;
            var entityHandle = context.Entity.EntityHandle;

            // Both keys must be set before generating labels; an empty Guid or an empty or null
            // handle gives null.
            if (drawingId == Guid.Empty || string.IsNullOrEmpty(entityHandle))
            {
                return null;
            }

            // Labels are generated again on every call that reaches here, because nothing in this
            // method keeps labelData. Several cache columns on the same row therefore each trigger
            // a generation.
            var labelData = _cache.DeviceLabels.GenerateDeviceLabels(drawingId, entityHandle);
            return GetPropertyValue(labelData, column.PropertyName);
        }

        private object? ResolveFromEntity(ColumnDefinition column, jalnenex.workingdb.EntitiesTable? entity)
        {
            if (entity is null) return null;
            return GetPropertyValue(entity, column.PropertyName);
        }

        private object? ResolveFromDevice(ColumnDefinition column, jalnenex.workingdb.DeviceTable? device)
        {
            if (device is null) return null;
            return GetPropertyValue(device, column.PropertyName);
        }

        private object? ResolveFromManufacturer(ColumnDefinition column, jalnenex.workingdb.Manufacturer? manufacturer)
        {
            if (manufacturer is null) return null;
            return GetPropertyValue(manufacturer, column.PropertyName);
        }

        private object? ResolveFromCategory(ColumnDefinition column, jalnenex.workingdb.Category? category)
        {
            if (category is null) return null;
            return GetPropertyValue(category, column.PropertyName);
        }

        private object? ResolveFromProductLine(ColumnDefinition column, jalnenex.workingdb.ProductLine? productLine)
        {
            if (productLine is null) return null;
            return GetPropertyValue(productLine, column.PropertyName);
        }

        private object? ResolveFromBlockDefinition(ColumnDefinition column, jalnenex.workingdb.DefaultBlockDefinition? blockDef)
        {
            if (blockDef is null) return null;
            return GetPropertyValue(blockDef, column.PropertyName);
        }

        private object? ResolveFromAssemblyConfig(ColumnDefinition column, jalnenex.workingdb.AssemblyConfiguration? assemblyConfig)
        {
            if (assemblyConfig is null) return null;
            return GetPropertyValue(assemblyConfig, column.PropertyName);
        }

        private object? ResolveCustom(ColumnDefinition column, ReportRowContext context)
        {
            return null;
        }

        private object? GetPropertyValue(object? obj, string propertyName)
        {
            // An empty property name, as on several LegendColumns entries, returns null before any
            // reflection.
            if (obj is null || string.IsNullOrEmpty(propertyName))
            {
                return null;
            }

            var type = obj.GetType();
            // Keying on the runtime type from GetType means derived types get their own cache
            // entries.
            var key = (type, propertyName);

            if (!_propertyCache.TryGetValue(key, out var prop))
            {
                prop = type.GetProperty(propertyName,
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.IgnoreCase);
                _propertyCache[key] = prop;
            }

            // A property that is not found returns null; a property that is found is read with no
            // index arguments.
            return prop?.GetValue(obj);
        }
    }
}
