// Stand-in for the C1.C1Excel workbook component, which cannot be had here. It keeps the members
// the library calls and hands reading and writing the file to NPOI (.xls by HSSF, .xlsx by XSSF,
// picked by the file's extension).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using NPOI.HSSF.UserModel;
using NPOI.HSSF.Util;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;

namespace C1.C1Excel
{
    public enum XLLineStyleEnum { None, Thin, Medium }

    public enum HorizontalAlignment { General }

    public enum VerticalAlignment { Top }

    public class XLColor { }

    public class XLStyle
    {
        public Font Font;
        public Color ForeColor = Color.Black;
        public XLLineStyleEnum BorderTop, BorderBottom, BorderLeft, BorderRight;
        /// <summary>
        /// Save never applies Format, so cells keep the default number format, unlike C1Excel,
        /// which writes the style's number format.
        /// </summary>
        public string Format = "";

        public XLStyle(C1XLBook book) { }

        /// <summary>Turns an Excel number format into a .NET format string.</summary>
        public static string FormatXLToDotNet(string format)
        {
            return format == "General" ? "" : format.Replace("\"", "'");
        }
    }

    public class XLCell
    {
        public object Value;
        public XLStyle Style;
    }

    public class XLColumn
    {
        /// <summary>Width in twips; 0 keeps the default width.</summary>
        public int Width;
    }

    public class XLColumnCollection
    {
        private readonly List<XLColumn> columns = new List<XLColumn>();

        public int Count { get { return columns.Count; } }

        public XLColumn this[int index]
        {
            get
            {
                while (columns.Count <= index) columns.Add(new XLColumn());
                return columns[index];
            }
        }
    }

    public class XLRowCollection
    {
        internal int count;

        public int Count { get { return count; } }
    }

    public class XLSheet
    {
        private readonly Dictionary<long, XLCell> cells = new Dictionary<long, XLCell>();
        public readonly XLRowCollection Rows = new XLRowCollection();
        public readonly XLColumnCollection Columns = new XLColumnCollection();
        public string Name;

        internal XLSheet(string name)
        {
            Name = name;
        }

        /// <summary>Gets the cell, creating it (and its row and column) when it is new.</summary>
        public XLCell this[int row, int col]
        {
            get
            {
                XLCell cell;
                long key = ((long)row << 32) | (uint)col;
                if (!cells.TryGetValue(key, out cell))
                {
                    cells[key] = cell = new XLCell();
                    Rows.count = Math.Max(Rows.count, row + 1);
                    XLColumn unused = Columns[col];
                }
                return cell;
            }
        }

        internal IEnumerable<KeyValuePair<long, XLCell>> Cells { get { return cells; } }
    }

    public class XLSheetCollection : IEnumerable
    {
        private readonly List<XLSheet> sheets = new List<XLSheet>();

        public XLSheet Add(string name)
        {
            WorkbookUtil.ValidateSheetName(name);
            if (Contains(name)) throw new ArgumentException("A sheet named '" + name + "' already exists.");
            XLSheet sheet = new XLSheet(name);
            sheets.Add(sheet);
            return sheet;
        }

        public void Clear()
        {
            sheets.Clear();
        }

        public bool Contains(string name)
        {
            return sheets.Exists(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public XLSheet this[string name]
        {
            get { return sheets.Find(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)); }
        }

        public IEnumerator GetEnumerator()
        {
            return sheets.GetEnumerator();
        }
    }

    public class C1XLBook
    {
        public readonly XLSheetCollection Sheets = new XLSheetCollection();
        /// <summary>
        /// Save never reads DefaultFont, so cells without a font get NPOI's default font, unlike
        /// C1Excel, which falls back on the book's DefaultFont.
        /// </summary>
        public Font DefaultFont = new Font("Arial", 10);

        public C1XLBook()
        {
            Sheets.Add("Sheet1");
        }

        public static int PixelsToTwips(int pixels)
        {
            return pixels * 15;
        }

        private static IWorkbook NewWorkbook(string path, Stream stream)
        {
            bool xlsx = Path.GetExtension(path).ToLower() == ".xlsx";
            if (stream == null) return xlsx ? (IWorkbook)new XSSFWorkbook() : new HSSFWorkbook();
            return xlsx ? (IWorkbook)new XSSFWorkbook(stream) : new HSSFWorkbook(stream);
        }

