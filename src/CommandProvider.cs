/*
 * Implements debugger extension commands over a CorDebug process and its data target. It reads
 * typed values from target memory, parses user addresses, and routes text commands to handlers
 * that print tables through a console output sink. The constructor fixes the debuggee's pointer
 * width once, and that flag drives address formatting, pointer-sized reads and object header
 * offsets everywhere after. Object and array dumps resolve type IDs and layouts through
 * ICorDebugProcess5, and PrintObjectContents recurses into embedded value types. Array dumps turn
 * each flat element index into per-rank indices, which are used both to label elements and to
 * filter them against a requested range.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Microsoft.Samples.Debugging.CorDebug;
using Microsoft.Samples.Debugging.CorDebug.NativeApi;
using Microsoft.Samples.Debugging.CorMetadata;

namespace CommandProvider
{
    /// <summary>
    /// Holds the process, data target and output sink for its whole lifetime. Every memory read
    /// goes through the data target's ReadVirtual, and any read that returns fewer bytes than asked
    /// throws a plain Exception with the text "Access Violation".
    /// </summary>
    public class CommandProvider : ICommandProvider
    {
        /// <summary>
        /// Stored as the base interface and cast at each use to ICorDebugProcessNetNativeInternal
        /// or ICorDebugProcess5; a failed cast throws InvalidCastException, which RunCommand's
        /// general handler prints.
        /// </summary>
        private ICorDebugProcess m_process;
        private ICorDebugDataTarget m_dataTarget;
        private IConsoleOutput m_consoleOutput;
        /// <summary>
        /// True only for the Windows AMD64 and IA64 platform values; any other platform is handled
        /// as 32-bit, so pointers are read as 4 bytes and object headers are taken to be half as
        /// wide.
        /// </summary>
        private bool m_isDebuggee64Bit;

        /// <summary>
        /// The platform is queried once here and never refreshed, so a provider must be built per
        /// target.
        /// </summary>
        public CommandProvider(ICorDebugProcess process, ICorDebugDataTarget dataTarget, IConsoleOutput consoleOutput)
        {
            m_process = process;
            m_dataTarget = dataTarget;
            m_consoleOutput = consoleOutput;

            CorDebugPlatform platform = m_dataTarget.GetPlatform();

            m_isDebuggee64Bit =
                (platform == CorDebugPlatform.CORDB_PLATFORM_WINDOWS_AMD64 ||
                platform == CorDebugPlatform.CORDB_PLATFORM_WINDOWS_IA64);

        }

        #region ICommandProvider
        /// <summary>
        /// Produces zero-padded uppercase hex with no prefix: 0x1A3 prints as 00000000000001A3 on a
        /// 64-bit debuggee and 000001A3 on a 32-bit one. X8 is only a minimum width, so a wider
        /// value on 32-bit prints with more digits.
        /// </summary>
        public string FormatAddress(ulong address)
        {
            return String.Format(m_isDebuggee64Bit ? "{0:X16}" : "{0:X8}", address);
        }

        /// <summary>
        /// Returns null instead of throwing when the text cannot be parsed. Trimming happens first,
        /// so surrounding spaces are allowed, but a null argument throws before any check.
        /// </summary>
        public ulong? AddressFromString(string stringAddress)
        {
            stringAddress = stringAddress.Trim();

            // If the address is decimal (ie "0n1234"), do a direct int parse 
            if (stringAddress.StartsWith("0n"))
            {
                // Decimal form, matched case-sensitively: "0n1234" yields 1234, while "0N1234"
                // falls through to the hex path, where N is not a hex digit, so it returns null.
                ulong value;
                // TryParse fails on non-digits or on values above UInt64.MaxValue, and both cases
                // return null.
                if (UInt64.TryParse(stringAddress.Substring(2), out value))
                {
                    return value;
                }
                return null;
            }

            // If the address starts with 0x, it is physically an address. Remove the prefix.
            string numberSection = stringAddress;
            // "0x1f" becomes "1f" and parses to 31. Convert.ToUInt64 with base 16 also accepts a
            // 0x or 0X prefix itself, so "0X1f" reaches the same result without being stripped
            // here.
            if (stringAddress.StartsWith("0x"))
            {
                numberSection = stringAddress.Substring(2);
            }

            // WinDBG allows you to specify a 64-bit address in 32 bits by saying 8`12345678.
            // It's unclear what nt symbols looks like or if this is used elsewhere, but let's
            // accomodate this here.
            if (numberSection.Length == 8 + 1 + 8 && numberSection[8] == '`')
            {
                // Only the exact 17-character form is rewritten: "00000008`12345678" becomes
                // "0000000812345678". Any other text that contains a backtick reaches Convert
                // unchanged, which throws, and the method returns null.
                numberSection = numberSection.Substring(0, 8) + numberSection.Substring(9, 8);
            }

            // As a last resort, try to convert the basic address without any annotations.
            try
            {
                // Throws on non-hex characters or on more than 16 significant hex digits; the
                // catch turns every such failure into null.
                ulong value = Convert.ToUInt64(numberSection, 16);
                return value;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads one pointer-sized value at the given target address. On a 32-bit debuggee the 4
        /// bytes are zero-extended into the ulong, so 0xFFFFFFFF stays 0x00000000FFFFFFFF rather
        /// than being sign-extended.
        /// </summary>
        public ulong ReadAddressFromProcess(ulong pointerToAddress)
        {
            unsafe
            {
                if (m_isDebuggee64Bit)
                {
                    ulong value = 0;
                    // ReadVirtual's return value is compared with the requested size, so it is
                    // used as the count of bytes copied; the bytes land in the stack local in host
                    // byte order.
                    if (8 != m_dataTarget.ReadVirtual(pointerToAddress, (IntPtr)(&value), 8))
                    {
                        throw new Exception("Access Violation");
                    }
                    return value;
                }
                else
                {
                    uint value = 0;
                    if (4 != m_dataTarget.ReadVirtual(pointerToAddress, (IntPtr)(&value), 4))
                    {
                        throw new Exception("Access Violation");
                    }
                    return value;
                }
            }
        }

        /// <summary>
        /// Reads one signed byte; the same read-one-value-and-check pattern is repeated by each
        /// typed reader below, differing only in width.
        /// </summary>
        public sbyte ReadSByteFromProcess(ulong pointerToAddress)
        {
            unsafe
            {
                sbyte value;

                if (1 != m_dataTarget.ReadVirtual(pointerToAddress, (IntPtr)(&value), 1))
                {
                    throw new Exception("Access Violation");
                }

                return value;
            }
        }

        /// <summary>
        /// Single unsigned byte; PrintObjectContents and the array readers also use it to read
        /// booleans, treating any nonzero byte as true.
        /// </summary>
        public byte ReadByteFromProcess(ulong pointerToAddress)
        {
            unsafe
            {
                byte value;

                if (1 != m_dataTarget.ReadVirtual(pointerToAddress, (IntPtr)(&value), 1))
                {
                    throw new Exception("Access Violation");
                }

                return value;
            }
        }

        /// <summary>
        /// sizeof(char) is 2, so this reads one UTF-16 code unit, not a full code point.
        /// </summary>
        public char ReadCharFromProcess(ulong pointerToAddress)
        {
            unsafe
            {
                char value;

                if (sizeof(char) != m_dataTarget.ReadVirtual(pointerToAddress, (IntPtr)(&value), (uint)sizeof(char)))
                {
                    throw new Exception("Access Violation");
                }

                return value;
            }
        }

        /// <summary>
        /// Two-byte signed read; the bytes are reinterpreted in place with no conversion.
        /// </summary>
        public Int16 ReadInt16FromProcess(ulong pointerToAddress)
        {
            unsafe
            {
                Int16 value;

                if (2 != m_dataTarget.ReadVirtual(pointerToAddress, (IntPtr)(&value), 2))
                {
                    throw new Exception("Access Violation");
                }

                return value;
            }
        }

        /// <summary>
        /// Two-byte unsigned counterpart of ReadInt16FromProcess.
        /// </summary>
        public UInt16 ReadUInt16FromProcess(ulong pointerToAddress)
        {
            unsafe
            {
                UInt16 value;

                if (2 != m_dataTarget.ReadVirtual(pointerToAddress, (IntPtr)(&value), 2))
                {
                    throw new Exception("Access Violation");
                }

                return value;
            }
        }

        /// <summary>
        /// Four-byte signed read, also used by RunCommand_DumpArray to read rank lengths and lower
        /// bounds.
        /// </summary>
        public Int32 ReadInt32FromProcess(ulong pointerToAddress)
        {
            unsafe
            {
                Int32 value;

                if (4 != m_dataTarget.ReadVirtual(pointerToAddress, (IntPtr)(&value), 4))
                {
                    throw new Exception("Access Violation");
                }

                return value;
            }
        }

        /// <summary>
        /// Four-byte unsigned read; ReadStringObject uses it for the string length field.
        /// </summary>
        public UInt32 ReadUInt32FromProcess(ulong pointerToAddress)
        {
            unsafe
            {
                UInt32 value;

                if (4 != m_dataTarget.ReadVirtual(pointerToAddress, (IntPtr)(&value), 4))
                {
                    throw new Exception("Access Violation");
                }

                return value;
            }
        }

        /// <summary>
        /// The four raw bytes are reinterpreted as an IEEE single, so a NaN or infinity in memory
        /// is returned as such.
        /// </summary>
        public float ReadFloatFromProcess(ulong pointerToAddress)
        {
            unsafe
            {
                float value;

                if (4 != m_dataTarget.ReadVirtual(pointerToAddress, (IntPtr)(&value), 4))
                {
                    throw new Exception("Access Violation");
                }

                return value;
            }
        }

        /// <summary>
        /// Eight-byte signed read, independent of the debuggee's pointer width.
        /// </summary>
        public Int64 ReadInt64FromProcess(ulong pointerToAddress)
        {
            unsafe
            {
                Int64 value;

                if (8 != m_dataTarget.ReadVirtual(pointerToAddress, (IntPtr)(&value), 8))
                {
                    throw new Exception("Access Violation");
                }

                return value;
            }
        }

        /// <summary>
        /// Eight-byte unsigned read; unlike ReadAddressFromProcess, it always reads 8 bytes even on
        /// a 32-bit target.
        /// </summary>
        public UInt64 ReadUInt64FromProcess(ulong pointerToAddress)
        {
            unsafe
            {
                UInt64 value;

                if (8 != m_dataTarget.ReadVirtual(pointerToAddress, (IntPtr)(&value), 8))
                {
                    throw new Exception("Access Violation");
                }

                return value;
            }
        }

        /// <summary>
        /// Eight raw bytes reinterpreted as an IEEE double.
        /// </summary>
        public double ReadDoubleFromProcess(ulong pointerToAddress)
        {
            unsafe
            {
                double value;

                if (8 != m_dataTarget.ReadVirtual(pointerToAddress, (IntPtr)(&value), 8))
                {
                    throw new Exception("Access Violation");
                }

                return value;
            }
        }

        /// <summary>
        /// Reads length UTF-16 units with a single ReadVirtual call into a new managed array.
        /// </summary>
        public char[] ReadCharArrayFromProcess(ulong pointerToAddress, uint length)
        {
            char[] array = new char[length];
            // The early return is required because taking &array[0] on an empty array throws
            // IndexOutOfRangeException.
            if (length == 0)
            {
                return array;
            }

            unsafe
            {
                // Ignoring fixed statement warning here, since we are NOT passing the pointer to the
                // ReadVirtual as a reference; instead we are passing it as a value because we are taking
                // the address of the value of the pointer. This is how we are able to pass the data out.
                fixed (char* cp = &array[0])
                {
                    // The byte count is twice the character count, so 5 characters ask for 10
                    // bytes; a partial read throws, and the partly filled array is discarded.
                    if (sizeof(char) * length != m_dataTarget.ReadVirtual(pointerToAddress, (IntPtr)cp, (uint)(sizeof(char) * length)))
                    {
                        throw new Exception("Access Violation");
                    }
                }
            }

            return array;
        }

        /// <summary>
        /// Passes text to the sink verbatim, so braces in it are not treated as format items.
        /// </summary>
        public void Write(string text)
        {
            m_consoleOutput.Write(text);
        }

        /// <summary>
        /// Expands format items before writing; a mismatch between the placeholders and args throws
        /// FormatException.
        /// </summary>
        public void Write(string formattedString, params object[] args)
        {
            m_consoleOutput.Write(String.Format(formattedString, args));
        }

        /// <summary>
        /// Writes the text and the newline as two separate sink calls.
        /// </summary>
        public void WriteLine(string text)
        {
            m_consoleOutput.Write(text);
            m_consoleOutput.Write(Environment.NewLine);
        }

        /// <summary>
        /// Formatted variant of WriteLine; the same FormatException rule as the formatted Write
        /// applies.
        /// </summary>
        public void WriteLine(string formattedString, params object[] args)
        {
            m_consoleOutput.Write(String.Format(formattedString, args));
            m_consoleOutput.Write(Environment.NewLine);
        }

        /// <summary>
        /// Argument splitting happens inside the try, so a failure there is reported like any other
        /// command error. Command names are matched case-insensitively, and unknown names print a
        /// message instead of throwing.
        /// </summary>
        public void RunCommand(string command, string arguments)
        {
            try
            {
                var args = ArgumentParser.Parse(arguments);

                switch (command.ToLowerInvariant())
                {
                    case "dumpdynamictypes":
                        RunCommand_DumpDynamicTypes(args);
                        break;

                    case "dumpeetype":
                        RunCommand_DumpEEType(args);
                        break;

                    case "dumpobj2":
                        RunCommand_DumpObj(args);
                        break;

                    case "dumparray2":
                        RunCommand_DumpArray(args);
                        break;

                    default:
                        WriteLine("Unknown command: {0}", command);
                        break;
                }
            }
            catch (CommandException e)
            {
                // CommandException marks a usage error, so only its message is shown; the
                // single-string overload writes the message literally even if it contains braces.
                WriteLine(e.Message);
                WriteLine("  - Command   [{0}]", command);
                WriteLine("  - Arguments [{0}]", arguments);
            }
            catch (Exception e)
            {
                // Any other exception prints its full text and stack trace, followed by the
                // command line that triggered it.
                WriteLine(e.ToString());
                WriteLine(e.StackTrace);
                WriteLine("  - Command   [{0}]", command);
                WriteLine("  - Arguments [{0}]", arguments);
            }
        }

        /// <summary>
        /// Lists every dynamic type record of the process as a table row. Options are -d/-detail,
        /// -v/-verbose, -csv followed by a file name, and column filters written with a leading
        /// '?'. Any other argument aborts the command with a CommandException.
        /// </summary>
        public void RunCommand_DumpDynamicTypes(string[] arguments)
        {
            // Each filter stays null until a matching '?' argument appears, and a null filter lets
            // every row through.
            Func<UInt64, bool> indexFilter = null;
            Func<UInt64, bool> vtableFilter = null;
            Func<UInt64, bool> addressFilter = null;
            Func<UInt64, bool> sizeFilter = null;
            Func<string, bool> nameFilter = null;

            bool detail = false;
            bool verbose = false;

            string csv = null;
            List<string> csvHeaders = new List<string>();

            for (int i = 0; i < arguments.Length; i++)
            {
                string arg = arguments[i];
                // A flag only switches its option on; repeating it has no further effect.
                if ((arg == "-detail") || (arg == "-d"))
                {
                    detail = true;
                }
                else if ((arg == "-verbose") || (arg == "-v"))
                {
                    verbose = true;
                }
                else if (arg == "-csv")
                {
                    // The file name must follow -csv, and the pre-increment consumes it so it is
                    // not parsed as an option.
                    if (i + 1 >= arguments.Length)
                    {
                        throw new CommandException("Argument '-csv' missing value (csv file name)");
                    }
                    csv = arguments[++i];
                }
                else if (arg[0] == '?')
                {
                    string column;
                    string filter;
                    ColumnFilter.ParseFilter(arg, out column, out filter);

                    // Column names are compared case-sensitively exactly as ParseFilter returns
                    // them. Only these five columns can be filtered; TOKEN and MODULE cannot.
                    switch (column)
                    {
                        case "INDEX":
                            // The same delegate is passed by ref, so a second filter on a column
                            // is handed to ColumnFilter.Add together with the one already set.
                            ColumnFilter.Add(ref indexFilter, filter);
                            break;
                        case "VTABLE":
                            ColumnFilter.Add(ref vtableFilter, filter);
                            break;
                        case "ADDRESS":
                            ColumnFilter.Add(ref addressFilter, filter);
                            break;
                        case "SIZE":
                            ColumnFilter.Add(ref sizeFilter, filter);
                            break;
                        case "TYPENAME":
                            ColumnFilter.Add(ref nameFilter, filter);
                            break;
                        default:
                            throw new CommandException(String.Format("invalid filter column name '{0}'", column));
                    }
                }
                else
                {
                    throw new CommandException(String.Format("Invalid argument: {0}", arg));
                }
            }


            // ADDRESS and SIZE exist only with -v or -d, and the Put calls below are guarded by
            // the same condition, so each row's cells stay aligned with the columns.
            OutputTable table = new OutputTable();
            table.AddColumnInt("INDEX", Alignment.Right);
            table.AddColumnPointer("VTABLE", Alignment.Right);
            if (verbose | detail)
            {
                table.AddColumnPointer("ADDRESS", Alignment.Right);
                table.AddColumnInt("SIZE", Alignment.Right);
            }
            table.AddColumnInt("TOKEN", Alignment.Right);
            table.AddColumnInt("MODULE", Alignment.Right);
            table.AddColumnString("TYPENAME", Alignment.Left);


            ICorDebugProcessNetNativeInternal process = (ICorDebugProcessNetNativeInternal)m_process;
            var enumerator = process.EnumerateDynamicTypeDebugData();

            // Starts at -1 so that the first increment yields row index 0; after the loop
            // totalRows + 1 is the record count, and that count is 0 when nothing is enumerated.
            int totalRows = -1;
            int matchedRows = 0;
            foreach (ICorDebugDynamicTypeDebugData type in ((ICorDebugDynamicTypeDebugDataEnum)enumerator).Enumerate())
            {
                totalRows++;

                UInt64 vtableAddress = type.GetVTableAddress();

                UInt64 address;
                uint typeSize;
                type.GetRecordRange(out address, out typeSize);

                // Defaults for records that are not shared-type data: no generic arguments, no
                // fields, and a token and module of 0.
                int numGenericArguments = 0;
                UInt64[] genericArguments = new UInt64[numGenericArguments];

                int numFields = 0;
                List<string> fields = new List<string>();

                CORDB_FIELD_INFO[] fieldInfo = null;
                uint typeToken = 0;
                UInt64 moduleHandle = 0;

                string typeName;
                ICorDebugType iCorDebugType = null;
                // If the type cannot be created from the vtable or cannot be named, the exception
                // message becomes the name. The row is still produced, and the TYPENAME filter
                // then matches against that message.
                try
                {
                    iCorDebugType = process.CreateTypeFromVTable(vtableAddress);
                    typeName = iCorDebugType.FormatTypeName();
                }
                catch (Exception e)
                {
                    typeName = e.Message;
                }

                // Counts are fetched with the two-call pattern: a first call with a null buffer
                // and size 0 returns the count, then a buffer of that size is allocated and
                // filled.
                ICorDebugSharedTypeDebugData shared = type as ICorDebugSharedTypeDebugData;
                if (shared != null)
                {
                    numFields = shared.GetFields(null, 0);
                    fieldInfo = new CORDB_FIELD_INFO[numFields];

                    numGenericArguments = shared.GetGenericArguments(null, 0);
                    genericArguments = new UInt64[numGenericArguments];
                    shared.GetGenericArguments(genericArguments, numGenericArguments);

                    shared.GetFields(fieldInfo, numFields);
                }

                // Checked only when the record is not shared-type data, so a record never gets
                // both field info and a native token.
                ICorDebugNativeFormatTypeDebugData nativeFormat = (shared != null) ? null : type as ICorDebugNativeFormatTypeDebugData;
                if (nativeFormat != null)
                {
                    nativeFormat.GetNativeTokenAndModule(out typeToken, out moduleHandle);
                }

                // The field name list is built only when the record reported fields. If type
                // creation failed above, iCorDebugType is null, and the resulting exception is
                // printed as a field-fetch error instead of ending the command.
                try
                {
                    if (numFields > 0)
                    {
                        try
                        {
                            CorMetadataImport metadata = iCorDebugType.GetMetadata();
                            // Names are collected in metadata enumeration order; the detail table
                            // later looks them up by each field's Ordinal, so the two orders are
                            // taken to match.
                            foreach (int fieldToken in metadata.EnumFields(iCorDebugType.GetToken()))
                            {
                                int dataType;
                                string fieldName;
                                FieldAttributes fieldAttributes;
                                byte[] rvaAddress;
                                int elementType;
                                byte[] value;

                                metadata.GetFieldProps(fieldToken, out dataType, out fieldName, out fieldAttributes,
                                    out rvaAddress, out elementType, out value);

                                fields.Add(fieldName);
                            }
                        }
                        catch (Exception e)
                        {
                            WriteLine("Error fetching fields for '{0}': {1}", typeName, e);
                        }
                    }
                }
                catch (Exception e)
                {
                    typeName = e.Message;
                }

                // Apply filters.
                if ((indexFilter == null) || indexFilter((UInt64)totalRows))
                {
                    if ((vtableFilter == null) || vtableFilter(vtableAddress))
                    {
                        if ((addressFilter == null) || addressFilter(address))
                        {
                            if ((sizeFilter == null) || sizeFilter(typeSize))
                            {
                                if ((nameFilter == null) || nameFilter(typeName))
                                {
                                    matchedRows++;

                                    // Index, size and token are printed in hex with minimum
                                    // widths: record 10 shows as 000A, a size of 24 shows as 18,
                                    // and token 0x02000005 shows as 02000005.
                                    table.Put("{0:X4}", totalRows);
                                    table.Put(FormatAddress(vtableAddress));
                                    if (verbose | detail)
                                    {
                                        table.Put(FormatAddress(address));
                                        table.Put("{0:X2}", typeSize);
                                    }
                                    table.Put("{0:X8}", typeToken);
                                    table.Put(FormatAddress(moduleHandle));
                                    table.Put(typeName);

                                    // Print verbose output if requested.
                                    if (detail)
                                    {
                                        WriteLine(table.DetailedView());
                                        table.ClearData();

                                        if ((fieldInfo != null) && (fieldInfo.Length > 0))
                                        {
                                            // Build field info table and print it.
                                            OutputTable fieldInfoTable = new OutputTable();
                                            fieldInfoTable.AddColumnString("FIELD", Alignment.Left);
                                            fieldInfoTable.AddColumnInt("ORDINAL", Alignment.Right);
                                            fieldInfoTable.AddColumnString("STORAGE", Alignment.Left);
                                            fieldInfoTable.AddColumnInt("OFFSET", Alignment.Right);

                                            foreach (CORDB_FIELD_INFO info in fieldInfo)
                                            {
                                                // An ordinal beyond the collected names prints "???"
                                                // instead of throwing.
                                                fieldInfoTable.Put((info.Ordinal < (UInt64)fields.Count) ? fields[(int)info.Ordinal] : "???");
                                                fieldInfoTable.Put("{0:X2}", info.Ordinal);
                                                fieldInfoTable.Put("{0}", info.Storage);
                                                fieldInfoTable.Put("{0:X4}", info.Offset);
                                            }

                                            WriteLine(fieldInfoTable.SummaryView());
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

            }

            // recordCount counts every enumerated record, whether or not it passed the filters.
            int recordCount = totalRows + 1;

            // Output to CSV if requested.
            if (csv != null)
            {
                // FileMode.Create overwrites any existing file. Both writers are disposed before
                // the file length is read below, so the reported size includes all flushed data.
                using (FileStream fs = new FileStream(csv, FileMode.Create))
                {
                    using (StreamWriter sw = new StreamWriter(fs))
                    {
                        table.CsvExport(sw);
                    }
                }
                WriteLine("{0}B written to file '{1}'", new FileInfo(csv).Length, csv);
            }
            else if (!detail)
            {
                Write(table.SummaryView());
            }

            // Shown only when some rows were filtered out: 3 matches out of 40 records prints
            // "Matched rows: 3 / 40".
            if (matchedRows != recordCount)
            {
                WriteLine("Matched rows: {0} / {1}", matchedRows, recordCount);
            }
        }

        /// <summary>
        /// Prints each type given by its vtable address, together with its base type, element type,
        /// token and field names.
        /// </summary>
        public void RunCommand_DumpEEType(string[] arguments)
        {
            ICorDebugProcessNetNativeInternal process = (ICorDebugProcessNetNativeInternal)m_process;

            List<UInt64> eeTypes = new List<UInt64>();

            for (int i = 0; i < arguments.Length; i++)
            {
                string eetypeString = arguments[i];
                try
                {
                    // NumberStyles.HexNumber accepts bare hex digits only, so "7ff6a0001230"
                    // parses but "0x7ff6a0001230" fails. One bad argument aborts the whole command
                    // before anything is printed.
                    UInt64 eetype = UInt64.Parse(eetypeString, NumberStyles.HexNumber);
                    eeTypes.Add(eetype);
                }
                catch (Exception e)
                {
                    throw new CommandException(String.Format("Error parsing hex EEType address '{0}': {1}", eetypeString, e.Message));
                }
            }

            OutputTable table = new OutputTable();
            table.AddColumnPointer("EETYPE", Alignment.Right);
            table.AddColumnString("TYPE_NAME", Alignment.Left);
            table.AddColumnString("BASE_TYPE", Alignment.Left);
            table.AddColumnString("ELEM_TYPE", Alignment.Left);
            table.AddColumnString("TOKEN", Alignment.Left);

            // A type that cannot be created, or whose metadata or token cannot be read, is
            // reported and skipped, and the loop moves on to the next address.
            foreach (UInt64 eetype in eeTypes)
            {
                ICorDebugType type;
                CorMetadataImport metadata;
                int token = 0;

                try
                {
                    type = process.CreateTypeFromVTable(eetype);
                    metadata = type.GetMetadata();
                    token = type.GetToken();
                }
                catch (Exception e)
                {
                    WriteLine("Error creating type from vtable {0}: {1}", FormatAddress(eetype), e.Message);
                    continue;
                }

                string typeName;
                string baseTypeName = null;

                try
                {
                    // Naming failures do not skip the type; the exception message is shown in
                    // place of the name.
                    typeName = type.FormatTypeName();
                }
                catch (Exception e)
                {
                    typeName = e.Message;
                }

                try
                {
                    ICorDebugType baseType;
                    // baseTypeName stays null when GetBase returns no base type, and that null is
                    // what goes into the BASE_TYPE cell.
                    type.GetBase(out baseType);
                    if (baseType != null)
                    {
                        baseTypeName = baseType.FormatTypeName();
                    }
                }
                catch (Exception e)
                {
                    baseTypeName = e.Message;
                }

                // The element type is printed through "{0}", so the cell shows the enum member's
                // name.
                CorElementType elementType; type.GetType(out elementType);

                table.Put(FormatAddress(eetype));
                table.Put(typeName);
                table.Put(baseTypeName);
                table.Put("{0}", elementType);
                table.Put("{0:X8}", token);

                // Each type gets its own detailed view; ClearData empties the table so the next
                // type does not repeat the previous rows.
                Write(table.DetailedView());
                table.ClearData();

                try
                {
                    OutputTable tableFields = new OutputTable();
                    tableFields.AddColumnString("FIELD_NAME", Alignment.Left);

                    // Field names come from metadata using the type token read earlier; any
                    // failure prints the full exception but does not stop the remaining addresses.
                    foreach (int field in metadata.EnumFields(token))
                    {
                        int dataType;
                        string fieldName;
                        FieldAttributes fieldAttributes;
                        byte[] rvaAddress;
                        int fieldElementType;
                        byte[] value;

                        metadata.GetFieldProps(field, out dataType, out fieldName, out fieldAttributes,
                            out rvaAddress, out fieldElementType, out value);

                        tableFields.Put(fieldName);
                    }

                    Write(tableFields.SummaryView());
                }
                catch (Exception e)
                {
                    WriteLine("Error retrieving fields: {0}", e.ToString());
                }
            }
        }

        /// <summary>
        /// Printed for every malformed DumpObj2 call, including an address that parses to 0.
        /// </summary>
        public void PrintDumpObjHelp()
        {
            WriteLine("!DumpObj2 [-nofields] <object address>");
            WriteLine("Dumps non-array objects.");
        }

        /// <summary>
        /// The flag appends a note when the address resolved to a type that is not an array.
        /// </summary>
        public void PrintDumpArrayHelp(bool notAnArray = false)
        {
            WriteLine("!DumpArray2  [range] <object address>");
            WriteLine("Dumps array objects.");
            WriteLine("[range] is optional, but if specified specifies the range of elements to print");
            WriteLine("Examples:   [1,2]        - Print element [1,2]");
            WriteLine("            [1..2,2..4]  - Print elements[1,2],[1,3],[1,4],[2,2],[2,3],[2,4]");
            WriteLine("Printing more than the first 100 elements requires a custom range argument");
            if (notAnArray)
            {
                WriteLine("Specified object is not an array");
            }
        }

        /// <summary>
        /// Only these five element kinds return false. Every other kind, including ELEMENT_TYPE_I,
        /// ELEMENT_TYPE_PTR and ELEMENT_TYPE_GENERICINST, falls to the default and is handled as a
        /// value type.
        /// </summary>
        public bool IsCorElementTypeValueType(CorElementType corElementType)
        {
            // reference types followed by built-in primitive types followed by composite types
            // This list was derived from the CLI layout spec that SOS uses in GetCORElementTypeName
            switch (corElementType)
            {
                case CorElementType.ELEMENT_TYPE_STRING:
                case CorElementType.ELEMENT_TYPE_CLASS:
                case CorElementType.ELEMENT_TYPE_ARRAY:
                case CorElementType.ELEMENT_TYPE_OBJECT:
                case CorElementType.ELEMENT_TYPE_SZARRAY:
                    return false;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Reads a string object whose layout is one pointer, then a 4-byte length, then UTF-16
        /// characters. For a 64-bit string at 0x1000 holding "hi", the length 2 is read at 0x1008
        /// and 4 bytes of characters at 0x100C; on 32-bit the offsets are 4 and 8. No terminator is
        /// needed, because the length bounds the read.
        /// </summary>
        public string ReadStringObject(ulong objectAddress)
        {
            var stringLength = ReadUInt32FromProcess(objectAddress + (m_isDebuggee64Bit ? (ulong)8 : (ulong)4));
            var charArray = ReadCharArrayFromProcess(objectAddress + (m_isDebuggee64Bit ? (ulong)12 : (ulong)8), stringLength);

            return new string(charArray);
        }

        /// <summary>
        /// Appends one six-cell row per field of typeId: offset, name, value, type, value-type flag
        /// and address. A string field with readable contents adds a second six-cell row, and an
        /// embedded struct adds its own rows through recursion. baseAddress stays the start of the
        /// outer object while excessOffset accumulates, so every offset printed is relative to that
        /// start.
        /// </summary>
        public void PrintObjectContents(OutputTable table, COR_TYPEID typeId, ulong baseAddress, ulong excessOffset, string namePrefix)
        {
            COR_TYPE_LAYOUT layout;
            ((ICorDebugProcess5)m_process).GetTypeLayout(typeId, out layout);
            int numRequiredFields;
            ((ICorDebugProcess5)m_process).GetTypeFields(typeId, 0, null, out numRequiredFields);

            // Uses the two-call pattern: the first call only returns the count, and a type with no
            // fields adds no rows.
            if (numRequiredFields != 0)
            {
                var fieldLayouts = new COR_FIELD[numRequiredFields];
                ((ICorDebugProcess5)m_process).GetTypeFields(typeId, numRequiredFields, fieldLayouts, out numRequiredFields);

                ICorDebugType corDebugType;
                ((ICorDebugProcess5)m_process).GetTypeForTypeID(typeId, out corDebugType);
                var metadata = corDebugType.GetMetadata();

                foreach (var layoutField in fieldLayouts)
                {
                    // Checked arithmetic means an overflowing offset throws OverflowException out
                    // of the method, because this happens outside the per-field try. Example: a
                    // field offset of 0x10 plus an excessOffset of 8 gives 0x18, printed as "18".
                    var thisExcessOffset = checked((ulong)layoutField.offset + excessOffset);
                    var fieldAddress = checked(baseAddress + thisExcessOffset);
                    var issueVt = false;
                    var issueString = false;
                    table.Put(thisExcessOffset.ToString("X"));
                    try
                    {
                        int dataType;
                        string fieldName;
                        FieldAttributes fieldAttributes;
                        byte[] rvaAddress;
                        int elementType;
                        byte[] value;

                        metadata.GetFieldProps(layoutField.token, out dataType, out fieldName, out fieldAttributes,
                            out rvaAddress, out elementType, out value);

                        // namePrefix carries the tree-drawing characters for nested value-type
                        // fields, so the name cell shows the nesting depth.
                        table.Put(namePrefix + fieldName);
                    }
                    catch
                    {
                        // A failed metadata lookup still fills the name cell, keeping the row at
                        // six cells.
                        table.Put(namePrefix + "NO NAME");
                    }

                    // Records whether the value cell was already written, so the outer catch adds
                    // "NO VALUE" only when it is still missing.
                    var printedValue = false;
                    try
                    {
                        ICorDebugType corDebugFieldType;
                        ((ICorDebugProcess5)m_process).GetTypeForTypeID(layoutField.id, out corDebugFieldType);
                        string fieldTypeName = corDebugFieldType.FormatTypeName();
                        var isValueType = IsCorElementTypeValueType(layoutField.fieldType);
                        try
                        {
                            // For a reference field the cell shows the pointer stored in the
                            // field, not the target object; strings are flagged so their text is
                            // printed on a row of its own after this one.
                            if (!isValueType)
                            {
                                table.Put(FormatAddress(ReadAddressFromProcess(fieldAddress)));
                                if (layoutField.fieldType == CorElementType.ELEMENT_TYPE_STRING)
                                {
                                    issueString = true;
                                }
                            }
                            else
                            {
                                switch (layoutField.fieldType)
                                {
                                    case CorElementType.ELEMENT_TYPE_BOOLEAN:
                                        // A boolean is read as one byte, and any nonzero value
                                        // prints as True.
                                        table.Put((ReadByteFromProcess(fieldAddress) != 0).ToString());
                                        break;
                                    case CorElementType.ELEMENT_TYPE_I1:
                                        table.Put(ReadSByteFromProcess(fieldAddress).ToString());
                                        break;
                                    case CorElementType.ELEMENT_TYPE_I2:
                                        table.Put(ReadInt16FromProcess(fieldAddress).ToString());
                                        break;
                                    case CorElementType.ELEMENT_TYPE_I4:
                                        table.Put(ReadInt32FromProcess(fieldAddress).ToString());
                                        break;
                                    case CorElementType.ELEMENT_TYPE_I8:
                                        table.Put(ReadInt64FromProcess(fieldAddress).ToString());
                                        break;
                                    case CorElementType.ELEMENT_TYPE_U1:
                                        table.Put(ReadByteFromProcess(fieldAddress).ToString());
                                        break;
                                    case CorElementType.ELEMENT_TYPE_U2:
                                        table.Put(ReadUInt16FromProcess(fieldAddress).ToString());
                                        break;
                                    case CorElementType.ELEMENT_TYPE_U4:
                                        table.Put(ReadUInt32FromProcess(fieldAddress).ToString());
                                        break;
                                    case CorElementType.ELEMENT_TYPE_U8:
                                        table.Put(ReadUInt64FromProcess(fieldAddress).ToString());
                                        break;
                                    case CorElementType.ELEMENT_TYPE_R4:
                                        table.Put(ReadFloatFromProcess(fieldAddress).ToString());
                                        break;
                                    case CorElementType.ELEMENT_TYPE_R8:
                                        table.Put(ReadDoubleFromProcess(fieldAddress).ToString());
                                        break;
                                    case CorElementType.ELEMENT_TYPE_I:
                                    case CorElementType.ELEMENT_TYPE_U:
                                        table.Put(FormatAddress(ReadAddressFromProcess(fieldAddress)));
                                        break;
                                    // A struct field shows a placeholder here, and its own fields
                                    // are printed as nested rows once this row is complete.
                                    case CorElementType.ELEMENT_TYPE_VALUETYPE:
                                        table.Put("VALUETYPE");
                                        issueVt = true;
                                        break;
                                    default:
                                        // No value to show, but the empty cell keeps the row at six cells.
                                        table.Put("");
                                        break;
                                }
                            }
                            printedValue = true;
                        }
                        catch
                        {
                            // A failed memory read still fills the value cell, so the type, flag
                            // and address cells that follow stay in their columns.
                            table.Put("NO VALUE");
                            printedValue = true;
                        }

                        // These three cells complete the field's row; they must be written before
                        // any nested or string row begins, because the table fills its cells in
                        // order.
                        table.Put(fieldTypeName);
                        table.Put(isValueType ? "1" : "0");
                        table.Put(FormatAddress(fieldAddress));
                        if (issueVt)
                        {
                            try
                            {
                                // The prefix grows by one level per recursion: "" becomes "├", and
                                // "├" becomes "│├". The nested call passes thisExcessOffset, so a
                                // struct at offset 0x8 places its inner fields at their own
                                // offsets plus 0x8.
                                string newPrefix = new string('│', namePrefix.Length) + "├";
                                PrintObjectContents(table, layoutField.id, baseAddress, thisExcessOffset, newPrefix);
                            }
                            catch
                            {
                                // Ignore
                            }
                        }

                        if (issueString)
                        {
                            try
                            {
                                var stringObjectAddr = ReadAddressFromProcess(fieldAddress);
                                // A null string reference produces no extra row.
                                if (stringObjectAddr != 0)
                                {
                                    var outStr = ReadStringObject(stringObjectAddr);
                                    // Strings longer than 32 characters are cut to 29 characters
                                    // plus a closing quote and "...", so a 40-character string
                                    // shows as 34 characters. A string of exactly 32 characters is
                                    // shown whole in quotes.
                                    if (outStr.Length > 32)
                                    {
                                        outStr = '"' + outStr.Substring(0, 29) + "\"...";
                                    }
                                    else
                                    {
                                        outStr = '"' + outStr + '"';
                                    }
                                    // The quoted text goes in the third cell, under the Value
                                    // column, and five empty cells pad the extra row to six.
                                    table.Put("");
                                    table.Put("");
                                    table.Put(outStr);
                                    table.Put("");
                                    table.Put("");
                                    table.Put("");
                                }
                            }
                            catch
                            {
                                // Ignore
                            }
                        }
                    }
                    catch
                    {
                        // Reached when the field's type cannot be resolved or named; the
                        // placeholders fill the remaining cells so the row still has six.
                        if (!printedValue)
                        {
                            table.Put("NO VALUE");
                        }

                        table.Put("NO TYPE");
                        table.Put("NO VT");
                        table.Put("NO ADDRESS");
                    }
                }
            }
        }

        /// <summary>
        /// Accepts either an address alone or "-nofields" followed by an address; every other shape
        /// prints help. Failures to resolve the type through ICorDebugProcess5 are not caught here
        /// and reach RunCommand's handler.
        /// </summary>
        public void RunCommand_DumpObj(string[] arguments)
        {

            if (arguments.Length == 0 || arguments.Length > 2)
            {
                PrintDumpObjHelp();
                return;
            }

            // default to pretty printing.
            bool noFields = false;
            string hexAddressString;
            // if they specified nofields, change where the hexAddressString is

            if (StringComparer.InvariantCultureIgnoreCase.Compare(arguments[0], "-nofields") == 0)
            {
                noFields = true;
                if (arguments.Length != 2)
                {
                    PrintDumpObjHelp();
                    return;
                }
                hexAddressString = arguments[1];
            }
            else
            {
                if (arguments.Length != 1)
                {
                    PrintDumpObjHelp();
                    return;
                }
                hexAddressString = arguments[0];
            }

            // An unparsable address is mapped to 0, so both an unparsable address and a literal 0
            // print help.
            var objectAddress = AddressFromString(hexAddressString) ?? 0;

            if (objectAddress == 0)
            {
                PrintDumpObjHelp();
                return;
            }

            COR_TYPEID typeId;
            COR_TYPE_LAYOUT layout;
            ICorDebugType type;
            ((ICorDebugProcess5)m_process).GetTypeID(objectAddress, out typeId);
            ((ICorDebugProcess5)m_process).GetTypeLayout(typeId, out layout);
            ((ICorDebugProcess5)m_process).GetTypeForTypeID(typeId, out type);

            WriteLine("Name:        {0}", type.FormatTypeName());
            // The EEType line is the first pointer-sized value at the object address, read
            // directly from memory.
            WriteLine("EEType:      {0}", FormatAddress(ReadAddressFromProcess(objectAddress)));
            CorElementType corType;
            type.GetType(out corType);
            // Strings print their contents and return before size and fields, so -nofields has no
            // effect on them.
            if (corType == CorElementType.ELEMENT_TYPE_STRING)
            {
                var stringVal = ReadStringObject(objectAddress);
                // The string is written raw, so an embedded NUL may cut off or hide part of the
                // visible output; the flag makes that visible.
                if (stringVal.Contains("\0"))
                {
                    WriteLine("CONTAINS EMBEDDED NULL");
                }
                WriteLine("String:      \"{0}\"", stringVal);
                return;
            }

            // objectSize must be read before the parent walk below, because that walk reuses and
            // overwrites layout. The size prints as decimal and hex, for example "24(0x18)".
            var typeSize = layout.objectSize;
            WriteLine("Size:        {0}(0x{1:X}) bytes", typeSize, typeSize);

            if (!noFields)
            {
                WriteLine("Fields:");

                OutputTable table = new OutputTable();
                table.AddColumnInt("Offset", Alignment.Right);
                table.AddColumnString("Name", Alignment.Left);
                table.AddColumnPointer("Value", Alignment.Right);
                table.AddColumnString("Type", Alignment.Left);
                table.AddColumnInt("VT", Alignment.Right);
                table.AddColumnPointer("Address", Alignment.Right);

                // Walks from the object's type up through parentID until a type ID whose two
                // tokens are both 0. For Derived : Base : Object the list is [Derived, Base,
                // Object]; the reverse makes base-class fields print first.
                var layoutWalkCorId = typeId;
                List<COR_TYPEID> metadataStack = new List<COR_TYPEID>();
                while (layoutWalkCorId.token1 != 0 || layoutWalkCorId.token2 != 0)
                {
                    metadataStack.Add(layoutWalkCorId);
                    ((ICorDebugProcess5)m_process).GetTypeLayout(layoutWalkCorId, out layout);
                    layoutWalkCorId = layout.parentID;
                }

                metadataStack.Reverse();

                foreach (var corDebugTypeId in metadataStack)
                {
                    ulong excessOffset = 0;
                    ((ICorDebugProcess5)m_process).GetTypeLayout(corDebugTypeId, out layout);
                    // For a value-type layout the field offsets are shifted by one pointer (8 or 4
                    // bytes), so the fields of a boxed value are read past the object's leading
                    // type pointer.
                    if (IsCorElementTypeValueType(layout.type))
                    {
                        excessOffset = m_isDebuggee64Bit ? (ulong)8 : (ulong)4; // MethodTable
                    }
                    PrintObjectContents(table, corDebugTypeId, objectAddress, excessOffset, "");
                }

                Write(table.SummaryView());
            }
        }

        /// <summary>
        /// Describes one dimension of an array as a lower bound and an element count, used both for
        /// the array's real bounds and for a requested print range.
        /// </summary>
        struct RankInfo
        {
            public RankInfo(Int64 loBound, UInt64 length)
            {
                LoBound = loBound;
                Length = length;
            }

            public Int64 LoBound { get; private set; }
            /// <summary>
            /// Inclusive upper bound: a lower bound of 1 with length 3 gives 3, and length 0 gives
            /// LoBound - 1. The checked block makes a length above Int64.MaxValue throw
            /// OverflowException.
            /// </summary>
            public Int64 HiBound { get { return checked(LoBound + (Int64)Length - 1); } }
            public UInt64 Length { get; private set; }
        }

        // If the first factors isn't null, it is expected that it is exactly rankData.Count .
        private UInt64[] GenerateIndicesFromIndex(UInt64 index, List<RankInfo> rankData, ref List<UInt64> factors)
        {
            if (factors == null)
            {
                factors = new List<UInt64>(rankData.Count);
                UInt64 lastFactor = 1;
                // Builds the factors from the last rank backwards, starting at 1 and multiplying
                // by each rank's length; the reverse then puts the largest factor first.
                for (var i = rankData.Count - 1; i >= 0; i--)
                {
                    factors.Add(lastFactor);
                    lastFactor *= rankData[i].Length;
                }
                factors.Reverse();
            }

            UInt64[] indices = new UInt64[rankData.Count];
            UInt64 remainderCalculator = index;

            for (var i = 0; i < indices.Length; i++)
            {
                indices[i] = remainderCalculator / factors[i];
                remainderCalculator %= factors[i];
            }

            return indices;
        }

        /// <summary>
        /// Converts each offset to a real index by adding its rank's lower bound, then keeps the
        /// element only if that index lies inclusively within the requested range for every rank.
        /// With a lower bound of 1, offset 2 becomes index 3, which a request of 1..2 rejects.
        /// bounds must have at least as many entries as indices.
        /// </summary>
        private bool CheckIfIndicesInBoundsToEmit(UInt64[] indices, List<RankInfo> rankData, List<RankInfo> bounds)
        {
            for (var i = 0; i < indices.Length; i++)
            {
                var realLo = rankData[i].LoBound + (Int64)indices[i];
                if (bounds[i].LoBound > realLo)
                {
                    return false;
                }
                if (bounds[i].HiBound < realLo)
                {
                    return false;
                }
            }
            return true;
        }

        // Assumes the data is correct.
        private string GenerateArrayIndexString(UInt64[] indices, List<RankInfo> rankData)
        {
            var sb = new StringBuilder();
            sb.Append("[");
            bool first = true;
            for (var i = 0; i < indices.Length; i++)
            {
                if (first)
                {
                    first = false;
                }
                else
                {
                    sb.Append(",");
                }
                sb.Append(rankData[i].LoBound + (Int64)indices[i]);
            }
            sb.Append("]");
            return sb.ToString();
        }

        // Parses range. Needs to be [<positive or negative integer>,...] - ex: [-0, 3, 4]
        private static bool TryParseRange(string rangeSpecified, out List<RankInfo> ranges)
        {
            ranges = new List<RankInfo>();
            if (!rangeSpecified.StartsWith("["))
            {
                return false;
            }
            if (!rangeSpecified.EndsWith("]"))
            {
                return false;
            }
            rangeSpecified = rangeSpecified.Substring(1, rangeSpecified.Length - 2);
            var elements = rangeSpecified.Split(',');

            for (var i = 0; i < elements.Length; i++)
            {
                var idx = elements[i].IndexOf("..");
                if (idx != -1)
                {
                    var lo = elements[i].Substring(0, idx);
                    Int64 loParsed;
                    var hi = elements[i].Substring(idx + 2);
                    if (!Int64.TryParse(lo, out loParsed))
                    {
                        return false;
                    }
                    Int64 hiParsed;
                    if (!Int64.TryParse(hi, out hiParsed))
                    {
                        return false;
                    }
                    // A reversed range such as 5..3 makes hi - lo + 1 equal to -1, and the checked
                    // cast throws OverflowException instead of returning false; 4..3 gives a
                    // length of 0.
                    ranges.Add(new RankInfo(loParsed, checked((UInt64)(hiParsed - loParsed + 1))));
                }
                else
                {
                    Int64 single;
                    if (!Int64.TryParse(elements[i], out single))
                    {
                        return false;
                    }
                    ranges.Add(new RankInfo(single, 1));
                }
            }
            return true;
        }

        /// <summary>
        /// Arguments may come in any order. The first bracketed argument is the range, and a second
        /// range prints help; the first other argument is the address, and any later non-range
        /// arguments are not used.
        /// </summary>
        public void RunCommand_DumpArray(string[] arguments)
        {
            // Can supply a range in the form of [1..4,3] in no specific order, one address, or an address and an explicit range
            if (arguments.Length == 0)
            {
                PrintDumpArrayHelp();
                return;
            }
            string hexAddressString = null;
            List<RankInfo> rangeInfo = null;

            for (int i = 0; i < arguments.Length; i++)
            {
                List<RankInfo> parsedInfo;
                if (TryParseRange(arguments[i], out parsedInfo))
                {
                    if (rangeInfo != null)
                    {
                        // Second range specified. Not allowed.
                        PrintDumpArrayHelp();
                        return;
                    }

                    rangeInfo = parsedInfo;
                }
                else if (hexAddressString == null)
                {
                    hexAddressString = arguments[i];
                }
            }

            if (hexAddressString == null)
            {
                // No address means abort
                PrintDumpArrayHelp();
                return;
            }

            var objectAddress = AddressFromString(hexAddressString) ?? 0;

            if (objectAddress == 0)
            {
                PrintDumpArrayHelp();
                return;
            }

            COR_TYPEID typeId;
            COR_TYPE_LAYOUT layout;

            ((ICorDebugProcess5)m_process).GetTypeID(objectAddress, out typeId);
            ((ICorDebugProcess5)m_process).GetTypeLayout(typeId, out layout);

            // Only single-dimension (SZARRAY) and general (ARRAY) layouts continue; any other
            // object prints help with the "not an array" note.
            if (layout.type != CorElementType.ELEMENT_TYPE_ARRAY && layout.type != CorElementType.ELEMENT_TYPE_SZARRAY)
            {
                PrintDumpArrayHelp(true);
                return;
            }

            COR_ARRAY_LAYOUT arrayLayout;
            ((ICorDebugProcess5)m_process).GetArrayLayout(typeId, out arrayLayout);

            int supposedFirstElementOffset;
            if (m_isDebuggee64Bit)
            {
                supposedFirstElementOffset = 16; // methodTable and SyncBlock
            }
            else
            {
                supposedFirstElementOffset = 8; // methodTable and SyncBlock
            }
            // The "+ supposedFirstElementOffset" check here is to examine this object pre-dump of the topmost array, if it is indeed
            // multidimensional. We do want to dump both ranges and the topmost array type, but just the contained elements for the pre-dumped array.
            bool multiDimensionalTopLevelReference = arrayLayout.numRanks > 1 && arrayLayout.firstElementOffset == supposedFirstElementOffset;
            var topLevelReferenceStart = objectAddress;
            if (multiDimensionalTopLevelReference)
            {
                // From here on, element and count reads use the address read from this slot, while
                // the EEType line and the rank data are still read from topLevelReferenceStart.
                // The lambdas below capture objectAddress as a variable, so they see this new
                // value.
                objectAddress = ReadAddressFromProcess(objectAddress + (uint)supposedFirstElementOffset);
            }

            ICorDebugType arrayType, elementType;
            ((ICorDebugProcess5)m_process).GetTypeForTypeID(typeId, out arrayType);
            ((ICorDebugProcess5)m_process).GetTypeForTypeID(arrayLayout.componentID, out elementType);
            // The element count is read at pointer width: 4 bytes on a 32-bit debuggee and 8 on a
            // 64-bit one.
            var numElements = ReadAddressFromProcess(checked(objectAddress + (ulong)(arrayLayout.countOffset)));

            WriteLine("Name:        {0}", arrayType.FormatTypeName());
            WriteLine("EEType:      {0}", FormatAddress(ReadAddressFromProcess(topLevelReferenceStart)));
            // Size is the header plus the elements: a first-element offset of 16 and 10 elements
            // of 4 bytes give 56.
            WriteLine("Size:        {0}", (ulong)arrayLayout.firstElementOffset + (numElements * (ulong)(arrayLayout.elementSize)));
            var multidimensionalString = "";
            if (arrayLayout.numRanks > 1)
            {
                multidimensionalString = $"Rank {arrayLayout.numRanks}, ";
            }
            var elementTypeName = elementType.FormatTypeName();
            WriteLine("Array:       {0}Number of elements {1}, Type {2}",
                multidimensionalString, numElements, elementTypeName);

            List<RankInfo> boundsInfo = new List<RankInfo>();
            // A single-rank array gets bounds 0..count-1. Multi-rank arrays store every rank's
            // 4-byte length first and then every lower bound; with two ranks and a rankOffset of
            // 16, the lengths sit at 16 and 20 and the lower bounds at 24 and 28.
            if (arrayLayout.numRanks < 2)
            {
                boundsInfo.Add(new RankInfo(0, numElements));
            }
            else
            {
                for (var i = 0; i < arrayLayout.numRanks; ++i)
                {
                    Int32 lo = 0;
                    // In the top-level-reference case the lower bounds are not read, and every
                    // rank starts at 0.
                    if (!multiDimensionalTopLevelReference)
                    {
                        lo = ReadInt32FromProcess(checked(topLevelReferenceStart + (ulong)(arrayLayout.rankOffset + (arrayLayout.numRanks + i) * 4)));
                    }
                    var length = ReadInt32FromProcess(checked(topLevelReferenceStart + (ulong)(arrayLayout.rankOffset + (i * 4))));
                    // A negative length read from memory makes the checked cast to UInt64 throw
                    // OverflowException.
                    boundsInfo.Add(new RankInfo(lo, checked((UInt64)length)));
                }
            }

            var boundsPrint = new StringBuilder();
            boundsPrint.Append("[");
            var first = true;
            foreach (var bound in boundsInfo)
            {
                if (!first)
                {
                    boundsPrint.Append(",");
                }
                else
                {
                    first = false;
                }
                // Each rank prints as lo..hi, so a 3x4 array shows "[0..2,0..3]".
                boundsPrint.AppendFormat("{0}..{1}", bound.LoBound, bound.HiBound);
            }
            boundsPrint.Append("]");
            WriteLine("Bounds:       {0}", boundsPrint);
            WriteLine("");


            // A range must give exactly one part per rank; a mismatch prints a message and help,
            // and no elements are printed.
            if (rangeInfo != null && rangeInfo.Count != boundsInfo.Count)
            {
                WriteLine("Invalid bounds specified");
                PrintDumpArrayHelp();
                return;
            }


            OutputTable table = new OutputTable();
            Action<UInt64, UInt64[]> perElementFunction;
            // Struct elements use the same six columns as PrintObjectContents, so each element's
            // summary row is followed directly by its field rows.
            if (arrayLayout.componentType == CorElementType.ELEMENT_TYPE_VALUETYPE)
            {
                table.AddColumnInt("Index/Offset", Alignment.Right);
                table.AddColumnString("Name", Alignment.Left);
                table.AddColumnPointer("Value", Alignment.Right);
                table.AddColumnString("Type", Alignment.Left);
                table.AddColumnInt("VT", Alignment.Right);
                table.AddColumnPointer("Address", Alignment.Right);
                perElementFunction = (arrayIndex, indices) =>
                {
                    // Element address = array address + index * element size + first-element
                    // offset; index 2 with 8-byte elements and offset 16 gives address + 0x20.
                    var elementAddress = checked(objectAddress + (arrayIndex * (ulong)arrayLayout.elementSize) + (ulong)arrayLayout.firstElementOffset);
                    table.Put(GenerateArrayIndexString(indices, boundsInfo));
                    table.Put("");
                    table.Put("VALUETYPE");
                    table.Put(elementTypeName);
                    table.Put("1");
                    table.Put(FormatAddress(elementAddress));
                    // The struct's fields are printed at the element's own offset from the array
                    // start, so their Offset cells read from the start of the array.
                    PrintObjectContents(table, arrayLayout.componentID, objectAddress,
                        checked(arrayIndex* (ulong)arrayLayout.elementSize + (ulong)arrayLayout.firstElementOffset), "");
                };
            }
            else
            {
                // The reader is chosen once per array, outside the per-element loop. References,
                // native ints and function pointers print as pointer-sized hex; unsupported
                // element kinds print a fixed text.
                Func<UInt64, string> elementReader;
                switch (arrayLayout.componentType)
                {
                    case CorElementType.ELEMENT_TYPE_STRING:
                    case CorElementType.ELEMENT_TYPE_CLASS:
                    case CorElementType.ELEMENT_TYPE_ARRAY:
                    case CorElementType.ELEMENT_TYPE_I:
                    case CorElementType.ELEMENT_TYPE_U:
                    case CorElementType.ELEMENT_TYPE_FNPTR:
                    case CorElementType.ELEMENT_TYPE_OBJECT:
                    case CorElementType.ELEMENT_TYPE_SZARRAY:
                        elementReader = (address) => FormatAddress(ReadAddressFromProcess(address));
                        break;
                    case CorElementType.ELEMENT_TYPE_BOOLEAN:
                        elementReader = (address) => (ReadByteFromProcess(address) != 0).ToString();
                        break;
                    case CorElementType.ELEMENT_TYPE_CHAR:
                        elementReader = (address) => ReadCharFromProcess(address).ToString();
                        break;
                    case CorElementType.ELEMENT_TYPE_I1:
                        elementReader = (address) => ReadSByteFromProcess(address).ToString();
                        break;
                    case CorElementType.ELEMENT_TYPE_I2:
                        elementReader = (address) => ReadInt16FromProcess(address).ToString();
                        break;
                    case CorElementType.ELEMENT_TYPE_I4:
                        elementReader = (address) => ReadInt32FromProcess(address).ToString();
                        break;
                    case CorElementType.ELEMENT_TYPE_I8:
                        elementReader = (address) => ReadInt64FromProcess(address).ToString();
                        break;
                    case CorElementType.ELEMENT_TYPE_U1:
                        elementReader = (address) => ReadByteFromProcess(address).ToString();
                        break;
                    case CorElementType.ELEMENT_TYPE_U2:
                        elementReader = (address) => ReadUInt16FromProcess(address).ToString();
                        break;
                    case CorElementType.ELEMENT_TYPE_U4:
                        elementReader = (address) => ReadUInt32FromProcess(address).ToString();
                        break;
                    case CorElementType.ELEMENT_TYPE_U8:
                        elementReader = (address) => ReadUInt64FromProcess(address).ToString();
                        break;
                    case CorElementType.ELEMENT_TYPE_R4:
                        elementReader = (address) => ReadFloatFromProcess(address).ToString();
                        break;
                    case CorElementType.ELEMENT_TYPE_R8:
                        elementReader = (address) => ReadDoubleFromProcess(address).ToString();
                        break;
                    default:
                        elementReader = (address) => "NotSupportedElementType";
                        break;
                }
                table.AddColumnInt("Index", Alignment.Right);
                table.AddColumnPointer("Value", Alignment.Right);
                table.AddColumnPointer("Address", Alignment.Right);

                perElementFunction = (arrayIndex, indices) =>
                {
                    // Same element address rule as the struct case; the reader's result fills the
                    // Value cell.
                    var elementAddress = checked(objectAddress + (arrayIndex * (ulong)arrayLayout.elementSize) + (ulong)arrayLayout.firstElementOffset);
                    table.Put(GenerateArrayIndexString(indices, boundsInfo));
                    try
                    {
                        table.Put(elementReader(elementAddress));
                    }
                    catch
                    {
                        // A failed read fills the Value cell with "AV", so the address cell still
                        // lands in its column and later elements still print.
                        table.Put("AV");
                    }
                    table.Put(FormatAddress(elementAddress));
                };
            }

            PrintArray(table, objectAddress, numElements, boundsInfo, rangeInfo, perElementFunction);
        }

        /// <summary>
        /// Collects rows for the chosen elements and prints the table once at the end. Without a
        /// range it stops after the first 100 elements; with a range it visits every element, with
        /// no cap, and prints only those inside the range.
        /// </summary>
        private void PrintArray(OutputTable table, ulong objectAddress, ulong count, List<RankInfo> boundsInfo,
                                List<RankInfo> rangeToPrint, Action<UInt64, UInt64[]> perElementFunction)
        {
            bool died = false;

            List<UInt64> factors = null;
            UInt64 dieAtCount = 100;

            if (rangeToPrint == null)
            {
                // An array of 250 elements with no range prints indices 0 to 99, then the
                // truncation note.
                for (ulong arrayIndex = 0; arrayIndex < count; arrayIndex++)
                {
                    if (arrayIndex >= dieAtCount)
                    {
                        died = true;
                        break;
                    }

                    UInt64[] indices = GenerateIndicesFromIndex(arrayIndex, boundsInfo, ref factors);

                    perElementFunction(arrayIndex, indices);
                }
            }
            else
            {
                for (ulong arrayIndex = 0; arrayIndex < count; arrayIndex++)
                {
                    // The whole array is scanned even when the range is small, so the time taken
                    // grows with the element count, not with the size of the range.
                    UInt64[] indices = GenerateIndicesFromIndex(arrayIndex, boundsInfo, ref factors);
                    if (CheckIfIndicesInBoundsToEmit(indices, boundsInfo, rangeToPrint))
                    {
                        perElementFunction(arrayIndex, indices);
                    }
                }
            }
            Write(table.SummaryView());
            // Set only when the unranged loop hit the cap; ranged output never prints this note.
            if (died)
            {
                WriteLine("More than {0} elements in array. Use custom bounds to print array.", dieAtCount);
            }
        }
        #endregion

    }
}
