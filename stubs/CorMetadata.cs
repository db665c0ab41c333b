// Stands in for the debugger's metadata interop: plain C# types with only the members that the
// commands call, so that they build and run without a debugger host.
using System.Collections.Generic;
using System.Reflection;

namespace Microsoft.Samples.Debugging.CorMetadata.NativeApi
{
    public interface IMetadataImport
    {
        /// <summary>
        /// Returns the number of fields of the TypeDef and fills at most count of their tokens.
        /// </summary>
        int EnumFields(int typeToken, int[] fields, int count);

        void GetFieldProps(int fieldToken, out int dataType, out string name, out FieldAttributes attributes,
            out byte[] rvaAddress, out int elementType, out byte[] value);

        void GetTypeDefProps(int typeToken, out string name, out TypeAttributes attributes, out int extends);
    }
}

namespace Microsoft.Samples.Debugging.CorMetadata
{
    using Microsoft.Samples.Debugging.CorMetadata.NativeApi;

    public class CorMetadataImport
    {
        IMetadataImport m_import;

        public CorMetadataImport(IMetadataImport import)
        {
            m_import = import;
        }

        public IEnumerable<int> EnumFields(int typeToken)
        {
            var fields = new int[m_import.EnumFields(typeToken, null, 0)];
            m_import.EnumFields(typeToken, fields, fields.Length);
            return fields;
        }

        public void GetFieldProps(int token, out int dataType, out string name, out FieldAttributes attributes,
            out byte[] rvaAddress, out int elementType, out byte[] value)
        {
            m_import.GetFieldProps(token, out dataType, out name, out attributes, out rvaAddress, out elementType, out value);
        }

        public void GetTypeDefProps(int token, out string name, out TypeAttributes attributes, out int extends)
        {
            m_import.GetTypeDefProps(token, out name, out attributes, out extends);
        }
    }
}
