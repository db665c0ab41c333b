/*
 * Drives the command host end to end: each test feeds command lines through Host.Run against a
 * JSON target placed beside the test binary and compares the printed text. Expected strings use
 * "\n" because Run normalizes line endings. The tests cover dynamic-type listing and filtering,
 * EEType descriptions, object and array dumps, error and help text, and four-byte pointers on a
 * 32-bit target. The last test checks address parsing directly on a CommandProvider built through
 * its factory.
 */
using System;
using System.IO;
using System.Linq;
using Example;
using Xunit;

namespace CommandProvider.Tests
{
    public class CommandTests
    {
        /// <summary>
        /// The target path is resolved against AppContext.BaseDirectory, so results do not depend
        /// on the working directory; input may hold several commands separated by "\n", each run in
        /// turn into the same output.
        /// </summary>
        static string Run(string input, string targetFile = "sample-target.json")
        {
            var output = new StringWriter();
            Host.Run(Path.Combine(AppContext.BaseDirectory, targetFile), new StringReader(input), output);
            return output.ToString().Replace(Environment.NewLine, "\n");
        }

        [Fact]
        public void DumpDynamicTypesFiltersByTypeNameAndPrintsDetail()
        {
            // The filter is given in lower case yet matches the List<System.Int32> row, so the
            // expected output requires the match to ignore case; the footer reports one matched
            // row out of two records.
            var filtered = Run("dumpdynamictypes ?TYPENAME~list");
            Assert.Contains(" 0000 | 00007FF000002300 | 00000000 | 0000000000000000 | System.Collections.Generic.List<System.Int32>\n", filtered);
            Assert.DoesNotContain("Sample.Point[]", filtered);
            Assert.EndsWith("Matched rows: 1 / 2\n", filtered);

            // A leading "!" is accepted, and without a filter no "Matched rows" footer is printed.
            var detail = Run("!dumpdynamictypes -detail");
            Assert.Contains(" ADDRESS: 00007FF000900000\n    SIZE: 30\n", detail);
            Assert.Contains("_items |      00 | 0       |   0008\n", detail);
            Assert.Contains("_size  |      01 | 0       |   0010\n", detail);
            Assert.Contains("   TOKEN: 02000020\n  MODULE: 00007FF000000000\nTYPENAME: Sample.Point[]\n", detail);
            Assert.DoesNotContain("Matched rows", detail);
        }

        [Fact]
        public void DumpEETypeDescribesKnownTypesAndReportsUnknownOnes()
        {
            // The address is given in lower case but printed as 16 upper-case hex digits. The
            // unknown second address is reported after the first type is printed, so one bad
            // argument does not stop the rest. Only Filled, Radius, Id and Center are listed,
            // while dumpobj2 also shows Name and Sides, so this command lists a type's own fields
            // without its base type's.
            var output = Run("dumpeetype 00007ff000002200 00007ff000009999");
            Assert.StartsWith(
                "---------\n" +
                "   EETYPE: 00007FF000002200\n" +
                "TYPE_NAME: Sample.Circle\n" +
                "BASE_TYPE: Sample.Shape\n" +
                "ELEM_TYPE: ELEMENT_TYPE_CLASS\n" +
                "    TOKEN: 02000012\n" +
                "----------\nFIELD_NAME\n----------\nFilled\nRadius\nId\nCenter\n\n", output);
            Assert.EndsWith("Error creating type from vtable 00007FF000009999: No type has EEType 7FF000009999\n", output);
        }

        [Fact]
        public void DumpObjPrintsBaseFieldsFirstWithNestedStructsAndStringPreviews()
        {
            // Base-type fields (Name, Sides) come before Circle's own. Each address is the object
            // plus the hex offset, e.g. 0x2001000 + 0x8 = 0x2001008. The string preview is cut to
            // 29 characters plus "..." on a continuation row. The struct Center at 0x28 is
            // expanded in place with X at 0x28 and Y at 0x2C.
            var output = Run("dumpobj2 0x2001000");
            Assert.StartsWith("Name:        Sample.Circle\nEEType:      00007FF000002200\nSize:        48(0x30) bytes\nFields:\n", output);
            Assert.Contains(
                "     8 | Name   |                   0000000002002000 | System.String  |  0 | 0000000002001008\n" +
                "       |        | \"A circle drawn around the ori\"... |                |    |                 \n" +
                "    10 | Sides  |                                  1 | System.Int32   |  1 | 0000000002001010\n" +
                "    14 | Filled |                               True | System.Boolean |  1 | 0000000002001014\n" +
                "    18 | Radius |                                2.5 | System.Double  |  1 | 0000000002001018\n" +
                "    20 | Id     |                         9000000000 | System.Int64   |  1 | 0000000002001020\n" +
                "    28 | Center |                          VALUETYPE | Sample.Point   |  1 | 0000000002001028\n" +
                "    28 | ├X     |                                  3 | System.Int32   |  1 | 0000000002001028\n" +
                "    2C | ├Y     |                                 -4 | System.Int32   |  1 | 000000000200102C\n", output);

            // The flag is matched regardless of case, the address works without "0x", and only the
            // three header lines remain.
            Assert.Equal("Name:        Sample.Circle\nEEType:      00007FF000002200\nSize:        48(0x30) bytes\n", Run("dumpobj2 -NoFields 2001000"));
        }

