/*
 * Parses a BinaryFormatter (NRBF) byte stream into plain data. Classes become NrbfClass objects
 * with a member-name-to-value dictionary, arrays become object?[] and primitives become boxed CLR
 * values. Read walks the top-level records, and ReadRecord decodes each one and stores the result
 * in a per-call Context keyed by object id. Nested values inside classes or arrays go through
 * ReadValue, which decodes them out of line and leaves an NrbfReference in their place. After the
 * last record, Resolve starts from the root id named in the stream header and swaps each reachable
 * reference for the registered object. Counts, array sizes, record nesting and resolve depth are
 * capped, and unknown record or primitive codes raise InvalidDataException.
 */
using System.IO;
using System.Runtime.CompilerServices;

namespace BelveTix.AutocadDrawing.Helpers.LegacyBinary
{
    // Reads legacy BinaryFormatter records without enabling insecure
    // deserialization or executing serialized object code.
    internal static class NrbfPayloadReader
    {
        /// <summary>
        /// Upper bound for every count read through ReadSafeCount and for the product of a
        /// BinaryArray's dimension lengths, so a single count field cannot make the reader allocate
        /// an arbitrarily large array.
        /// </summary>
        private const int MaxArrayElements = 200000;

        /// <summary>
        /// Marks the arrays Resolve has already walked, keyed by array identity. The table holds
        /// its keys weakly, so this static field does not keep arrays alive. Each Read builds fresh
        /// arrays, so marks left by one call never match arrays of another.
        /// </summary>
        private static readonly ConditionalWeakTable<object?[], object> ResolvedArrays = new();

        /// <summary>
        /// Primitive type codes as they appear on the wire. Code 4 has no member here, so a
        /// primitive tagged 4 reaches the throwing default arm of ReadPrimitive.
        /// </summary>
        private enum NrbfType
        {
            Boolean = 1,
            Byte = 2,
            Char = 3,
            Decimal = 5,
            Double = 6,
            Int16 = 7,
            Int32 = 8,
            Int64 = 9,
            SByte = 10,
            Single = 11,
            TimeSpan = 12,
            DateTime = 13,
            UInt16 = 14,
            UInt32 = 15,
            UInt64 = 16,
            Null = 17,
            String = 18,
        }

        /// <summary>
        /// Record type bytes. Read handles SerializedStreamHeader, BinaryLibrary and MessageEnd
        /// itself, and ReadValue handles ObjectNull, MemberReference and MemberPrimitiveTyped. The
        /// null-run codes are consumed only inside ReadArrayElements, and ReadRecord decodes the
        /// remaining codes.
        /// </summary>
        private enum RecordType
        {
            SerializedStreamHeader = 0,
            ClassWithId = 1,
            SystemClassWithMembers = 2,
            ClassWithMembers = 3,
            SystemClassWithMembersAndTypes = 4,
            ClassWithMembersAndTypes = 5,
            BinaryObjectString = 6,
            BinaryArray = 7,
            MemberPrimitiveTyped = 8,
            MemberReference = 9,
            ObjectNull = 10,
            MessageEnd = 11,
            BinaryLibrary = 12,
            ObjectNullMultiple256 = 13,
            ObjectNullMultiple = 14,
            ArraySinglePrimitive = 15,
            ArraySingleObject = 16,
            ArraySingleString = 17,
        }

        /// <summary>
        /// Per-member type tags from class and BinaryArray metadata. ReadMemberDefinitions uses
        /// them to decide which extra info follows. Only Primitive makes ReadClass and
        /// ReadArrayElements read raw primitive bytes instead of a full value record.
        /// </summary>
        private enum BinaryType
        {
            Primitive = 0,
            String = 1,
            Object = 2,
            SystemClass = 3,
            Class = 4,
            ObjectArray = 5,
            StringArray = 6,
            PrimitiveArray = 7,
        }

        /// <summary>
        /// Rejects null input and input under two bytes up front. Truncated input later ends in the
        /// EndOfStreamException that BinaryReader raises when a read runs past the end of the
        /// buffer.
        /// </summary>
        internal static object? Read(byte[] bytes)
        {
            if (bytes == null || bytes.Length < 2)
                throw new InvalidDataException("BinaryFormatter stream is too short.");

