// Stand-in for SpreadsheetGear, the commercial spreadsheet library: only the members that the import page calls.
// Workbooks (.xlsx, .xls) are read for real through ExcelDataReader; cells and ranges are zero-based.
using System;
using System.Collections.Generic;
using System.IO;
using ExcelDataReader;

namespace SpreadsheetGear
{
    public interface IWorkbook
    {
        IWorksheets Worksheets { get; }
    }

    public interface IWorksheets
    {
        // null when the workbook has no sheet of that name
        IWorksheet this[string name] { get; }
    }

    public interface IWorksheet
    {
        IRange Cells { get; }
        IRange Range { get; }
    }

    public interface IRange
    {
        IRange this[int row, int column] { get; }
        IRange this[string address] { get; }
        IRange EntireRow { get; }
        object Value { get; }
        int CellCount { get; }
        string Text { get; }
    }

    public static class Factory
    {
        public static IWorkbook GetWorkbook(string path)
        {
            Workbook workbook = new Workbook();
            using (FileStream stream = File.OpenRead(path))
            using (IExcelDataReader reader = ExcelReaderFactory.CreateReader(stream))
            {
                do
                {
                    List<object[]> rows = new List<object[]>();
                    while (reader.Read())
                    {
                        object[] row = new object[reader.FieldCount];
                        for (int column = 0; column < row.Length; column++)
                        {
                            row[column] = reader.GetValue(column);
                        }
                        rows.Add(row);
                    }
                    workbook.Sheets[reader.Name] = new Range(rows, 0, 0, 1048575, 16383);
                } while (reader.NextResult());
            }
            return workbook;
        }
    }

    class Workbook : IWorkbook, IWorksheets
    {
        public readonly Dictionary<string, Range> Sheets = new Dictionary<string, Range>();

        public IWorksheets Worksheets { get { return this; } }

        public IWorksheet this[string name]
        {
            get
            {
                Range sheet;
                return Sheets.TryGetValue(name, out sheet) ? sheet : null;
            }
        }
    }

    // A block of cells from (top, left) to (bottom, right); a whole sheet is the block of all its cells.
    class Range : IWorksheet, IRange
    {
        readonly List<object[]> rows;
        readonly int top, left, bottom, right;

        public Range(List<object[]> rows, int top, int left, int bottom, int right)
        {
            this.rows = rows;
            this.top = top;
            this.left = left;
            this.bottom = bottom;
            this.right = right;
        }

        public IRange Cells { get { return this; } }

        IRange IWorksheet.Range { get { return this; } }

        public IRange this[int row, int column]
        {
            get { return new Range(rows, top + row, left + column, top + row, left + column); }
        }

        // An A1-style address ("A3", "A3:AN3") relative to the block's first cell.
        public IRange this[string address]
        {
            get
            {
                string[] corners = address.Split(':');
                int row1, column1, row2, column2;
                Parse(corners[0], out row1, out column1);
                Parse(corners[corners.Length - 1], out row2, out column2);
                return new Range(rows, top + row1, left + column1, top + row2, left + column2);
            }
        }

        public IRange EntireRow
        {
            get { return new Range(rows, top, 0, bottom, 16383); }
        }

        public object Value
        {
            // Even a single cell gives an object[,] here, unlike SpreadsheetGear, whose Value
            // gives the bare cell value when the range is one cell.
            get
            {
                object[,] values = new object[bottom - top + 1, right - left + 1];
                for (int row = top; row <= bottom && row < rows.Count; row++)
                {
                    for (int column = left; column <= right && column < rows[row].Length; column++)
                    {
                        values[row - top, column - left] = rows[row][column];
                    }
                }
                return values;
            }
        }

        public int CellCount
        {
            get { return (bottom - top + 1) * (right - left + 1); }
        }

        public string Text
        {
            // This returns the raw value through Convert.ToString, not the cell's displayed text
            // with its number format, as SpreadsheetGear's Text does.
            get { return Convert.ToString(((object[,])Value)[0, 0]); }
        }

        static void Parse(string cell, out int row, out int column)
        {
            int i = 0;
            column = 0;
            for (; char.IsLetter(cell[i]); i++)
            {
                column = column * 26 + char.ToUpperInvariant(cell[i]) - 'A' + 1;
            }
            row = int.Parse(cell.Substring(i)) - 1;
            column--;
        }
    }
}
