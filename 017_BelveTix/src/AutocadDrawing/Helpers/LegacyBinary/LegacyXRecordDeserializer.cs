using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace BelveTix.AutocadDrawing.Helpers.LegacyBinary;

/// <summary>
/// Deserializes a legacy BinaryFormatter (NRBF) Xrecord payload directly into the modern
/// cache entry type.
///
/// The deserializer:
///   1. delegates the NRBF reference graph to <see cref="NrbfPayloadReader"/>, and then
///   2. binds each decoded <see cref="NrbfClass"/> onto the target type by CLR property
///      name.
/// </summary>
internal static partial class LegacyXRecordDeserializer
{
    private static readonly ConcurrentDictionary<Type, PropertyInfo[]> s_recordPropertyCache = new();

    /// <summary>
    /// Decodes a legacy NRBF Xrecord payload and binds it onto <typeparamref name="T"/>.
    /// Returns <c>default</c> when the bound value is null. Throws on malformed
    /// input or on a value that cannot be bound.
    /// </summary>
    public static T? Deserialize<T>(byte[] bytes)
    {
        var root = NrbfPayloadReader.Read(bytes);

        object? bound = Bind(root, typeof(T));
        // A bound null becomes default(T), so a value-type T yields its zero value rather than
        // throwing.
        return bound is null ? default : (T?)bound;
    }

    /// <summary>
    /// Binds a decoded NRBF value onto <paramref name="type"/>, resolving nested
    /// <see cref="NrbfClass"/> references against the modern type graph.
    /// </summary>
    private static object? Bind(object? value, Type type)
    {
        object? result;

        if (value is null)
        {
            result = null;
        }
        else
        {
            // Nullable targets unwrap first so an int? member binds through the same numeric path
            // as int.
            Type? underlying = Nullable.GetUnderlyingType(type);

            if (underlying is not null)
            {
                result = Bind(value, underlying);
            }
            else if (type == typeof(object))
            {
                // An object target keeps the decoded form as is, which may still be an NrbfClass
                // or an object?[] array.
                result = value;
            }
            else if (type == typeof(string))
            {
                result = value as string ?? Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            else if (type == typeof(Guid))
            {
                result = ToGuid(value);
            }
            else if (type.IsEnum)
            {
                // Legacy enums arrive as their numeric value; Enum.ToObject accepts values with no
                // named member, so unknown numbers pass through.
                result = Enum.ToObject(type, Convert.ToInt64(value, CultureInfo.InvariantCulture));
            }
            else if (type.IsPrimitive || type == typeof(decimal)
                     || type == typeof(DateTime) || type == typeof(TimeSpan))
            {
                // Exact type matches skip conversion; otherwise a long 5 bound onto int becomes 5,
                // and an out-of-range value throws OverflowException.
                result = value.GetType() == type ? value : Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            }
            else if (ElementType(type) is Type element)
            {
                result = BindElements(value, type, element);
            }
            else if (value is NrbfClass nrbf)
            {
                result = BindRecord(nrbf, type);
            }
            else
            {
                throw new InvalidDataException(
                    $"Cannot bind legacy NRBF value ({Describe(value)}) onto '{type.Name}'.");
            }
        }

        return result;
    }

    /// <summary>
    /// .NET <see cref="Guid"/> serializes as named fields (<c>_a</c>.._k), so the
    /// decoder produces a class. Rebuild it from those fields.
    /// </summary>
    private static Guid ToGuid(object value)
    {
        Guid result;

        if (value is Guid existing)
        {
            result = existing;
        }
        else if (value is string text)
        {
            result = Guid.Parse(text);
        }
        else if (value is NrbfClass guid)
        {
            // Missing fields default to zero, so a Guid record with no members becomes Guid.Empty.
            // _b and _c are narrowed by cast, so values above 16 bits wrap instead of throwing.
            result = new Guid(
                TryInt(guid, "_a"),
                (short)TryLong(guid, "_b"),
                (short)TryLong(guid, "_c"),
                TryByte(guid, "_d"),
                TryByte(guid, "_e"),
                TryByte(guid, "_f"),
                TryByte(guid, "_g"),
                TryByte(guid, "_h"),
                TryByte(guid, "_i"),
                TryByte(guid, "_j"),
                TryByte(guid, "_k"));
        }
        else
        {
            throw new InvalidDataException(
                $"Cannot bind legacy NRBF value ({Describe(value)}) onto a Guid.");
        }

        return result;
    }

    /// <summary>
    /// Binds a serialized element sequence (a List's items or a plain array) onto an
    /// array or a <c>List&lt;&gt;</c> of <paramref name="element"/>.
    /// </summary>
    private static object? BindElements(object value, Type type, Type element)
    {
        object?[] elements;