            // The stream is read-only over the caller's array, and the reader decodes
            // length-prefixed strings and chars as UTF-8.
            using var stream = new MemoryStream(bytes, writable: false);
            using var reader = new BinaryReader(stream, System.Text.Encoding.UTF8, leaveOpen: true);
            var context = new Context();
            // The root id stays unknown until a header record supplies it. Without a header the
            // call fails after the loop, even if objects were read.
            var rootObjectId = 0;
            var rootObjectIdFound = false;

            // Runs until MessageEnd or until the buffer is exhausted, so a stream without a
            // MessageEnd record is still accepted.
            while (stream.Position < stream.Length)
            {
                var record = (RecordType)reader.ReadByte();
                if (record == RecordType.MessageEnd)
                    break;

                if (record == RecordType.SerializedStreamHeader)
                {
                    // The header's first field is the id of the root object, which is looked up
                    // after all records are decoded.
                    rootObjectId = reader.ReadInt32();
                    reader.ReadInt32(); // head ID
                    reader.ReadInt32(); // major version
                    reader.ReadInt32(); // minor version
                    rootObjectIdFound = true;
                    continue;
                }

                if (record == RecordType.BinaryLibrary)
                {
                    // A library record only names an assembly, so its id and name are read just to
                    // advance past them and are then discarded.
                    reader.ReadInt32(); // library ID
                    ReadLengthPrefixedString(reader);
                    continue;
                }

                // Every other top-level record is decoded and registered in the context under its
                // own object id.
                ReadRecord(reader, record, context);
            }

            if (!rootObjectIdFound)
                throw new InvalidDataException("BinaryFormatter stream has no root ID.");

            // The root id must name an object that some record registered. A dangling root is an
            // error here, whereas a dangling member reference is turned into null by Resolve.
            if (!context.Objects.TryGetValue(rootObjectId, out var root))
                throw new InvalidDataException($"BinaryFormatter root object {rootObjectId} is missing.");

            // Resolution starts at depth zero, and each reference, class member or array element
            // walked adds one level.
            return Resolve(root, context.Objects, 0);
        }

