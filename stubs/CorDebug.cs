// Stands in for the debugger's interop (the CorDebug native API): plain C# types with only the
// members that the commands call, so that they build and run without a debugger host.
using System;
using System.Collections.Generic;

namespace Microsoft.Samples.Debugging.CorDebug.NativeApi
{
    /// <summary>
    /// The real CorDebugPlatform also has Mac and ARM values. This stub keeps only the three
    /// Windows ones, at 0, 1 and 2 as in the real enumeration.
    /// </summary>
    public enum CorDebugPlatform
    {
        CORDB_PLATFORM_WINDOWS_X86,
        CORDB_PLATFORM_WINDOWS_AMD64,
        CORDB_PLATFORM_WINDOWS_IA64
    }

    /// <summary>
    /// The values match the real element type codes. The real enumeration also has names such as
    /// VOID, BYREF, VAR and GENERICINST, which this stub lacks, so a target file that names one of
    /// those fails Enum.Parse.
    /// </summary>
    public enum CorElementType
    {
        ELEMENT_TYPE_BOOLEAN = 0x02,
        ELEMENT_TYPE_CHAR = 0x03,
        ELEMENT_TYPE_I1 = 0x04,
        ELEMENT_TYPE_U1 = 0x05,
        ELEMENT_TYPE_I2 = 0x06,
        ELEMENT_TYPE_U2 = 0x07,
        ELEMENT_TYPE_I4 = 0x08,
        ELEMENT_TYPE_U4 = 0x09,
        ELEMENT_TYPE_I8 = 0x0a,
        ELEMENT_TYPE_U8 = 0x0b,
        ELEMENT_TYPE_R4 = 0x0c,
        ELEMENT_TYPE_R8 = 0x0d,
        ELEMENT_TYPE_STRING = 0x0e,
        ELEMENT_TYPE_PTR = 0x0f,
        ELEMENT_TYPE_VALUETYPE = 0x11,
        ELEMENT_TYPE_CLASS = 0x12,
        ELEMENT_TYPE_ARRAY = 0x14,
        ELEMENT_TYPE_I = 0x18,
        ELEMENT_TYPE_U = 0x19,
        ELEMENT_TYPE_FNPTR = 0x1b,
        ELEMENT_TYPE_OBJECT = 0x1c,
        ELEMENT_TYPE_SZARRAY = 0x1d
    }

    public struct COR_TYPEID
    {
        public ulong token1;
        public ulong token2;
    }

    public struct COR_TYPE_LAYOUT
    {
        public COR_TYPEID parentID;
        public int objectSize;
        public int numFields;
        public int boxOffset;
        public CorElementType type;
    }

    public struct COR_ARRAY_LAYOUT
    {
        public COR_TYPEID componentID;
        public CorElementType componentType;
        public int firstElementOffset;
        public int elementSize;
        public int countOffset;
        public int rankSize;
        public int numRanks;
        public int rankOffset;
    }

    public struct COR_FIELD
    {
        public int token;
        public int offset;
        public COR_TYPEID id;
        public CorElementType fieldType;
    }

    public struct CORDB_FIELD_INFO
    {
        public uint Ordinal;
        public uint Storage;
        public uint Offset;
    }

    public interface ICorDebugProcess
    {
    }

    public interface ICorDebugProcess5
    {
        void GetTypeID(ulong obj, out COR_TYPEID id);
        void GetTypeLayout(COR_TYPEID id, out COR_TYPE_LAYOUT layout);
        void GetTypeFields(COR_TYPEID id, int celt, COR_FIELD[] fields, out int needed);
        void GetTypeForTypeID(COR_TYPEID id, out ICorDebugType type);
        void GetArrayLayout(COR_TYPEID id, out COR_ARRAY_LAYOUT layout);
    }

    public interface ICorDebugDataTarget
    {
        CorDebugPlatform GetPlatform();
        uint ReadVirtual(ulong address, IntPtr buffer, uint bytesRequested);
    }

    public interface ICorDebugType
    {
        void GetType(out CorElementType type);
        void GetClass(out ICorDebugClass debugClass);
        void EnumerateTypeParameters(out ICorDebugTypeEnum typeEnum);
        void GetBase(out ICorDebugType baseType);
        void GetRank(out uint rank);
    }

    public interface ICorDebugClass
    {
        void GetModule(out ICorDebugModule module);
        void GetToken(out uint token);
    }

    public interface ICorDebugModule
    {
        int GetMetaDataInterface(ref Guid riid, out Microsoft.Samples.Debugging.CorMetadata.NativeApi.IMetadataImport import);
    }

    public interface ICorDebugTypeEnum
    {
        void Next(uint celt, ICorDebugType[] values, out uint fetched);
    }

    public interface ICorDebugProcessNetNativeInternal
    {
        ICorDebugDynamicTypeDebugDataEnum EnumerateDynamicTypeDebugData();
        ICorDebugType CreateTypeFromVTable(ulong vtable);
    }

    public interface ICorDebugDynamicTypeDebugDataEnum
    {
        void Next(uint celt, ICorDebugDynamicTypeDebugData[] values, out uint fetched);
    }

    public interface ICorDebugDynamicTypeDebugData
    {
        ulong GetVTableAddress();
        void GetRecordRange(out ulong address, out uint size);
    }

    public interface ICorDebugSharedTypeDebugData : ICorDebugDynamicTypeDebugData
    {
        int GetFields(CORDB_FIELD_INFO[] buffer, int count);
        int GetGenericArguments(ulong[] buffer, int count);
    }

    public interface ICorDebugNativeFormatTypeDebugData : ICorDebugDynamicTypeDebugData
    {
        void GetNativeTokenAndModule(out uint token, out ulong module);
    }
}

namespace Microsoft.Samples.Debugging.CorDebug
{
    using Microsoft.Samples.Debugging.CorDebug.NativeApi;

    public static class EnumeratorExtensions
    {
        delegate void NextMethod<T>(uint celt, T[] values, out uint fetched);

        public static IEnumerable<ICorDebugType> Enumerate(this ICorDebugTypeEnum typeEnum)
        {
            return Enumerate<ICorDebugType>(typeEnum.Next);
        }

        public static IEnumerable<ICorDebugDynamicTypeDebugData> Enumerate(this ICorDebugDynamicTypeDebugDataEnum dataEnum)
        {
            return Enumerate<ICorDebugDynamicTypeDebugData>(dataEnum.Next);
        }

        static IEnumerable<T> Enumerate<T>(NextMethod<T> next)
        {
            var item = new T[1];
            uint fetched;
            for (; ; )
            {
                next(1, item, out fetched);
                if (fetched == 0)
                {
                    yield break;
                }

                yield return item[0];
            }
        }
    }
}
