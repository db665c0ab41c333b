// Stands in for a .NET Native process: the type, class, module, metadata and dynamic type records
// that the stand-in debuggee (TargetProcess) hands out, read from its target file.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Microsoft.Samples.Debugging.CorDebug.NativeApi;
using Microsoft.Samples.Debugging.CorMetadata.NativeApi;

namespace StandIn
{
    record TargetField(uint Token, string Name, int Offset, ulong Type);

    class TargetType : ICorDebugType, ICorDebugClass
    {
        TargetProcess m_process;

        internal TargetType(TargetProcess process, JsonElement entry)
        {
            m_process = process;
            EEType = TargetProcess.Hex(entry, "eetype");
            Token = (uint)TargetProcess.Hex(entry, "token");
            Name = entry.GetProperty("name").GetString();
            ElementType = Enum.Parse<CorElementType>(entry.GetProperty("elementType").GetString());
            Base = TargetProcess.Hex(entry, "base");
            Size = TargetProcess.Number(entry, "size");
            Rank = TargetProcess.Number(entry, "rank");
            TypeParameters = TargetProcess.List(entry, "typeParameters").Select(p => TargetProcess.Hex(p.GetString())).ToArray();
            Fields = TargetProcess.List(entry, "fields").Select(f => new TargetField((uint)TargetProcess.Hex(f, "token"),
                f.GetProperty("name").GetString(), TargetProcess.Number(f, "offset"), TargetProcess.Hex(f, "type"))).ToList();

            JsonElement array;
            if (entry.TryGetProperty("array", out array))
            {
                Array = new[] { "firstElementOffset", "elementSize", "countOffset", "rankOffset" }.Select(n => TargetProcess.Number(array, n)).ToArray();
            }
        }

        internal ulong EEType { get; private set; }
        internal uint Token { get; private set; }
        internal string Name { get; private set; }
        internal CorElementType ElementType { get; private set; }
        internal ulong Base { get; private set; }
        internal int Size { get; private set; }
        internal int Rank { get; private set; }
        internal ulong[] TypeParameters { get; private set; }
        internal List<TargetField> Fields { get; private set; }
        internal int[] Array { get; private set; }

        internal bool IsValueType
        {
            get
            {
                return ElementType != CorElementType.ELEMENT_TYPE_CLASS && ElementType != CorElementType.ELEMENT_TYPE_STRING &&
                    ElementType != CorElementType.ELEMENT_TYPE_OBJECT && ElementType != CorElementType.ELEMENT_TYPE_ARRAY &&
                    ElementType != CorElementType.ELEMENT_TYPE_SZARRAY;
            }
        }

        public void GetType(out CorElementType type)
        {
            type = ElementType;
        }

        public void GetClass(out ICorDebugClass debugClass)
        {
            debugClass = this;
        }

        public void EnumerateTypeParameters(out ICorDebugTypeEnum typeEnum)
        {
            typeEnum = new TypeEnum(TypeParameters.Select(m_process.Type).ToArray());
        }

        public void GetBase(out ICorDebugType baseType)
        {
            baseType = Base == 0 ? null : m_process.Type(Base);
        }

        public void GetRank(out uint rank)
        {
            rank = (uint)Rank;
        }

        public void GetModule(out ICorDebugModule module)
        {
            module = m_process.Module;
        }

        public void GetToken(out uint token)
        {
            token = Token;
        }
    }

    /// <summary>
    /// The target's one module, and the metadata that it serves for the types' tokens.
    /// </summary>
    class TargetModule : ICorDebugModule, IMetadataImport
    {
        const int E_NOINTERFACE = unchecked((int)0x80004002);

        IEnumerable<TargetType> m_types;

        internal TargetModule(IEnumerable<TargetType> types)
        {
            m_types = types;
        }

        /// <summary>
        /// Only the IMetadataImport GUID is answered. A request for any other metadata interface,
        /// which a real module can serve, gets null and E_NOINTERFACE.
        /// </summary>
        public int GetMetaDataInterface(ref Guid riid, out IMetadataImport import)
        {
            import = riid == typeof(IMetadataImport).GUID ? this : null;
            return import == null ? E_NOINTERFACE : 0;
        }

        TargetType TypeDef(int token)
        {
            return m_types.FirstOrDefault(t => t.Token != 0 && t.Token == (uint)token);
        }

        int TokenOf(ulong eetype)
        {
            return (int)(m_types.FirstOrDefault(t => t.EEType == eetype)?.Token ?? 0);
        }

        public int EnumFields(int typeToken, int[] fields, int count)
        {
            var tokens = TypeDef(typeToken)?.Fields.Select(f => (int)f.Token).ToArray() ?? new int[0];
            return TargetProcess.Fill(tokens, fields, count);
        }