        private static void ReadRecord(BinaryReader reader, RecordType record, Context context)
        {
            // The depth counter goes back down when the record is done, so it limits how deeply
            // records nest, not the total number of records in the stream.
            context.EnterRecord();
            switch (record)
            {
                // Full class records carry the object id, type name, member names and per-member
                // type info, in that order. ClassWithMembersAndTypes also carries a library id
                // before the member values.
                case RecordType.SystemClassWithMembersAndTypes:
                case RecordType.ClassWithMembersAndTypes:
                {
                    var objectId = reader.ReadInt32();
                    var typeName = ReadLengthPrefixedString(reader);
                    var memberCount = ReadSafeCount(reader);
                    var memberNames = new string[memberCount];
                    for (var i = 0; i < memberCount; i++)
                        memberNames[i] = ReadLengthPrefixedString(reader);

                    var definitions = ReadMemberDefinitions(reader, memberCount);
                    if (record == RecordType.ClassWithMembersAndTypes)
                        reader.ReadInt32(); // library ID

                    var metadata = new ClassMetadata(
                        typeName,
                        memberNames,
                        definitions);
                    // Metadata is stored under the object id of the defining record so that later
                    // ClassWithId records can reuse it. A repeated id overwrites the earlier
                    // entry.
                    context.Metadata[objectId] = metadata;
                    context.Objects[objectId] = ReadClass(reader, metadata, context);
                    break;
                }

                case RecordType.SystemClassWithMembers:
                case RecordType.ClassWithMembers:
                {
                    var objectId = reader.ReadInt32();
                    var typeName = ReadLengthPrefixedString(reader);
                    var memberCount = ReadSafeCount(reader);
                    var memberNames = new string[memberCount];
                    for (var i = 0; i < memberCount; i++)
                        memberNames[i] = ReadLengthPrefixedString(reader);

                    if (record == RecordType.ClassWithMembers)
                        reader.ReadInt32(); // library ID

                    // These records carry no type info, so every member is marked Object and
                    // ReadClass reads each value as a complete record through ReadValue.
                    var definitions = new MemberDefinition[memberCount];
                    for (var i = 0; i < memberCount; i++)
                        definitions[i] = new MemberDefinition(BinaryType.Object, NrbfType.Null);

                    var metadata = new ClassMetadata(
                        typeName,
                        memberNames,
                        definitions);
                    context.Metadata[objectId] = metadata;
                    context.Objects[objectId] = ReadClass(reader, metadata, context);
                    break;
                }

                // Reuses the member names and types of an earlier class record whose object id is
                // metadataId, then reads a fresh set of member values for the new id.
                case RecordType.ClassWithId:
                {
                    var objectId = reader.ReadInt32();
                    var metadataId = reader.ReadInt32();
                    if (!context.Metadata.TryGetValue(metadataId, out var metadata))
                        throw new InvalidDataException($"Unknown BinaryFormatter metadata {metadataId} for ID {objectId}.");
                    context.Objects[objectId] = ReadClass(reader, metadata, context);
                    break;
                }

                case RecordType.BinaryObjectString:
                {
                    var objectId = reader.ReadInt32();
                    context.Objects[objectId] = ReadLengthPrefixedString(reader);
                    break;
                }

                // The element type byte follows the length. Values are boxed into an object?[]
                // rather than a typed array, like every other array this reader returns.
                case RecordType.ArraySinglePrimitive:
                {
                    var objectId = reader.ReadInt32();
                    var length = ReadSafeCount(reader);
                    var elementType = (NrbfType)reader.ReadByte();
                    var values = new object?[length];
                    for (var i = 0; i < length; i++)
                        values[i] = ReadPrimitive(reader, elementType);
                    context.Objects[objectId] = values;
                    break;
                }

                // Single-dimension object and string arrays have no element type info, so each
                // element is read as a full value record, and runs of nulls are allowed.
                case RecordType.ArraySingleObject:
                case RecordType.ArraySingleString:
                {
                    var objectId = reader.ReadInt32();
                    var length = ReadSafeCount(reader);
                    context.Objects[objectId] = ReadArrayElements(
                        reader,
                        length,
                        new MemberDefinition(BinaryType.Object, NrbfType.Null),
                        context);
                    break;
                }

                case RecordType.BinaryArray:
                {
                    var objectId = reader.ReadInt32();
                    var arrayType = reader.ReadByte();
                    var rank = ReadSafeCount(reader);
                    if (rank is < 1 or > 32)
                        throw new InvalidDataException($"Unsupported BinaryFormatter array rank {rank} for ID {objectId}.");

                    // The total length is the product of all dimension lengths, kept in a long and
                    // checked after each multiplication. For dimensions 500 and 500, the product
                    // 250000 exceeds the cap and throws before any element is read.
                    var length = 1L;
                    for (var i = 0; i < rank; i++)
                    {
                        length *= ReadSafeCount(reader);
                        if (length > MaxArrayElements)
                            throw new InvalidDataException($"BinaryFormatter array ID {objectId} is larger than {MaxArrayElements} elements.");
                    }

                    if (arrayType is 3 or 4 or 5)
                    {
                        // Offset array types carry one lower bound per dimension.
                        for (var i = 0; i < rank; i++)
                            reader.ReadInt32();
                    }

                    // One element type definition follows the dimension data. Elements are stored
                    // flat in a one-dimensional array of the combined length, so the rank and
                    // dimension lengths are not kept.
                    var elementDefinition = ReadMemberDefinitions(reader, 1)[0];
                    context.Objects[objectId] = ReadArrayElements(reader, (int)length, elementDefinition, context);
                    break;
                }

                default:
                    throw new InvalidDataException($"Unsupported legacy BinaryFormatter record: {record}.");
            }
            // Record depth is released only after the record and all its nested values are read,
            // so the count includes every enclosing record.
            context.ExitRecord();
        }