        // A serialized List stores a backing array whose capacity exceeds its count; _size marks
        // how many leading slots are real.
        if (value is NrbfClass list
            && list.Members.TryGetValue("_items", out var all))
        {
            // A null or non-array _items is treated as empty, so any positive _size is then
            // rejected by the range check.
            elements = all as object?[] ?? Array.Empty<object?>();
            int size = list.Members.TryGetValue("_size", out var sizeValue) && sizeValue is not null
                ? Convert.ToInt32(sizeValue, CultureInfo.InvariantCulture)
                : elements.Length;

            // A _size of 3 with an _items length of 4 keeps the first three items, while 5 against
            // 4 throws rather than reading past the array.
            if (size < 0 || size > elements.Length)
            {
                throw new InvalidDataException(
                    $"Legacy List size ({size}) out of range for {elements.Length} items.");
            }

            elements = elements.Take(size).ToArray();
        }
        else if (value is object?[] sequence)
        {
            elements = sequence;
        }
        else
        {
            throw new InvalidDataException(
                $"Cannot bind legacy NRBF value ({Describe(value)}) onto a sequence of '{element.Name}'.");
        }

        // Elements are bound into a typed array first so each one is converted to the element type
        // before any List is built.
        var array = Array.CreateInstance(element, elements.Length);

        for (var i = 0; i < elements.Length; i++)
        {
            array.SetValue(Bind(elements[i], element), i);
        }

        object? result;

        if (type.IsArray)
        {
            result = array;
        }
        else
        {
            // The List is created with capacity equal to the element count; an interface target
            // such as IReadOnlyList<T> receives this List<T>.
            var collection = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(element), new object?[] { elements.Length })!;

            foreach (object? item in array)
            {
                collection.Add(item);
            }

            result = collection;
        }

        return result;
    }

    /// <summary>
    /// Creates <paramref name="type"/> and sets each writable property from the record member of
    /// the same name; members the type lacks are skipped.
    /// </summary>
    private static object BindRecord(NrbfClass record, Type type)
    {
        object instance = Activator.CreateInstance(type, nonPublic: true)!;
        foreach (var property in GetRecordProperties(type))
        {
            if (property.CanWrite && TryReadMember(record, property.Name, out var value))
                property.SetValue(instance, Bind(value, property.PropertyType));
        }
        return instance;
    }

    /// <summary>
    /// Caches the properties of a record type used for binding.
    /// </summary>
    private static PropertyInfo[] GetRecordProperties(Type type) =>
        s_recordPropertyCache.GetOrAdd(type, t => t.GetProperties());

    /// <summary>
    /// Auto-properties serialize under their compiler backing-field name, so that form is tried
    /// before the plain name.
    /// </summary>
    private static bool TryReadMember(NrbfClass record, string name, out object? value) =>
        record.Members.TryGetValue($"<{name}>k__BackingField", out value)
        || record.Members.TryGetValue(name, out value);

    /// <summary>
    /// A missing or null member reads as zero in this helper and in the two below; conversion still
    /// throws for non-numeric values.
    /// </summary>
    private static int TryInt(NrbfClass record, string name) =>
        record.Members.TryGetValue(name, out var value) && value is not null
            ? Convert.ToInt32(value, CultureInfo.InvariantCulture) : 0;

    private static long TryLong(NrbfClass record, string name) =>
        record.Members.TryGetValue(name, out var value) && value is not null
            ? Convert.ToInt64(value, CultureInfo.InvariantCulture) : 0L;

    private static byte TryByte(NrbfClass record, string name) =>
        record.Members.TryGetValue(name, out var value) && value is not null
            ? Convert.ToByte(value, CultureInfo.InvariantCulture) : (byte)0;

    /// <summary>
    /// Element type of a sequence property, or <c>null</c> for non sequences.
    /// Strings are primitives and never gain a character element.
    /// </summary>
    private static Type? ElementType(Type type)
    {
        Type? result;

        // String is excluded first because it implements IEnumerable<char> and must not be bound
        // as a sequence.
        if (type == typeof(string))
        {
            result = null;
        }
        else if (type.IsArray)
        {
            result = type.GetElementType();
        }
        else if (type.IsGenericType)
        {
            Type definition = type.GetGenericTypeDefinition();
            // Only these exact generic definitions count; other collections such as HashSet<T>
            // fall through to record binding.
            result = definition == typeof(List<>)
                     || definition == typeof(IList<>)
                     || definition == typeof(ICollection<>)
                     || definition == typeof(IEnumerable<>)
                     || definition == typeof(IReadOnlyList<>)
                     || definition == typeof(IReadOnlyCollection<>)
                        ? type.GetGenericArguments()[0]
                        : null;
        }
        else
        {
            result = null;
        }

        return result;
    }

    private static string Describe(object? value)
    {
        string description;

        if (value is NrbfClass record)
        {
            description = $"NRBF class {Sanitize(record.TypeName)} instance";
        }
        else if (value is object?[] array)
        {
            description = $"NRBF array[{array.Length}";
        }
        else
        {
            description = $"NRBF value {value?.GetType().Name}";
        }

        return description;
    }

    /// <summary>
    /// Type names surface in diagnostics. Strip control characters
    /// and bound the length before they are placed into messages.
    /// </summary>
    private static string Sanitize(string? typeName)
    {
        string result;

        if (string.IsNullOrEmpty(typeName))
        {
            result = "<unnamed>";
        }
        else
        {
            string cleaned = new string(((IEnumerable<char>)typeName).Select(ch => char.IsControl(ch) ? '?' : ch).ToArray());
            // Names are cut at 200 characters and marked with an ellipsis to keep error messages
            // bounded.
            result = cleaned.Length <= 200
                ? cleaned
                : string.Concat(cleaned.AsSpan(0, 200), "…");
        }

        return result;
    }
}
