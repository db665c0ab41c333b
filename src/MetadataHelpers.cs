/*
 * Turns a debugger ICorDebugType into a readable C#-style type name. The extension methods go from
 * the type to its class and module to get its metadata importer and typedef token.
 * TypeNameFormatter reads the type's element kind and formats arrays, pointers and classes. It
 * calls FormatTypeName recursively for element types and generic arguments. Before display, it
 * strips a $NNN_ prefix and a `N arity suffix from metadata names.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Microsoft.Samples.Debugging.CorDebug.NativeApi;
using Microsoft.Samples.Debugging.CorMetadata;
using Microsoft.Samples.Debugging.CorMetadata.NativeApi;
using Microsoft.Samples.Debugging.CorDebug;

namespace CommandProvider
{
    static class MetadataExtensions
    {
        /// <summary>
        /// Goes from type to class to module and asks the module for IMetadataImport by its
        /// interface GUID. A negative HRESULT means failure and throws.
        /// </summary>
        public static CorMetadataImport GetMetadata(this ICorDebugType type)
        {
            ICorDebugClass icdClass;
            type.GetClass(out icdClass);

            ICorDebugModule icdModule;
            icdClass.GetModule(out icdModule);

            IMetadataImport import;
            var iidImport = typeof(IMetadataImport).GUID;
            int hr = icdModule.GetMetaDataInterface(ref iidImport, out import);
            if (hr < 0)
            {
                throw new Exception("Failed to retrieve metadata interface");
            }

            return new CorMetadataImport(import);
        }

        public static int GetToken(this ICorDebugType type)
        {
            ICorDebugClass icdClass;
            type.GetClass(out icdClass);

            uint token;
            icdClass.GetToken(out token);

            // unchecked keeps the token's 32-bit pattern even when the value exceeds int.MaxValue,
            // instead of throwing in a checked context.
            return unchecked((int)token);
        }

        public static string FormatTypeName(this ICorDebugType type)
        {
            return new TypeNameFormatter(type).ToString();
        }
    }

    public class TypeNameFormatter
    {
        ICorDebugType m_type;
        /// <summary>
        /// Filled once in the constructor. For array and pointer types the formatting code reads it
        /// as the element type, and for classes as the generic arguments.
        /// </summary>
        ICorDebugType[] m_genericArgs; // cache the args 
 
        public TypeNameFormatter(ICorDebugType type)
        {
            m_type = type;

            ICorDebugTypeEnum enumerator;
            type.EnumerateTypeParameters(out enumerator);
            m_genericArgs = enumerator.Enumerate().ToArray();
        }

	    public override string ToString()
	    {
	        var sb = new System.Text.StringBuilder();

		    CorElementType type;
		    m_type.GetType(out type);
            // SZARRAY is a single-dimension zero-based array with rank 1, and ARRAY covers the
            // general array case. Every other element kind is formatted from metadata by
            // FormatClass.
            switch (type)
		    {
                case CorElementType.ELEMENT_TYPE_ARRAY:
                case CorElementType.ELEMENT_TYPE_SZARRAY:
                    uint rank;
                    m_type.GetRank(out rank);
                    FormatArray(sb, rank);
                    break;

                case CorElementType.ELEMENT_TYPE_PTR:
                    FormatPointer(sb);
                    break;

		        default:
                    FormatClass(sb);
                    break;
            }

            return sb.ToString();
	    }

        void FormatArray(System.Text.StringBuilder output, uint rank)
        {
            // Unless exactly one type parameter is present, the element is written as object.
            if (m_genericArgs != null && m_genericArgs.Length == 1)
            {
                output.Append(m_genericArgs[0].FormatTypeName());
            }
            else
            {
                output.Append("object");
            }

            output.Append("[");

            // if 1 comma; if 2 commas etc
            output.Append(',', (int)(rank < 2 ? 0 : rank - 1));
            output.Append("]");
        }

        void FormatPointer(System.Text.StringBuilder output)
        {
            // Debug.Assert is only evaluated in debug builds.
            Debug.Assert(m_genericArgs != null && m_genericArgs.Length == 1);

            output.Append(m_genericArgs[0].FormatTypeName());
            output.Append("*");
        }

	    private void FormatClass(System.Text.StringBuilder output)
	    {
            // metadata stuff to get the class name
	        CorMetadataImport metadata = m_type.GetMetadata();
	        int classToken = m_type.GetToken();

            string className;
            System.Reflection.TypeAttributes typeAttributes;
            int tokenExtends;
            // Only the name is used here; the attributes and the base-type token are not read.
            metadata.GetTypeDefProps(classToken, out className, out typeAttributes, out tokenExtends);
            output.Append(SanitizeClassName(className));

            // Each argument is formatted recursively through FormatTypeName, so a nested generic
            // prints as Outer<A, Inner<B>> with comma-space separators.
            if (m_genericArgs != null && m_genericArgs.Length > 0)
		    {
                output.Append('<');
                for (int i = 0; i < m_genericArgs.Length; i++)
			    {
				    if (i > 0)
				    {
                        output.Append(", ");
				    }

                    output.Append(m_genericArgs[i].FormatTypeName());
			    }
			    output.Append('>');
		    }
	    }

        /// <summary>
        /// Strips a $digits_ prefix and a `digits suffix. For example, with $12_Foo`2 the prefix
        /// scan stops on '_' at index 3, so start becomes 4. The suffix scan stops at the backtick
        /// at index 7, so endExcl becomes 7, and Substring(4, 3) returns Foo.
        /// </summary>
        static string SanitizeClassName(string className)
        {
            int start = 0;
            int endExcl = className.Length;

            // check for a "$NNN_" prefix

            // check that it's at least long enough
            // and that first char is '$' and second char is a digit
            if (start + 3 <= endExcl && className[start] == '$' && Char.IsDigit(className[start + 1]))
            {
                // skip over digits following index 2
                int i = start + 2;
                for (; i < endExcl; i++)
                {
                    if (!Char.IsDigit(className[i]))
                    {
                        break;
                    }
                }

                // if we stopped on an underscore, consume it, updating the display start
                if (i < endExcl && className[i] == '_')
                {
                    start = i + 1;
                }
            }

            // if there's at least 2 chars remaining and the last one is a digit
            if (endExcl >= start + 2 && Char.IsDigit(className[endExcl - 1]))
            {
                // skip backwards over all digits
                int i = endExcl - 1;
                for (; i > start && Char.IsDigit(className[i - 1]); i--)
                {
                }

                // if the character before the digits is a backtick, exclude it
                if (i > start && className[i - 1] == '`')
                {
                    endExcl = i - 1;
                }
            }

            return className.Substring(start, endExcl - start);
        }
    }
}