        /// <summary>
        /// Fills an array of the given length element by element, and slots skipped by a null run
        /// stay at their default null.
        /// </summary>
        private static object?[] ReadArrayElements(
            BinaryReader reader,
            int length,
            MemberDefinition elementDefinition,
            Context context)
        {
            var values = new object?[length];
            for (var index = 0; index < length;)
            {
                // Primitive elements are packed back to back with no record byte in front of each
                // one.
                if (elementDefinition.BinaryType == BinaryType.Primitive)
                {
                    values[index++] = ReadPrimitive(reader, elementDefinition.ValueType);
                    continue;
                }

                // Peeks one byte. A null-run marker is consumed here; anything else restores the
                // position so ReadValue sees the whole record.
                var position = reader.BaseStream.Position;
                var possibleMarker = (RecordType)reader.ReadByte();
                if (possibleMarker is RecordType.ObjectNullMultiple256 or RecordType.ObjectNullMultiple)
                {
                    var count = possibleMarker == RecordType.ObjectNullMultiple256
                        ? reader.ReadByte()
                        : ReadSafeCount(reader);
                    // A run may not pass the declared length. With length 5 and index 1, a run of
                    // 3 moves index to 4, while a run of 5 throws.
                    if (count < 0 || index + count > length)
                        throw new InvalidDataException("BinaryFormatter null-array run exceeds the declared array length.");
                    index += count;
                    continue;
                }

                reader.BaseStream.Position = position;
                values[index++] = ReadValue(reader, context);
            }

            return values;
        }

        private static NrbfClass ReadClass(BinaryReader reader, ClassMetadata metadata, Context context)
        {
            // Member values are keyed by name with ordinal comparison. If a name repeats, the
            // later value replaces the earlier one.
            var values = new Dictionary<string, object?>(metadata.MemberNames.Length, StringComparer.Ordinal);
            for (var i = 0; i < metadata.MemberNames.Length; i++)
            {
                var definition = metadata.MemberDefinitions[i];
                // Primitive members are the raw bytes of the declared type, while all other
                // members start with their own record byte.
                object? value = definition.BinaryType == BinaryType.Primitive
                    ? ReadPrimitive(reader, definition.ValueType)
                    : ReadValue(reader, context);
                values[metadata.MemberNames[i]] = value;
            }

            return new NrbfClass(metadata.TypeName, values);
        }

        /// <summary>
        /// Member type info is laid out as all type tags first, then each tag's extra info in the
        /// same order, which is why two passes are needed.
        /// </summary>
        private static MemberDefinition[] ReadMemberDefinitions(BinaryReader reader, int count)
        {
            var binaryTypes = new BinaryType[count];
            for (var i = 0; i < count; i++)
                binaryTypes[i] = (BinaryType)reader.ReadByte();

            var definitions = new MemberDefinition[count];
            for (var i = 0; i < count; i++)
            {
                var nrbfType = NrbfType.Null;
                switch (binaryTypes[i])
                {
                    // Only primitive tags carry a primitive code. System class and class tags
                    // carry a type name, and class also a library id; both are read and discarded.
                    // The remaining tags have no extra info.
                    case BinaryType.Primitive:
                    case BinaryType.PrimitiveArray:
                        nrbfType = (NrbfType)reader.ReadByte();
                        break;
                    case BinaryType.SystemClass:
                        ReadLengthPrefixedString(reader);
                        break;
                    case BinaryType.Class:
                        ReadLengthPrefixedString(reader);
                        reader.ReadInt32();
                        break;
                }

                definitions[i] = new MemberDefinition(binaryTypes[i], nrbfType);
            }

            return definitions;
        }

