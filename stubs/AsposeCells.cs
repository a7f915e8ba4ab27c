// Stand-in for Aspose.Cells (paid, not used): a small working replacement with only the members the project calls.
// It reads CSV text into worksheets, keeps cells, column widths and row heights, and saves them:
// XLSX and XLS through NPOI, ODS and the Excel 2003 XML Spreadsheet written here, a worksheet as an HTML table.
// Its licence is always refused.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace Aspose.Cells
{
    public class License
    {
        /// <summary>
        /// Throws for every stream, so each caller lands on its refused-licence path; Aspose.Cells
        /// applies a valid licence file without throwing.
        /// </summary>
        public void SetLicense(Stream stream) => throw new InvalidOperationException("Aspose.Cells licence refused: the stand-in has no licence.");
    }

    public enum SaveFormat { Xlsx, Excel97To2003, Xml, Ods }

    public enum MemorySetting { Normal, MemoryPreference }

    public enum CalcModeType { Automatic, Manual }

    public class FormulaSettings
    {
        public CalcModeType CalculationMode { get; set; }
    }

    /// <summary>
    /// Both settings are only stored and nothing in this stub reads them, while Aspose.Cells uses
    /// MemoryPreference to lower memory use and the calculation mode to decide when formulas are
    /// recalculated.
    /// </summary>
    public class WorkbookSettings
    {
        public MemorySetting MemorySetting { get; set; }
        public FormulaSettings FormulaSettings { get; } = new FormulaSettings();
    }

    public class TxtLoadOptions
    {
        public char Separator { get; set; } = ',';
        public Encoding Encoding { get; set; } = Encoding.UTF8;
        public bool HasTextQualifier { get; set; } = true;
        public char TextQualifier { get; set; } = '"';
    }

    public class HtmlSaveOptions
    {
        public bool ExportImagesAsBase64 { get; set; }
        public bool ExportGridLines { get; set; }
        public bool ExportHiddenWorksheet { get; set; }
        public bool ExportActiveWorksheetOnly { get; set; }
        public bool ExportWorksheetCSSSeparately { get; set; }
        public bool PresentationPreference { get; set; }
    }

    /// <summary>
    /// Carries no formatting in this stub: GetStyle and SetStyle only hand one object back and
    /// forth, and no saver writes styles, unlike Aspose.Cells, whose Style holds fonts, borders,
    /// fills and number formats.
    /// </summary>
    public class Style
    {
    }

    public class Row
    {
    }

    public interface LightCellsDataHandler
    {
        bool StartSheet(Worksheet sheet);
        bool StartRow(int rowIndex);
        bool ProcessRow(Row row);
        bool StartCell(int columnIndex);
        bool ProcessCell(Cell cell);
    }

    public class Cell
    {
        private Style _style = new Style();

        internal Cell(int column) => Column = column;

        public int Column { get; }
        public object? Value { get; private set; }
        public string StringValue => Convert.ToString(Value, CultureInfo.CurrentCulture) ?? "";

        public void PutValue(object? value) => Value = value;
        public Style GetStyle() => _style;
        public void SetStyle(Style style) => _style = style;
    }

    public class Cells
    {
        internal readonly SortedDictionary<int, SortedDictionary<int, Cell>> Rows = new();

        public Cell this[int row, int column]
        {
            get
            {
                if (!Rows.TryGetValue(row, out var cells))
                    Rows[row] = cells = new SortedDictionary<int, Cell>();
                if (!cells.TryGetValue(column, out var cell))
                    cells[column] = cell = new Cell(column);
                return cell;
            }
        }

        public Cell? CheckCell(int row, int column) =>
            Rows.TryGetValue(row, out var cells) && cells.TryGetValue(column, out var cell) ? cell : null;

        public int MaxDataRow => Rows.Where(r => r.Value.Values.Any(c => c.Value != null)).Select(r => r.Key).DefaultIfEmpty(-1).Max();

        public int MaxDataColumn => Rows.Values.SelectMany(r => r.Values).Where(c => c.Value != null).Select(c => c.Column).DefaultIfEmpty(-1).Max();
    }

    public class Worksheet
    {
        // Widths in characters, heights in points.
        internal readonly Dictionary<int, double> ColumnWidths = new();
        internal readonly Dictionary<int, double> RowHeights = new();

        internal Worksheet(string name) => Name = name;

        public string Name { get; set; }
        public Cells Cells { get; } = new Cells();

        /// <summary>
        /// Copies only cell values, column widths and row heights; Aspose.Cells also carries
        /// styles, merged areas and other sheet settings across.
        /// </summary>
        public void Copy(Worksheet source)
        {
            Cells.Rows.Clear();
            foreach (var row in source.Cells.Rows)
                foreach (var cell in row.Value.Values)
                    Cells[row.Key, cell.Column].PutValue(cell.Value);
            ColumnWidths.Clear();
            foreach (var width in source.ColumnWidths)
                ColumnWidths[width.Key] = width.Value;
            RowHeights.Clear();
            foreach (var height in source.RowHeights)
                RowHeights[height.Key] = height.Value;
        }

        /// <summary>
        /// Estimates width from character counts instead of measuring text in its font as
        /// Aspose.Cells does: the longest line plus two, capped at 255, and never narrower than a
        /// width already set. For example, the value "ab\ncdef" gives 4 + 2 = 6.
        /// </summary>
        public void AutoFitColumns()
        {
            foreach (var cell in Cells.Rows.Values.SelectMany(r => r.Values))
            {
                int longest = cell.StringValue.Split('\n').Max(line => line.TrimEnd('\r').Length);
                ColumnWidths[cell.Column] = Math.Max(ColumnWidths.GetValueOrDefault(cell.Column), Math.Min(255, longest + 2));
            }
        }

        /// <summary>
        /// Gives each row 15 points per text line of its tallest cell, where Aspose.Cells measures
        /// the rendered text. For example, a cell holding three lines makes its row 45 points high.
        /// </summary>
        public void AutoFitRows()
        {
            foreach (var row in Cells.Rows)
                RowHeights[row.Key] = 15.0 * row.Value.Values.Select(c => c.StringValue.Split('\n').Length).DefaultIfEmpty(1).Max();
        }

        internal IEnumerable<(int Index, SortedDictionary<int, Cell> Cells)> AllRows()
        {
            int last = Cells.Rows.Count == 0 ? -1 : Cells.Rows.Keys.Max();
            for (int r = 0; r <= last; r++)
                yield return (r, Cells.Rows.GetValueOrDefault(r) ?? new SortedDictionary<int, Cell>());
        }
    }

    public class WorksheetCollection : IEnumerable<Worksheet>
    {
        private readonly List<Worksheet> _sheets = new();

        public int ActiveSheetIndex { get; set; }
        public int Count => _sheets.Count;
        public Worksheet this[int index] => _sheets[index];

        public void Clear() => _sheets.Clear();

        public int Add()
        {
            int n = Count + 1;
            while (_sheets.Any(s => s.Name.Equals("Sheet" + n, StringComparison.OrdinalIgnoreCase)))
                n++;
            Add("Sheet" + n);
            return Count - 1;
        }

        public Worksheet Add(string name)
        {
            var sheet = new Worksheet(name);
            _sheets.Add(sheet);
            return sheet;
        }

        public IEnumerator<Worksheet> GetEnumerator() => _sheets.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Workbook : IDisposable
    {
        public Workbook() => Worksheets.Add();

        /// <summary>
        /// Fields are kept as text without conversion, and an empty field leaves its cell unset.
        /// </summary>
        public Workbook(Stream stream, TxtLoadOptions options) : this()
        {
            using var reader = new StreamReader(stream, options.Encoding, true, 64 * 1024, leaveOpen: true);
            var cells = Worksheets[0].Cells;
            var field = new StringBuilder();
            int row = 0, column = 0, c;
            bool quoted = false, rowHasData = false;

            void EndField()
            {
                if (field.Length > 0)
                    cells[row, column].PutValue(field.ToString());
                rowHasData = true;
                field.Clear();
                column++;
            }

            while ((c = reader.Read()) != -1)
            {
                char ch = (char)c;
                if (quoted)
                {
                    if (ch != options.TextQualifier)
                        field.Append(ch);
                    else if (reader.Peek() == options.TextQualifier)
                        field.Append((char)reader.Read());
                    else
                        quoted = false;
                }
                else if (options.HasTextQualifier && ch == options.TextQualifier && field.Length == 0)
                    quoted = true;
                else if (ch == options.Separator)
                    EndField();
                else if (ch == '\r' || ch == '\n')
                {
                    if (ch == '\r' && reader.Peek() == '\n')
                        reader.Read();
                    if (rowHasData || field.Length > 0)
                        EndField();
                    row++;
                    column = 0;
                    rowHasData = false;
                }
                else
                    field.Append(ch);
            }

            if (rowHasData || field.Length > 0)
                EndField();
        }

        public WorksheetCollection Worksheets { get; } = new WorksheetCollection();
        public WorkbookSettings Settings { get; } = new WorkbookSettings();

        public void Save(string path, SaveFormat format)
        {
            using var output = new FileStream(path, FileMode.Create, FileAccess.Write);
            switch (format)
            {
                case SaveFormat.Xlsx:
                case SaveFormat.Excel97To2003:
                    SaveWithNpoi(output, format == SaveFormat.Xlsx ? new XSSFWorkbook() : new HSSFWorkbook());
                    break;
                case SaveFormat.Xml:
                    SaveXmlSpreadsheet(output);
                    break;
                case SaveFormat.Ods:
                    SaveOds(output);
                    break;
            }
        }

        public void Save(Stream stream, HtmlSaveOptions options)
        {
            // Renders only the active sheet as one plain table with no styles, whatever
            // ExportActiveWorksheetOnly says. Of the options it reads only ExportGridLines, while
            // Aspose.Cells honours the other HtmlSaveOptions flags and by default exports every
            // sheet.
            var sheet = Worksheets[Worksheets.ActiveSheetIndex];
            var html = new StringBuilder("<!DOCTYPE html><html><head><meta charset='utf-8'>");
            if (options.ExportGridLines)
                html.Append("<style>table{border-collapse:collapse}td{border:1px solid #d0d0d0}</style>");
            html.Append("<title>").Append(WebUtility.HtmlEncode(sheet.Name)).Append("</title></head><body><table>");
            int lastColumn = sheet.Cells.MaxDataColumn;
            foreach (var row in sheet.AllRows())
            {
                html.Append("<tr>");
                for (int col = 0; col <= lastColumn; col++)
                    html.Append("<td>").Append(WebUtility.HtmlEncode(row.Cells.GetValueOrDefault(col)?.StringValue ?? "")).Append("</td>");
                html.Append("</tr>");
            }
            html.Append("</table></body></html>");
            var bytes = new UTF8Encoding(false).GetBytes(html.ToString());
            stream.Write(bytes, 0, bytes.Length);
        }

        public void Dispose() => Worksheets.Clear();

        private static bool IsNumber(object? value) => value is double or float or decimal or int or long or short or byte;

        /// <summary>
        /// Writes values, row heights and column widths only; NPOI column widths are in 1/256 of a
        /// character, hence the factor of 256.
        /// </summary>
        private void SaveWithNpoi(Stream output, IWorkbook book)
        {
            foreach (var sheet in Worksheets)
            {
                var target = book.CreateSheet(sheet.Name);
                foreach (var row in sheet.Cells.Rows)
                {
                    var targetRow = target.CreateRow(row.Key);
                    if (sheet.RowHeights.TryGetValue(row.Key, out double height))
                        targetRow.HeightInPoints = (float)height;
                    foreach (var cell in row.Value.Values)
                    {
                        var targetCell = targetRow.CreateCell(cell.Column);
                        if (IsNumber(cell.Value))
                            targetCell.SetCellValue(Convert.ToDouble(cell.Value, CultureInfo.InvariantCulture));
                        else if (cell.Value is bool flag)
                            targetCell.SetCellValue(flag);
                        else if (cell.Value != null)
                            targetCell.SetCellValue(cell.StringValue);
                    }
                }
                foreach (var width in sheet.ColumnWidths)
                    target.SetColumnWidth(width.Key, (int)(width.Value * 256));
            }
            book.Write(output, true);
        }

        private void SaveXmlSpreadsheet(Stream output)
        {
            const string ss = "urn:schemas-microsoft-com:office:spreadsheet";
            using var xml = XmlWriter.Create(output, new XmlWriterSettings { Indent = true, NewLineHandling = NewLineHandling.Entitize });
            xml.WriteStartDocument();
            xml.WriteProcessingInstruction("mso-application", "progid=\"Excel.Sheet\"");
            xml.WriteStartElement("", "Workbook", ss);
            xml.WriteAttributeString("xmlns", "ss", null, ss);
            foreach (var sheet in Worksheets)
            {
                xml.WriteStartElement("", "Worksheet", ss);
                xml.WriteAttributeString("ss", "Name", ss, sheet.Name);
                xml.WriteStartElement("", "Table", ss);
                foreach (var width in sheet.ColumnWidths.OrderBy(w => w.Key))
                {
                    xml.WriteStartElement("", "Column", ss);
                    xml.WriteAttributeString("ss", "Index", ss, (width.Key + 1).ToString(CultureInfo.InvariantCulture));
                    xml.WriteAttributeString("ss", "Width", ss, (width.Value * 5.25).ToString(CultureInfo.InvariantCulture));
                    xml.WriteEndElement();
                }
                foreach (var row in sheet.AllRows())
                {
                    xml.WriteStartElement("", "Row", ss);
                    if (sheet.RowHeights.TryGetValue(row.Index, out double height))
                        xml.WriteAttributeString("ss", "Height", ss, height.ToString(CultureInfo.InvariantCulture));
                    foreach (var cell in row.Cells.Values.Where(c => c.Value != null))
                    {
                        xml.WriteStartElement("", "Cell", ss);
                        xml.WriteAttributeString("ss", "Index", ss, (cell.Column + 1).ToString(CultureInfo.InvariantCulture));
                        xml.WriteStartElement("", "Data", ss);
                        xml.WriteAttributeString("ss", "Type", ss, IsNumber(cell.Value) ? "Number" : cell.Value is bool ? "Boolean" : "String");
                        xml.WriteString(IsNumber(cell.Value) ? Convert.ToString(cell.Value, CultureInfo.InvariantCulture)
                            : cell.Value is bool flag ? (flag ? "1" : "0") : cell.StringValue);
                        xml.WriteEndElement();
                        xml.WriteEndElement();
                    }
                    xml.WriteEndElement();
                }
                xml.WriteEndElement();
                xml.WriteEndElement();
            }
            xml.WriteEndElement();
            xml.WriteEndDocument();
        }

        private void SaveOds(Stream output)
        {
            const string mime = "application/vnd.oasis.opendocument.spreadsheet";
            using var zip = new ZipArchive(output, ZipArchiveMode.Create, true);
            using (var writer = new StreamWriter(zip.CreateEntry("mimetype", CompressionLevel.NoCompression).Open(), new UTF8Encoding(false)))
                writer.Write(mime);
            using (var writer = new StreamWriter(zip.CreateEntry("META-INF/manifest.xml").Open(), new UTF8Encoding(false)))
                writer.Write("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<manifest:manifest xmlns:manifest=\"urn:oasis:names:tc:opendocument:xmlns:manifest:1.0\" manifest:version=\"1.2\">"
                    + $"<manifest:file-entry manifest:full-path=\"/\" manifest:version=\"1.2\" manifest:media-type=\"{mime}\"/>"
                    + "<manifest:file-entry manifest:full-path=\"content.xml\" manifest:media-type=\"text/xml\"/></manifest:manifest>");
            using (var content = zip.CreateEntry("content.xml").Open())
                WriteOdsContent(content);
        }

        private void WriteOdsContent(Stream content)
        {
            const string office = "urn:oasis:names:tc:opendocument:xmlns:office:1.0";
            const string style = "urn:oasis:names:tc:opendocument:xmlns:style:1.0";
            const string table = "urn:oasis:names:tc:opendocument:xmlns:table:1.0";
            const string text = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";

            // One automatic style for each distinct column width and row height, named by its value.
            var columnStyles = Worksheets.SelectMany(s => s.ColumnWidths.Values).Distinct().ToDictionary(w => w, w => "co" + w.ToString(CultureInfo.InvariantCulture));
            var rowStyles = Worksheets.SelectMany(s => s.RowHeights.Values).Distinct().ToDictionary(h => h, h => "ro" + h.ToString(CultureInfo.InvariantCulture));

            using var xml = XmlWriter.Create(content, new XmlWriterSettings { Encoding = new UTF8Encoding(false) });
            xml.WriteStartDocument();
            xml.WriteStartElement("office", "document-content", office);
            xml.WriteAttributeString("xmlns", "style", null, style);
            xml.WriteAttributeString("xmlns", "table", null, table);
            xml.WriteAttributeString("xmlns", "text", null, text);
            xml.WriteAttributeString("version", office, "1.2");
            xml.WriteStartElement("automatic-styles", office);
            void WriteStyle(string name, string family, string attribute, double points)
            {
                xml.WriteStartElement("style", "style", style);
                xml.WriteAttributeString("name", style, name);
                xml.WriteAttributeString("family", style, family);
                xml.WriteStartElement(family + "-properties", style);
                xml.WriteAttributeString(attribute, style, points.ToString(CultureInfo.InvariantCulture) + "pt");
                xml.WriteEndElement();
                xml.WriteEndElement();
            }
            foreach (var column in columnStyles)
                WriteStyle(column.Value, "table-column", "column-width", column.Key * 5.25);
            foreach (var row in rowStyles)
                WriteStyle(row.Value, "table-row", "row-height", row.Key);
            xml.WriteEndElement();
            xml.WriteStartElement("body", office);
            xml.WriteStartElement("spreadsheet", office);
            foreach (var sheet in Worksheets)
            {
                xml.WriteStartElement("table", table);
                xml.WriteAttributeString("name", table, sheet.Name);
                int lastColumn = Math.Max(sheet.Cells.MaxDataColumn, sheet.ColumnWidths.Keys.DefaultIfEmpty(-1).Max());
                for (int col = 0; col <= lastColumn; col++)
                {
                    xml.WriteStartElement("table-column", table);
                    if (sheet.ColumnWidths.TryGetValue(col, out double width))
                        xml.WriteAttributeString("style-name", table, columnStyles[width]);
                    xml.WriteEndElement();
                }
                foreach (var row in sheet.AllRows())
                {
                    xml.WriteStartElement("table-row", table);
                    if (sheet.RowHeights.TryGetValue(row.Index, out double height))
                        xml.WriteAttributeString("style-name", table, rowStyles[height]);
                    int last = row.Cells.Count == 0 ? 0 : row.Cells.Keys.Max();
                    for (int col = 0; col <= last; col++)
                    {
                        xml.WriteStartElement("table-cell", table);
                        var cell = row.Cells.GetValueOrDefault(col);
                        if (cell?.Value != null)
                        {
                            if (IsNumber(cell.Value))
                            {
                                xml.WriteAttributeString("value-type", office, "float");
                                xml.WriteAttributeString("value", office, Convert.ToString(cell.Value, CultureInfo.InvariantCulture));
                            }
                            else
                                xml.WriteAttributeString("value-type", office, "string");
                            foreach (var line in cell.StringValue.Split('\n'))
                                xml.WriteElementString("p", text, line.TrimEnd('\r'));
                        }
                        xml.WriteEndElement();
                    }
                    xml.WriteEndElement();
                }
                xml.WriteEndElement();
            }
            xml.WriteEndElement();
            xml.WriteEndElement();
            xml.WriteEndElement();
            xml.WriteEndDocument();
        }
    }
}
