/*
 * Tests ColumnFilter, whose Add turns a filter expression into a predicate and ORs it into the one
 * already held in the ref variable. The numeric tests use hex UInt64 values, and the string tests
 * use exact or substring matches. ParseFilter splits a "?column" spec into the column name and the
 * operator-led filter.
 */
using System;
using Xunit;

namespace CommandProvider.Tests
{
    public class ColumnFilterTests
    {
        [Fact]
        public void HexFiltersAreOredTogether()
        {
            Func<UInt64, bool> filter = null;
            // An empty expression adds nothing, so the predicate stays null rather than becoming
            // match-all.
            ColumnFilter.Add(ref filter, "");
            Assert.Null(filter);

            ColumnFilter.Add(ref filter, "=ff");
            Assert.True(filter(255));
            Assert.False(filter(16));

            // "=10" reads as hex 0x10 = 16, so 16 now matches while decimal 10 still does not; 255
            // still passes through the earlier =ff.
            ColumnFilter.Add(ref filter, "=10");
            Assert.True(filter(255));
            Assert.True(filter(16));
            Assert.False(filter(10));
        }

        [Fact]
        public void StringFiltersMatchWholeValueOrSubstringIgnoringCase()
        {
            Func<string, bool> filter = null;
            ColumnFilter.Add(ref filter, "=System.Int32");
            Assert.True(filter("system.int32"));
            Assert.False(filter("System.Int32[]"));

            ColumnFilter.Add(ref filter, "~LIST");
            // "System.Int32" contains no "list"; it still passes only because the earlier '='
            // filter is ORed in.
            Assert.True(filter("System.Int32"));
            Assert.True(filter("System.Collections.Generic.List<System.Int32>"));
            Assert.False(filter("Sample.Point"));
        }

        [Fact]
        public void UnsupportedOperatorsThrow()
        {
            Func<UInt64, bool> numberFilter = null;
            Func<string, bool> stringFilter = null;

            // '~' on a number and '<' on a string each throw a plain Exception quoting the whole
            // expression, while a bad hex digit surfaces as FormatException.
            Assert.Equal("Unsupported numeric filter: '~10'", Assert.Throws<Exception>(() => ColumnFilter.Add(ref numberFilter, "~10")).Message);
            Assert.Equal("Unsupported string filter: '<abc'", Assert.Throws<Exception>(() => ColumnFilter.Add(ref stringFilter, "<abc")).Message);
            Assert.Throws<FormatException>(() => ColumnFilter.Add(ref numberFilter, "=xyz"));
        }

        [Fact]
        public void ParseFilterSplitsNameFromFilterAndRejectsBadSpecs()
        {
            string column;
            string filter;
            // The column name runs up to the operator, and the operator stays at the front of the
            // returned filter.
            ColumnFilter.ParseFilter("?SIZE_2=10", out column, out filter);
            Assert.Equal("SIZE_2", column);
            Assert.Equal("=10", filter);

            Assert.Equal("Filter is empty!", Assert.Throws<CommandException>(() => ColumnFilter.ParseFilter("", out column, out filter)).Message);
            Assert.Equal("? expected to start filter string, found: 'SIZE=10'", Assert.Throws<CommandException>(() => ColumnFilter.ParseFilter("SIZE=10", out column, out filter)).Message);
        }
    }
}