        /// <summary>
        /// Reads one member or element value. Nulls, references and inline primitives are returned
        /// directly. Any other record is decoded in full, registered under its own id, and replaced
        /// by a reference to that id.
        /// </summary>
        private static object? ReadValue(BinaryReader reader, Context context)
        {
            var record = (RecordType)reader.ReadByte();
            switch (record)
            {
                case RecordType.ObjectNull:
                    return null;
                case RecordType.MemberReference:
                    return new NrbfReference(reader.ReadInt32());
                case RecordType.MemberPrimitiveTyped:
                    return ReadPrimitive(reader, (NrbfType)reader.ReadByte());
                default:
                {
                    // Every record type ReadRecord accepts begins with its object id. The id is
                    // therefore peeked here and the position rewound, so ReadRecord reads it
                    // again.
                    var start = reader.BaseStream.Position;
                    var objectId = reader.ReadInt32();
                    reader.BaseStream.Position = start;
                    // Member scope depth counts nested value records separately from record depth.
                    // It is released in finally even when the nested read throws.
                    context.PushMemberScope();
                    try
                    {
                        ReadRecord(reader, record, context);
                    }
                    finally
                    {
                        context.PopMemberScope();
                    }
                    return new NrbfReference(objectId);
                }
            }
        }

        /// <summary>
        /// Null reads no bytes, Decimal is a length-prefixed text string parsed with invariant
        /// culture, and TimeSpan is its tick count as a 64-bit integer.
        /// </summary>
        private static object? ReadPrimitive(BinaryReader reader, NrbfType type)
        {
            return type switch
            {
                NrbfType.Boolean => reader.ReadBoolean(),
                NrbfType.Byte => reader.ReadByte(),
                NrbfType.Char => reader.ReadChar(),
                NrbfType.Decimal => decimal.Parse(ReadLengthPrefixedString(reader), System.Globalization.CultureInfo.InvariantCulture),
                NrbfType.Double => reader.ReadDouble(),
                NrbfType.Int16 => reader.ReadInt16(),
                NrbfType.Int32 => reader.ReadInt32(),
                NrbfType.Int64 => reader.ReadInt64(),
                NrbfType.SByte => reader.ReadSByte(),
                NrbfType.Single => reader.ReadSingle(),
                NrbfType.TimeSpan => new TimeSpan(reader.ReadInt64()),
                NrbfType.DateTime => ReadDateTime(reader),
                NrbfType.UInt16 => reader.ReadUInt16(),
                NrbfType.UInt32 => reader.ReadUInt32(),
                NrbfType.UInt64 => reader.ReadUInt64(),
                NrbfType.Null => null,
                NrbfType.String => ReadLengthPrefixedString(reader),
                _ => throw new InvalidDataException($"Unsupported legacy BinaryFormatter primitive type: {type}.")
            };
        }

        /// <summary>
        /// The top two bits hold the DateTimeKind and the low 62 bits the tick count. Top bits 01
        /// yield a Utc DateTime, while top bits 11 give kind 3 and throw.
        /// </summary>
        private static DateTime ReadDateTime(BinaryReader reader)
        {
            const ulong kindMask = 0xC000000000000000UL;
            const long ticksMask = ~unchecked((long)kindMask);
            var raw = reader.ReadUInt64();
            var ticks = (long)(raw & (ulong)ticksMask);
            var kind = (DateTimeKind)(raw >> 62);
            if ((byte)kind > 2 || ticks > DateTime.MaxValue.Ticks)
                throw new InvalidDataException("BinaryFormatter DateTime contains invalid ticks or kind.");
            return new DateTime(ticks, kind);
        }

        /// <summary>
        /// BinaryReader.ReadString reads a 7-bit encoded length prefix, then that many bytes
        /// decoded with the reader's UTF-8 encoding.
        /// </summary>
        private static string ReadLengthPrefixedString(BinaryReader reader) => reader.ReadString();

        /// <summary>
        /// Reads a 32-bit count and accepts only 0 through MaxArrayElements. It is used for member
        /// counts, array lengths, ranks, dimension lengths and null-run lengths.
        /// </summary>
        private static int ReadSafeCount(BinaryReader reader)
        {
            var count = reader.ReadInt32();
            if (count < 0 || count > MaxArrayElements)
                throw new InvalidDataException($"Invalid or unsafe BinaryFormatter element count: {count}.");
            return count;
        }