        [Fact]
        public void DumpArrayPrintsElementsAndARange()
        {
            // Only the first 100 of 120 elements are printed. [99] at 0x200329C minus 99 * 4 =
            // 0x18C gives 0x2003110, so the first element sits 0x10 past the object.
            var output = Run("dumparray2 0x2003100");
            Assert.Contains("Array:       Number of elements 120, Type System.Int32\nBounds:       [0..119]\n", output);
            var rows = output.Split('\n').Where(line => line.TrimStart().StartsWith("[")).ToArray();
            Assert.Equal(100, rows.Length);
            Assert.Equal(" [99] |    99 | 000000000200329C", rows.Last());
            Assert.EndsWith("\nMore than 100 elements in array. Use custom bounds to print array.\n", output);

            // Bounds [1..2,0..2] give three elements per row, so [2,0] is flat index (2-1)*3+0 = 3
            // at 0x200502C; that places the first element at 0x2005020, and [2,1] follows four
            // bytes later.
            var range = Run("dumparray2 [2,0..1] 0x2005000");
            Assert.Contains("Size:        56\nArray:       Rank 2, Number of elements 6, Type System.Int32\nBounds:       [1..2,0..2]\n", range);
            Assert.EndsWith(
                "--------------------------------\n" +
                "[2,0] |    21 | 000000000200502C\n" +
                "[2,1] |    22 | 0000000002005030\n\n", range);
        }

        [Fact]
        public void ErrorsAreReportedWithTheCommandAndItsArguments()
        {
            // An unknown command prints only its name, with no argument context.
            Assert.Equal("Unknown command: dumpstack\n", Run("dumpstack -all"));

            Assert.Equal(
                "Argument '-csv' missing value (csv file name)\n" +
                "  - Command   [dumpdynamictypes]\n" +
                "  - Arguments [-v -csv]\n", Run("dumpdynamictypes -v -csv"));

            // 0x10 lies in no memory block, so the type lookup throws; the exception type and
            // message are printed, followed by the command and its arguments.
            var failure = Run("dumpobj2 0x10");
            Assert.StartsWith("System.ArgumentException: Cannot read memory at 10\n", failure);
            Assert.EndsWith("  - Command   [dumpobj2]\n  - Arguments [0x10]\n", failure);
        }

        [Fact]
        public void DumpObjAndDumpArrayShowTheirHelpForBadArguments()
        {
            // With no address the command prints its usage text instead of an error.
            Assert.Equal("!DumpObj2 [-nofields] <object address>\nDumps non-array objects.\n", Run("dumpobj2"));

            var notAnArray = Run("dumparray2 0x2001000");
            Assert.StartsWith("!DumpArray2  [range] <object address>\n", notAnArray);
            Assert.EndsWith("Specified object is not an array\n", notAnArray);
        }

        [Fact]
        public void ThirtyTwoBitTargetsUseFourBytePointersAndStringOffsetsAndKeepRowsWhole()
        {
            // Two commands run in one session. Pointers are four bytes wide here, so field offsets
            // step by 4 and addresses and EETypes print as 8 hex digits; columns are sized to
            // their widest cell, so the string's continuation row keeps the same widths.
            var output = Run("dumpobj2 1001000\ndumpobj2 1002000", "target32.json");
            Assert.Contains("EEType:      70002000\n", output);
            Assert.Contains(
                "     4 | Label  | 01002000 | System.String |  0 | 01001004\n" +
                "       |        | \"32-bit\" |               |    |         \n" +
                "     8 | Value  |        7 | System.Int32  |  1 | 01001008\n" +
                "     C | Letter |          | System.Char   |  1 | 0100100C\n", output);
            Assert.EndsWith("Name:        System.String\nEEType:      70001100\nString:      \"32-bit\"\n", output);
        }

        [Fact]
        public void AddressFromStringAcceptsHexDecimalAndSplitForms()
        {
            var target = new StandIn.TargetProcess(Path.Combine(AppContext.BaseDirectory, "sample-target.json"));
            // The nonPublic flag lets Activator use a constructor that is not public; the same
            // object serves as both process and data target.
            var factory = (ICommandProviderFactory)Activator.CreateInstance(typeof(CommandProviderFactory), true);
            var provider = (CommandProvider)factory.CreateCommandProvider(target, target, null);

            // Surrounding spaces are trimmed, a bare value is hex, "0n" marks decimal, and a
            // backtick joins the high and low halves (8 and 0x12345678 give 0x812345678).
            // Malformed text yields null rather than an exception.
            Assert.Equal(0x2001000UL, provider.AddressFromString(" 0x2001000 "));
            Assert.Equal(0x2001000UL, provider.AddressFromString("2001000"));
            Assert.Equal(100UL, provider.AddressFromString("0n100"));
            Assert.Equal(0x812345678UL, provider.AddressFromString("00000008`12345678"));
            Assert.Null(provider.AddressFromString("0n12z"));
            Assert.Null(provider.AddressFromString("0x"));
            Assert.Null(provider.AddressFromString("address"));
        }
    }
}
