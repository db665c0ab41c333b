/*
 * Collects column definitions and a flat list of cell values. It renders them as a padded text
 * grid, as a name: value listing per row, or as tab-separated text. Values are stored row-major
 * with no row objects: the n-th Put fills column n modulo the column count. Every row must
 * therefore supply one value per column, in column order. Each renderer walks the list with a
 * wrapping column index, and a final row with fewer values is still written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace CommandProvider
{
    public class OutputTable
    {
        private class Column
        {
            public string Name;
            public ColumnType ColumnType;
            public Alignment Alignment;
        };

        private List<Column> m_columns;
        private List<string> m_values;

        public OutputTable()
        {
            m_columns = new List<Column>();
            m_values = new List<string>();
        }

        public void AddColumnString(string name, Alignment alignment = Alignment.Left)
        {
            m_columns.Add(new Column { Name = name, ColumnType = ColumnType.String, Alignment = alignment });
        }

        /// <summary>
        /// Int and pointer columns default to right alignment, and string columns default to left.
        /// </summary>
        public void AddColumnInt(string name, Alignment alignment = Alignment.Right)
        {
            m_columns.Add(new Column { Name = name, ColumnType = ColumnType.Int, Alignment = alignment });
        }

        public void AddColumnPointer(string name, Alignment alignment = Alignment.Right)
        {
            m_columns.Add(new Column { Name = name, ColumnType = ColumnType.Pointer, Alignment = alignment });
        }

        public void Put(string value)
        {
            m_values.Add(value);
        }

        /// <summary>
        /// Removes the values but keeps the columns, so the table can be refilled with rows of the
        /// same shape.
        /// </summary>
        public void ClearData()
        {
            m_values.Clear();
        }

        /// <summary>
        /// Formatting happens when Put is called, so the stored text is exactly what widths are
        /// measured from and what gets printed.
        /// </summary>
        public void Put(string formattedString, params object[] args)
        {
            m_values.Add(string.Format(formattedString, args));
        }

        /// <summary>
        /// Returns a string representing the values in a table layout, with row lines and a header line.
        /// </summary>
        public string SummaryView()
        {
            var output = new StringBuilder();

            // First determine width of each column, at least as wide as the column names.
            var columnWidths = new int[m_columns.Count];
            for (int i = 0; i < m_columns.Count; i++)
            {
                var column = m_columns[i];
                columnWidths[i] = column.Name.Length;
            }

            // Values are scanned with the same wrapping index that output uses, so each column is
            // as wide as its widest name or value.
            int columnIndex = 0;
            foreach (var value in m_values)
            {
                int valueLength = value.Length;
                if (valueLength > columnWidths[columnIndex])
                {
                    columnWidths[columnIndex] = valueLength;
                }

                if (++columnIndex >= m_columns.Count)
                {
                    columnIndex = 0;
                }
            }

            // Now compute width of a divider row.
            int totalRowWidth = 0;
            // Columns are separated by " | ", three characters each, so widths of 4 and 6 give a
            // divider of 4 + 3 + 6 = 13 dashes.
            for (int i = 0; i < m_columns.Count; i++)
            {
                if (totalRowWidth != 0)
                {
                    totalRowWidth += 3;
                }

                totalRowWidth += columnWidths[i];
            }

            // Output the header.
            output.Append('-', totalRowWidth);
            output.Append(Environment.NewLine);
            for (int i = 0; i < m_columns.Count; i++)
            {
                if (i != 0)
                {
                    output.Append(" | ");
                }

                WriteAligned(output, m_columns[i].Name, i, columnWidths[i]);
            }

            output.Append(Environment.NewLine);

            output.Append('-', totalRowWidth);
            output.Append(Environment.NewLine);

            // Output the data.
            columnIndex = 0;
            for (int i = 0; i < m_values.Count; i++)
            {
                if (columnIndex > 0)
                {
                    output.Append(" | ");
                }

                WriteAligned(output, m_values[i], columnIndex, columnWidths[columnIndex]);
                if (++columnIndex >= m_columns.Count)
                {
                    output.Append(Environment.NewLine);
                    columnIndex = 0;
                }
            }

            // A partial last row still ends its line. The extra newline after it always leaves one
            // blank line after the table.
            if (columnIndex != 0)
            {
                output.Append(Environment.NewLine);
            }

            output.Append(Environment.NewLine);
            return output.ToString();
        }

        /// <summary>
        /// Returns a string representing the values in a single column, in the form
        /// COLUMN_NAME: VALUE.
        /// </summary>
        public string DetailedView()
        {
            var output = new StringBuilder();

            // Names are right-aligned to the longest name so the colons line up. Each row is
            // preceded by a dash line that wide. With columns Id and Name, a row prints ----, then
            // "  Id: 7", then "Name: x".
            int maxNameWidth = 0;
            foreach (var column in m_columns)
            {
                if (column.Name.Length > maxNameWidth)
                {
                    maxNameWidth = column.Name.Length;
                }
            }

            int columnIndex = 0;
            foreach (var value in m_values)
            {
                if (columnIndex == 0)
                {
                    output.Append('-', maxNameWidth);
                    output.Append(Environment.NewLine);
                }

                var column = m_columns[columnIndex];

                int amountToPad = maxNameWidth - column.Name.Length;
                if (amountToPad > 0)
                {
                    output.Append(' ', amountToPad);
                }

                output.Append(column.Name);
                output.Append(": ");
                output.Append(value);
                output.Append(Environment.NewLine);

                if (++columnIndex >= m_columns.Count)
                {
                    columnIndex = 0;
                }
            }

            return output.ToString();
        }

        /// <summary>
        /// Writes out the contents of the table as tab-separated rows, preceded by a header row.
        /// </summary>
        public void CsvExport(StreamWriter writer)
        {
            // A header line of column names comes first, then one line per row. Cells are
            // separated by tabs and written exactly as they were put.
            bool firstColumn = true;
            foreach (var column in m_columns)
            {
                if (firstColumn)
                {
                    firstColumn = false;
                }
                else
                {
                    writer.Write('\t');
                }

                writer.Write(column.Name);
            }

            writer.WriteLine();
            int columnIndex = 0;
            foreach (var value in m_values)
            {
                if (columnIndex != 0)
                {
                    writer.Write('\t');
                }

                writer.Write(value);
                if (++columnIndex >= m_columns.Count)
                {
                    columnIndex = 0;
                    writer.WriteLine();
                }
            }

            // Ends the line of a final row that has fewer values than there are columns.
            if (columnIndex != 0)
            {
                writer.WriteLine();
            }
        }

        /// <summary>
        /// Pads text to columnWidth according to the column's alignment. Text at or over the width
        /// gets no padding. Center alignment puts the smaller half before the text, so 5 spare
        /// spaces become 2 before and 3 after.
        /// </summary>
        private void WriteAligned(StringBuilder output, string text, int columnIndex, int columnWidth)
        {
            var column = m_columns[columnIndex];
            int amountToPad = columnWidth - text.Length;

            int amountBefore = 0;
            int amountAfter = 0;

            if (amountToPad > 0)
            {
                switch (column.Alignment)
                {
                case Alignment.Left:
                    amountAfter = amountToPad;
                    break;

                case Alignment.Center:
                    amountBefore = amountToPad >> 1;
                    amountAfter = amountToPad - amountBefore;
                    break;

                case Alignment.Right:
                    amountBefore = amountToPad;
                    break;
                }
            }

            if (amountBefore > 0)
            {
                output.Append(' ', amountBefore);
            }

            output.Append(text);

            // Don't pad the last column.
            if (columnIndex + 1 < m_columns.Count && amountAfter > 0)
            {
                output.Append(' ', amountAfter);
            }
        }
    }
}
