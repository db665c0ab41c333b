/*
 * Builds predicates that test column values against textual filter specs. ParseFilter splits a
 * spec such as ?Name=foo into a column name and the remainder that starts with the operator. An
 * Add overload turns that remainder into a predicate and ORs it onto the predicate passed by ref.
 * Adding several specs to the same variable therefore accepts a value when any one of them
 * matches. Numeric columns support only '=' with a hex value, while string columns support
 * case-insensitive '=' and '~' substring matching.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;

namespace CommandProvider
{
    public static class ColumnFilter
    {
        /// <summary>
        /// Replaces filter with one that accepts a value equal to the hex number after '=', or any
        /// value the previous filter accepted. A null or empty spec leaves filter unchanged, and
        /// any other leading character throws. For example, =1F matches 31.
        /// </summary>
        public static void Add(ref Func<UInt64, bool> filter, string filterSpec)
        {
            if (string.IsNullOrEmpty(filterSpec))
            {
                // ignore
                return;
            }

            // The new lambda captures this local, so the previous predicate is still called after
            // filter is overwritten.
            Func<UInt64, bool> oldFilter = filter;
            switch(filterSpec[0])
            {
            case '=':
                {
                    var matchValue = ParseHex(filterSpec.Substring(1));
                    filter = (value) =>
                    {
                        return ((oldFilter != null) && oldFilter(value)) || (value == matchValue);
                    };
                    break;
                }

            default:
                {
                    throw new Exception(string.Format("Unsupported numeric filter: '{0}'", filterSpec));
                }
            }
        }

        /// <summary>
        /// The string counterpart of the numeric overload. '=' compares ordinally ignoring case, so
        /// =Foo matches foo. '~' matches when the lowered value contains the lowered text, so ~ar
        /// matches Bar.
        /// </summary>
        public static void Add(ref Func<string, bool> filter, string filterSpec)
        {
            if (string.IsNullOrEmpty(filterSpec))
            {
                // ignore
                return;
            }

            var oldFilter = filter;
            switch (filterSpec[0])
            {
            case '=':
                {
                    var matchValue = filterSpec.Substring(1);
                    filter = (value) =>
                        {
                            return ((oldFilter != null) && oldFilter(value)) || StringComparer.OrdinalIgnoreCase.Equals(value, matchValue);
                        };
                    break;
                }

            case '~':
                {
                    // The search text is lowered once here, while each candidate value is lowered
                    // on every call.
                    var matchSubstring = filterSpec.Substring(1).ToLower();
                    filter = (value) =>
                        {
                            return ((oldFilter != null) && oldFilter(value)) || value.ToLower().Contains(matchSubstring);
                        };
                    break;
                }

            default:
                {
                    throw new Exception(string.Format("Unsupported string filter: '{0}'", filterSpec));
                }
            }
        }

        /// <summary>
        /// Helper function to parse strings of form ?NAME=VALUE or ?NAME~SUB.
        /// </summary>
        public static void ParseFilter(string filterSpec, out string columnName, out string columnFilter)
        {
            if (string.IsNullOrEmpty(filterSpec))
            {
                throw new CommandException("Filter is empty!");
            }

            // syntax: '?' NAME ('=' VALUE | '~' SUBSTRING)
            int pos = 0;
            if (filterSpec[pos] != '?')
            {
                throw new CommandException(string.Format("? expected to start filter string, found: '{0}'", filterSpec));
            }

            pos++;
            // The name is the longest run of letters, digits and underscores after the '?'. For
            // example, ?Type_2~list gives columnName Type_2 and columnFilter ~list, and ?=x gives
            // an empty name with filter =x.
            int endOfName = pos;
            while (endOfName < filterSpec.Length && (Char.IsLetterOrDigit(filterSpec[endOfName]) || filterSpec[endOfName] == '_'))
            {
                endOfName++;
            }

            columnName = filterSpec.Substring(pos, endOfName - pos);
            columnFilter = filterSpec.Substring(endOfName);
        }

        private static UInt64 ParseHex(string value)
        {
            // HexNumber accepts hex digits without a 0x prefix. Non-hex input throws a
            // FormatException, and values beyond 64 bits throw an OverflowException.
            return UInt64.Parse(value, NumberStyles.HexNumber);
        }
    }
}
