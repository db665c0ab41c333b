// Stands in for a .NET Native process: a plain stand-in debuggee that serves the memory and the
// type records of a target file (its format is in the README) through the debugger's interfaces.
// It serves bytes and records only; the commands compute everything that they print.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Samples.Debugging.CorDebug.NativeApi;

namespace StandIn
{
    /// <summary>
    /// Loads a JSON target of platform name, hex-addressed memory blocks, type entries keyed by
    /// EEType and dynamic-type records, then answers every debugger query from those tables. An
    /// unknown EEType throws ArgumentException rather than returning an error code. A read copies
    /// across adjacent blocks and stops short at the first unmapped byte, so callers see a partial
    /// count instead of a failure.
    /// </summary>
    public class TargetProcess : ICorDebugProcess, ICorDebugProcess5, ICorDebugProcessNetNativeInternal, ICorDebugDataTarget
    {
        CorDebugPlatform m_platform;
        Dictionary<ulong, byte[]> m_memory = new Dictionary<ulong, byte[]>();
        Dictionary<ulong, TargetType> m_types = new Dictionary<ulong, TargetType>();
        DynamicTypeRecord[] m_records;

        public TargetProcess(string targetFile)
        {
            using var document = JsonDocument.Parse(File.ReadAllText(targetFile));
            var root = document.RootElement;
            m_platform = Enum.Parse<CorDebugPlatform>(root.GetProperty("platform").GetString());
            foreach (var block in root.GetProperty("memory").EnumerateObject())
            {
                var bytes = string.Concat(block.Value.GetString().Where(c => !Char.IsWhiteSpace(c)));
                m_memory.Add(Hex(block.Name), Convert.FromHexString(bytes));
            }

            Module = new TargetModule(m_types.Values);
            foreach (var entry in List(root, "types"))
            {
                var type = new TargetType(this, entry);
                m_types.Add(type.EEType, type);
            }

            m_records = List(root, "dynamicTypes").Select(DynamicTypeRecord.Create).ToArray();
        }

        internal TargetModule Module { get; private set; }

        int PointerSize
        {
            get
            {
                return m_platform == CorDebugPlatform.CORDB_PLATFORM_WINDOWS_AMD64 ||
                    m_platform == CorDebugPlatform.CORDB_PLATFORM_WINDOWS_IA64 ? 8 : 4;
            }
        }

        internal TargetType Type(ulong eetype)
        {
            TargetType type;
            if (!m_types.TryGetValue(eetype, out type))
            {
                throw new ArgumentException(string.Format("No type has EEType {0:X}", eetype));
            }

            return type;
        }

        internal static ulong Hex(string text)
        {
            return Convert.ToUInt64(text, 16);
        }

        internal static ulong Hex(JsonElement entry, string name)
        {
            JsonElement value;
            return entry.TryGetProperty(name, out value) ? Hex(value.GetString()) : 0;
        }

        internal static int Number(JsonElement entry, string name)
        {
            JsonElement value;
            return entry.TryGetProperty(name, out value) ? value.GetInt32() : 0;
        }

        internal static IEnumerable<JsonElement> List(JsonElement entry, string name)
        {
            JsonElement value;
            return entry.TryGetProperty(name, out value) ? value.EnumerateArray() : Enumerable.Empty<JsonElement>();
        }

        /// <summary>
        /// Returns the total count and fills at most count entries of the buffer, as the debugger does.
        /// </summary>
        internal static int Fill<T>(T[] items, T[] buffer, int count)
        {
            for (int i = 0; i < Math.Min(count, items.Length); i++)
            {
                buffer[i] = items[i];
            }

            return items.Length;
        }

        int Read(ulong address, byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                ulong at = address + (ulong)read;
                var block = m_memory.FirstOrDefault(b => at >= b.Key && at - b.Key < (ulong)b.Value.Length);
                if (block.Value == null)
                {
                    break;
                }

                int offset = (int)(at - block.Key);
                int count = Math.Min(buffer.Length - read, block.Value.Length - offset);
                Array.Copy(block.Value, offset, buffer, read, count);
                read += count;
            }

            return read;
        }

        public CorDebugPlatform GetPlatform()
        {
            return m_platform;
        }

        public uint ReadVirtual(ulong address, IntPtr buffer, uint bytesRequested)
        {
            var bytes = new byte[bytesRequested];
            int read = Read(address, bytes);
            Marshal.Copy(bytes, 0, buffer, read);
            return (uint)read;
        }

        public void GetTypeID(ulong obj, out COR_TYPEID id)
        {
            var pointer = new byte[PointerSize];
            if (Read(obj, pointer) != pointer.Length)
            {
                throw new ArgumentException(string.Format("Cannot read memory at {0:X}", obj));
            }

            ulong eetype = pointer.Length == 8 ? BinaryPrimitives.ReadUInt64LittleEndian(pointer) : BinaryPrimitives.ReadUInt32LittleEndian(pointer);
            id = new COR_TYPEID { token1 = Type(eetype).EEType };
        }

        public void GetTypeLayout(COR_TYPEID id, out COR_TYPE_LAYOUT layout)
        {
            var type = Type(id.token1);
            layout = new COR_TYPE_LAYOUT
            {
                parentID = new COR_TYPEID { token1 = type.Base },
                objectSize = type.Size,
                numFields = type.Fields.Count,
                boxOffset = type.IsValueType ? PointerSize : 0,
                type = type.ElementType
            };
        }

        public void GetTypeFields(COR_TYPEID id, int celt, COR_FIELD[] fields, out int needed)
        {
            needed = Fill(Type(id.token1).Fields.Select(field => new COR_FIELD
            {
                token = (int)field.Token,
                offset = field.Offset,
                id = new COR_TYPEID { token1 = field.Type },
                fieldType = Type(field.Type).ElementType
            }).ToArray(), fields, celt);
        }

        public void GetTypeForTypeID(COR_TYPEID id, out ICorDebugType type)
        {
            type = Type(id.token1);
        }

        public void GetArrayLayout(COR_TYPEID id, out COR_ARRAY_LAYOUT layout)
        {
            var type = Type(id.token1);
            var component = Type(type.TypeParameters[0]);
            layout = new COR_ARRAY_LAYOUT
            {
                componentID = new COR_TYPEID { token1 = component.EEType },
                componentType = component.ElementType,
                numRanks = Math.Max(type.Rank, 1),
                rankSize = 4,
                firstElementOffset = type.Array[0],
                elementSize = type.Array[1],
                countOffset = type.Array[2],
                rankOffset = type.Array[3]
            };
        }

        public ICorDebugDynamicTypeDebugDataEnum EnumerateDynamicTypeDebugData()
        {
            return new RecordEnum(m_records);
        }

        public ICorDebugType CreateTypeFromVTable(ulong vtable)
        {
            return Type(vtable);
        }
    }
}