        public void Save(string path)
        {
            IWorkbook workbook = NewWorkbook(path, null);
            Dictionary<XLStyle, ICellStyle> styles = new Dictionary<XLStyle, ICellStyle>();
            foreach (XLSheet sheet in Sheets)
            {
                ISheet target = workbook.CreateSheet(sheet.Name);
                foreach (KeyValuePair<long, XLCell> item in sheet.Cells)
                {
                    int r = (int)(item.Key >> 32), c = (int)(item.Key & 0xFFFFFFFF);
                    IRow row = target.GetRow(r) ?? target.CreateRow(r);
                    ICell cell = row.CreateCell(c);
                    object value = item.Value.Value;
                    if (value is string) cell.SetCellValue((string)value);
                    else if (value is bool) cell.SetCellValue((bool)value);
                    else if (value is IConvertible && !(value is char)) cell.SetCellValue(Convert.ToDouble(value));
                    else if (value != null) cell.SetCellValue(value.ToString());
                    if (item.Value.Style != null) cell.CellStyle = CellStyle(workbook, styles, item.Value.Style);
                }
                for (int c = 0; c < sheet.Columns.Count; c++)
                    if (sheet.Columns[c].Width > 0)
                        target.SetColumnWidth(c, Math.Min(255 * 256, sheet.Columns[c].Width / 15 * 256 / 7));
            }
            using (FileStream stream = new FileStream(path, FileMode.Create))
                workbook.Write(stream);
        }

        private static ICellStyle CellStyle(IWorkbook workbook, Dictionary<XLStyle, ICellStyle> styles, XLStyle style)
        {
            ICellStyle cell_style;
            if (styles.TryGetValue(style, out cell_style)) return cell_style;
            styles[style] = cell_style = workbook.CreateCellStyle();
            cell_style.BorderTop = Border(style.BorderTop);
            cell_style.BorderBottom = Border(style.BorderBottom);
            cell_style.BorderLeft = Border(style.BorderLeft);
            cell_style.BorderRight = Border(style.BorderRight);
            IFont font = workbook.CreateFont();
            if (style.Font != null)
            {
                font.FontName = style.Font.Name;
                font.FontHeightInPoints = style.Font.SizeInPoints;
                font.IsBold = style.Font.Bold;
                font.IsItalic = style.Font.Italic;
            }
            // The font colour is set only in .xls books, unlike C1Excel, which also colours the
            // text of a book saved as .xlsx.
            HSSFWorkbook hssf = workbook as HSSFWorkbook;
            if (hssf != null)
            {
                NPOI.HSSF.Util.HSSFColor color = hssf.GetCustomPalette().FindSimilarColor(style.ForeColor.R, style.ForeColor.G, style.ForeColor.B);
                if (color != null) font.Color = color.Indexed;
            }
            cell_style.SetFont(font);
            return cell_style;
        }

        private static BorderStyle Border(XLLineStyleEnum line)
        {
            return line == XLLineStyleEnum.Thin ? BorderStyle.Thin : line == XLLineStyleEnum.Medium ? BorderStyle.Medium : BorderStyle.None;
        }

        /// <summary>
        /// Replaces the book's sheets with those of the file; cell values come back as string,
        /// double or bool, and blank cells as null.
        /// </summary>
        public void Load(string path, bool fill_sheets)
        {
            // fill_sheets is ignored and every cell is read, unlike C1Excel, where false loads
            // only the sheet names without their cells.
            IWorkbook workbook;
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read))
                workbook = NewWorkbook(path, stream);
            Sheets.Clear();
            for (int i = 0; i < workbook.NumberOfSheets; i++)
            {
                ISheet source = workbook.GetSheetAt(i);
                XLSheet sheet = Sheets.Add(source.SheetName);
                for (int r = 0; r <= source.LastRowNum; r++)
                {
                    IRow row = source.GetRow(r);
                    if (row == null) continue;
                    foreach (ICell cell in row.Cells)
                    {
                        CellType type = cell.CellType == CellType.Formula ? cell.CachedFormulaResultType : cell.CellType;
                        object value = null;
                        if (type == CellType.Numeric) value = cell.NumericCellValue;
                        else if (type == CellType.String) value = cell.StringCellValue;
                        else if (type == CellType.Boolean) value = cell.BooleanCellValue;
                        sheet[r, cell.ColumnIndex].Value = value;
                    }
                }
            }
        }
    }
}