        /// <summary>
        /// Replaces references with the objects they name, in place within classes and arrays, and
        /// returns the resolved value. A reference whose id was never registered becomes null.
        /// </summary>
        private static object? Resolve(
            object? value,
            Dictionary<int, object?> objects,
            int depth)
        {
            // Limits how long a chain of references and nested members can be walked; beyond 64
            // levels the whole read fails.
            if (depth > 64)
                throw new InvalidDataException("BinaryFormatter object graph is too deep.");

            switch (value)
            {
                case NrbfReference reference:
                    return objects.TryGetValue(reference.ObjectId, out var referenced)
                        ? Resolve(referenced, objects, depth + 1)
                        : null;
                case NrbfClass nrbfClass:
                    // The class is flagged before its members are visited, so a cycle back to it
                    // returns the instance being filled instead of recursing without end.
                    if (nrbfClass.Resolved)
                        return nrbfClass;
                    nrbfClass.Resolved = true;
                    foreach (var key in nrbfClass.Members.Keys.ToArray())
                        nrbfClass.Members[key] = Resolve(nrbfClass.Members[key], objects, depth + 1);
                    return nrbfClass;
                // Arrays are recorded before their elements are visited, so an array that is
                // reached by several paths is walked only once.
                case object?[] array:
                    if (ResolvedArrays.TryGetValue(array, out _))
                        return array;
                    ResolvedArrays.Add(array, array);
                    for (var i = 0; i < array.Length; i++)
                        array[i] = Resolve(array[i], objects, depth + 1);
                    return array;
                default:
                    return value;
            }
        }

        /// <summary>
        /// Per-call state shared by all the record readers: the object and metadata tables keyed by
        /// id, and two nesting counters, each capped at MaxRecordDepth.
        /// </summary>
        private sealed class Context
        {
            // Binary input is external data; keep an explicit boundary
            // against recursive or malformed object graphs.
            private const int MaxRecordDepth = 256;

            /// <summary>
            /// Incremented for every record that ReadRecord decodes, top-level ones included.
            /// </summary>
            private int recordDepth;
            /// <summary>
            /// Incremented only for records nested inside a class member or array element through
            /// ReadValue.
            /// </summary>
            private int memberValueDepth;
            /// <summary>
            /// Holds decoded classes, arrays and strings by object id, and a later record with the
            /// same id replaces the earlier entry.
            /// </summary>
            public Dictionary<int, object?> Objects { get; } = new();
            public Dictionary<int, ClassMetadata> Metadata { get; } = new();

            public void EnterRecord()
            {
                if (++recordDepth > MaxRecordDepth)
                    throw new InvalidDataException("BinaryFormatter object graph has excessive nesting.");
            }

            public void ExitRecord() => recordDepth--;

            public void PushMemberScope()
            {
                if (++memberValueDepth > MaxRecordDepth)
                    throw new InvalidDataException("BinaryFormatter member value graph has excessive nesting.");
            }

            public void PopMemberScope() => memberValueDepth--;
        }

        /// <summary>
        /// Shape of a class as given by its defining record. The member name and definition arrays
        /// are parallel, with one entry per member.
        /// </summary>
        private sealed class ClassMetadata
        {
            public ClassMetadata(string typeName, string[] memberNames, MemberDefinition[] memberDefinitions)
            {
                TypeName = typeName;
                MemberNames = memberNames;
                MemberDefinitions = memberDefinitions;
            }

            public string TypeName { get; }
            public string[] MemberNames { get; }
            public MemberDefinition[] MemberDefinitions { get; }
        }

        /// <summary>
        /// BinaryType selects how a value is read. ValueType is meaningful only for the Primitive
        /// and PrimitiveArray tags and is Null otherwise.
        /// </summary>
        private readonly struct MemberDefinition
        {
            public MemberDefinition(BinaryType binaryType, NrbfType valueType)
            {
                BinaryType = binaryType;
                ValueType = valueType;
            }

            public BinaryType BinaryType { get; }
            public NrbfType ValueType { get; }
        }
    }

    /// <summary>
    /// Placeholder left wherever a value was read out of line. It holds only the target object id
    /// until Resolve substitutes the registered object.
    /// </summary>
    internal sealed class NrbfReference
    {
        public NrbfReference(int objectId) => ObjectId = objectId;
        public int ObjectId { get; }
    }
}
