/*
 * Renders one sample table three ways: a padded summary, a per-value detailed view and
 * tab-separated export. Values are put in row order, three per row, with the last row left holding
 * a single value.
 */
using System;
using System.IO;
using Xunit;

namespace CommandProvider.Tests
{
    public class OutputTableTests
    {
        static OutputTable SampleTable()
        {
            var table = new OutputTable();
            table.AddColumnString("NAME");
            table.AddColumnString("MIDDLE", Alignment.Center);
            table.AddColumnInt("N");
            table.Put("alpha");
            table.Put("x");
            // Put takes a format string with arguments, so this cell renders as 7.
            table.Put("{0}", 7);
            table.Put("b");
            table.Put("yz");
            table.Put("12345");
            table.Put("c");
            return table;
        }

        static string Lines(string text)
        {
            // Normalises line endings so the expected text can use \n on any platform.
            return text.Replace(Environment.NewLine, "\n");
        }

        [Fact]
        public void SummaryViewAlignsColumnsToTheirWidestValueAndEndsAPartialRow()
        {
            // Widths come from the widest value or header: NAME 5 (alpha), MIDDLE 6, N 5 (12345).
            // The rule is 22 dashes, which is 16 column characters plus two " | " separators. Int
            // columns right-align, and unaligned strings go left.
            Assert.Equal(
                "----------------------\n" +
                "NAME  | MIDDLE |     N\n" +
                "----------------------\n" +
                "alpha |   x    |     7\n" +
                "b     |   yz   | 12345\n" +
                "c    \n" +
                "\n",
                Lines(SampleTable().SummaryView()));
        }

        [Fact]
        public void DetailedViewPrintsOneNamedLinePerValue()
        {
            var table = SampleTable();
            // ClearData keeps the columns but drops the values, so names still right-align to
            // MIDDLE and the partial second record prints only NAME.
            table.ClearData();
            table.Put("alpha");
            table.Put("x");
            table.Put("7");
            table.Put("b");

            Assert.Equal(
                "------\n" +
                "  NAME: alpha\n" +
                "MIDDLE: x\n" +
                "     N: 7\n" +
                "------\n" +
                "  NAME: b\n",
                Lines(table.DetailedView()));
        }

        [Fact]
        public void CsvExportWritesTabSeparatedRowsUnderAHeader()
        {
            var stream = new MemoryStream();
            using (var writer = new StreamWriter(stream))
            {
                SampleTable().CsvExport(writer);
            }

            // Export puts the header first, separates cells with tabs, and ends the partial last
            // row after its one value.
            Assert.Equal("NAME\tMIDDLE\tN\nalpha\tx\t7\nb\tyz\t12345\nc\n", Lines(System.Text.Encoding.UTF8.GetString(stream.ToArray())));
        }
    }
}