        public void GetFieldProps(int fieldToken, out int dataType, out string name, out FieldAttributes attributes,
            out byte[] rvaAddress, out int elementType, out byte[] value)
        {
            var field = m_types.SelectMany(t => t.Fields).FirstOrDefault(f => f.Token == (uint)fieldToken);
            if (field == null)
            {
                throw new ArgumentException(string.Format("No field has token {0:X8}", fieldToken));
            }

            dataType = TokenOf(field.Type);
            name = field.Name;
            // Attributes are always 0, so no field reads as static or literal. No signature,
            // constant type or default value comes back either, unlike real metadata, which gives
            // the field's flags and signature.
            attributes = 0;
            rvaAddress = null;
            elementType = 0;
            value = null;
        }

        public void GetTypeDefProps(int typeToken, out string name, out TypeAttributes attributes, out int extends)
        {
            var type = TypeDef(typeToken);
            if (type == null)
            {
                throw new ArgumentException(string.Format("No type has token {0:X8}", typeToken));
            }

            name = type.Name;
            // Type attributes are always 0 here, so no type reads as an interface, sealed or
            // abstract, unlike real metadata. Extends is the base type's token, or 0 when no type
            // in the file has the base's EEType.
            attributes = 0;
            extends = TokenOf(type.Base);
        }
    }

    class DynamicTypeRecord : ICorDebugDynamicTypeDebugData
    {
        ulong m_vtable;
        ulong m_address;
        uint m_size;

        internal static DynamicTypeRecord Create(JsonElement entry)
        {
            DynamicTypeRecord record;
            if (entry.TryGetProperty("fields", out _) || entry.TryGetProperty("genericArguments", out _))
            {
                record = new SharedTypeRecord(entry);
            }
            else if (entry.TryGetProperty("token", out _) && entry.TryGetProperty("module", out _))
            {
                record = new NativeFormatTypeRecord(entry);
            }
            else
            {
                record = new DynamicTypeRecord();
            }

            record.m_vtable = TargetProcess.Hex(entry, "vtable");
            record.m_address = TargetProcess.Hex(entry, "address");
            record.m_size = (uint)TargetProcess.Number(entry, "size");
            return record;
        }

        public ulong GetVTableAddress()
        {
            return m_vtable;
        }

        public void GetRecordRange(out ulong address, out uint size)
        {
            address = m_address;
            size = m_size;
        }
    }

    class SharedTypeRecord : DynamicTypeRecord, ICorDebugSharedTypeDebugData
    {
        CORDB_FIELD_INFO[] m_fields;
        ulong[] m_genericArguments;

        internal SharedTypeRecord(JsonElement entry)
        {
            m_fields = TargetProcess.List(entry, "fields").Select(f => new CORDB_FIELD_INFO
            {
                Ordinal = (uint)TargetProcess.Number(f, "ordinal"),
                Storage = (uint)TargetProcess.Number(f, "storage"),
                Offset = (uint)TargetProcess.Number(f, "offset")
            }).ToArray();
            m_genericArguments = TargetProcess.List(entry, "genericArguments").Select(a => TargetProcess.Hex(a.GetString())).ToArray();
        }

        public int GetFields(CORDB_FIELD_INFO[] buffer, int count)
        {
            return TargetProcess.Fill(m_fields, buffer, count);
        }

        public int GetGenericArguments(ulong[] buffer, int count)
        {
            return TargetProcess.Fill(m_genericArguments, buffer, count);
        }
    }

    class NativeFormatTypeRecord : DynamicTypeRecord, ICorDebugNativeFormatTypeDebugData
    {
        uint m_token;
        ulong m_module;

        internal NativeFormatTypeRecord(JsonElement entry)
        {
            m_token = (uint)TargetProcess.Hex(entry, "token");
            m_module = TargetProcess.Hex(entry, "module");
        }

        public void GetNativeTokenAndModule(out uint token, out ulong module)
        {
            token = m_token;
            module = m_module;
        }
    }

    class ItemEnum<T>
    {
        T[] m_items;
        int m_next;

        internal ItemEnum(T[] items)
        {
            m_items = items;
        }

        public void Next(uint celt, T[] values, out uint fetched)
        {
            fetched = 0;
            while (fetched < celt && m_next < m_items.Length)
            {
                values[fetched++] = m_items[m_next++];
            }
        }
    }

    class TypeEnum : ItemEnum<ICorDebugType>, ICorDebugTypeEnum
    {
        internal TypeEnum(ICorDebugType[] types) : base(types)
        {
        }
    }

    class RecordEnum : ItemEnum<ICorDebugDynamicTypeDebugData>, ICorDebugDynamicTypeDebugDataEnum
    {
        internal RecordEnum(ICorDebugDynamicTypeDebugData[] records) : base(records)
        {
        }
    }
}
