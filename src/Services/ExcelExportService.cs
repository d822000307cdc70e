/*
 * Writes query results to a styled .xlsx workbook with ClosedXML. Export rejects empty data,
 * resolves and validates the chosen columns, then picks one of two layouts. The flat layout copies
 * the columns into a titled DataTable and inserts it as an Excel table. When the report has a
 * presentation, ExportPresented writes grouped, subtotal and stock rows cell by cell. Both layouts
 * put a title in row 1, a subtitle in row 2 and headings in row 4, freeze the top four rows, apply
 * number formats and clamp column widths before saving to the path.
 */
using System.Data;
using System.IO;
using ClosedXML.Excel;
using ALVELIO.Informes.Lanzador.Models;

namespace ALVELIO.Informes.Lanzador.Services;

/// <summary>
/// Exporta una consulta ya filtrada y limitada a un archivo .xlsx con formato profesional.
/// </summary>
public sealed class ExcelExportService
{
    /// <param name="path">Ruta completa del archivo .xlsx que se guardará.</param>
    /// <param name="report">Definición del informe que indica el título y las columnas.</param>
    /// <param name="source">Datos devueltos por la consulta.</param>
    /// <param name="fields">Campos elegidos por el usuario, en orden; null usa todos.</param>
    public void Export(string path, ReportDefinition report, DataTable source,
        IReadOnlyList<string>? fields = null)
    {
        // An empty result throws here, before any workbook is created, so no empty file is ever
        // saved.
        if (source.Rows.Count == 0)
        {
            throw new InvalidOperationException("No hay datos que exportar.");
        }

        // Columns are resolved before branching so both layouts use the same validated list in the
        // user's order.
        List<ReportColumnDefinition> columns = SelectColumns(report, fields);

        // The presented layout handles the whole export and returns, skipping the flat table
        // below.
        if (MetodosALVELIO.TienePresentacion(report))
        {
            ExportPresented(path, report, source, columns);
            return;
        }

        DataTable export = BuildExportTable(columns, source);

        using XLWorkbook wb = new();
        wb.Properties.Title = report.Nombre;
        wb.Properties.Company = "ALVELIO Servicios Web";

        IXLWorksheet ws = wb.Worksheets.Add(SafeWorksheetName(report.Nombre));
        // At least one column keeps the merged title and subtitle ranges valid.
        int cols = Math.Max(1, export.Columns.Count);

        // Cabecera: título, fecha y recuento.
        IXLRange title = ws.Range(1, 1, 1, cols).Merge();
        title.Value = report.Nombre;
        title.Style.Font.Bold = true;
        title.Style.Font.FontSize = 18;
        title.Style.Font.FontColor = XLColor.White;
        title.Style.Fill.BackgroundColor = XLColor.FromHtml("#18324F");
        title.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        ws.Row(1).Height = 32;

        IXLRange subtitle = ws.Range(2, 1, 2, cols).Merge();
        // N0 formats the row count with the current culture's group separator and no decimals.
        subtitle.Value = $"Exportado el {DateTime.Now:dd/MM/yyyy HH:mm} · {source.Rows.Count:N0} registros";
        subtitle.Style.Font.FontColor = XLColor.FromHtml("#687789");
        subtitle.Style.Font.Italic = true;

        // Tabla desde la fila 4 con los títulos de las columnas y estilo de tabla de Excel.
        IXLTable table = ws.Cell(4, 1).InsertTable(export, "Datos", true);
        table.Theme = XLTableTheme.TableStyleMedium2;
        table.ShowAutoFilter = true;
        // Freezing four rows keeps the title, subtitle, blank row 3 and the table headings visible
        // while scrolling.
        ws.SheetView.FreezeRows(4);

        // The export table starts at column A and follows the order of columns, so column i maps
        // to sheet column i + 1.
        for (int i = 0; i < columns.Count; i++)
        {
            string format = ToExcelFormat(columns[i].Formato);
            if (!string.IsNullOrEmpty(format))
            {
                ws.Column(i + 1).Style.NumberFormat.Format = format;
            }
        }

        // Widths are measured only up to row 500 to bound the cost. For example, 10 records
        // measure rows 1 to 14, and 2000 records measure rows 1 to 500.
        ws.Columns(1, cols).AdjustToContents(1, Math.Min(source.Rows.Count + 4, 500));
        for (int i = 1; i <= cols; i++)
        {
            // Adds padding and keeps widths between 11 and 45. A measured width of 8 becomes 11,
            // and 50 becomes 45.
            ws.Column(i).Width = Math.Clamp(ws.Column(i).Width + 1.5, 11, 45);
        }

        // Data rows run from 5 to count + 4, one row below the headings per record.
        ws.Rows(5, source.Rows.Count + 4).Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        wb.SaveAs(path);
    }

    private static void ExportPresented(string path, ReportDefinition report, DataTable source,
        List<ReportColumnDefinition> columns)
    {
        // The grouped table carries a row type and a row label column next to the data fields. It
        // drives every row written below.
        DataTable presented = MetodosALVELIO.Agrupar(source, report);

        using XLWorkbook wb = new();
        wb.Properties.Title = report.Nombre;
        wb.Properties.Company = "ALVELIO Servicios Web";

        IXLWorksheet ws = wb.Worksheets.Add(SafeWorksheetName(report.Nombre));
        int cols = columns.Count;

        IXLRange title = ws.Range(1, 1, 1, cols).Merge();
        title.Value = report.Nombre;
        title.Style.Font.Bold = true;
        title.Style.Font.FontSize = 18;
        title.Style.Font.FontColor = XLColor.White;
        title.Style.Fill.BackgroundColor = XLColor.FromHtml("#18324F");
        title.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        ws.Row(1).Height = 32;

        IXLRange subtitle = ws.Range(2, 1, 2, cols).Merge();
        subtitle.Value = $"Exportado el {DateTime.Now:dd/MM/yyyy HH:mm} · {source.Rows.Count:N0} registros";
        subtitle.Style.Font.FontColor = XLColor.FromHtml("#687789");
        subtitle.Style.Font.Italic = true;

        // Headings are styled by hand because this layout inserts no Excel table.
        for (int i = 0; i < columns.Count; i++)
        {
            IXLCell cell = ws.Cell(4, i + 1);
            cell.Value = columns[i].Titulo;
            cell.Style.Font.Bold = true;
            cell.Style.Font.FontColor = XLColor.White;
            cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#18324F");
            cell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        }

        ws.Row(4).Height = 27;
        // Total fields are matched case-insensitively, like the field names in SelectColumns.
        HashSet<string> totals = report.Presentacion!.Totales.Select(total => total.Campo)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Label column is the first 1-based column that is neither a total nor a stock field. When
        // FindIndex finds none it returns -1, so the result is 0. For example, with [Importe
        // (total), Cliente] the label goes in column 2.
        int labelColumn = columns.FindIndex(column => !totals.Contains(column.Campo)
            && !ReportStockService.Fields.Contains(column.Campo)) + 1;
        int row = 5;
        foreach (DataRow sourceRow in presented.Rows)
        {
            // A missing row type is treated as a detail row.
            string rowType = Convert.ToString(sourceRow[MetodosALVELIO.RowTypeColumn]) ?? MetodosALVELIO.DetailRow;
            string rowLabel = Convert.ToString(sourceRow[MetodosALVELIO.RowLabelColumn]) ?? string.Empty;
            // Group rows show only their label, in a full-width merged band.
            if (rowType == MetodosALVELIO.GroupRow)
            {
                IXLRange group = ws.Range(row, 1, row, cols).Merge();
                group.Value = rowLabel;
                group.Style.Font.Bold = true;
                group.Style.Font.FontColor = XLColor.FromHtml("#18324F");
                group.Style.Fill.BackgroundColor = XLColor.FromHtml("#E1EBF7");
                group.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                ws.Row(row).Height = 24;
            }
            else
            {
                for (int i = 0; i < columns.Count; i++)
                {
                    // Subtotal, total and stock rows write their values here too, before the label
                    // and styling below are applied.
                    WriteCellValue(ws.Cell(row, i + 1), sourceRow[columns[i].Campo]);
                }

                bool summaryRow = rowType == MetodosALVELIO.SubtotalRow || rowType == MetodosALVELIO.GeneralTotalRow || rowType == MetodosALVELIO.StockRow;
                if (summaryRow)
                {
                    // The label overwrites the value in the label column. When no label column
                    // exists, the label becomes a cell comment on column A so no value is lost.
                    if (labelColumn > 0) ws.Cell(row, labelColumn).Value = rowLabel;
                    else ws.Cell(row, 1).GetComment().AddText(rowLabel);
                    if (rowType == MetodosALVELIO.StockRow)
                    {
                        // If the stock field sits at index 3, stockColumn is 4, and columns 1 to 3
                        // are merged to hold the label.
                        int stockColumn = columns.FindIndex(column => ReportStockService.Fields.Contains(
                            column.Campo, StringComparer.OrdinalIgnoreCase)) + 1;
                        if (stockColumn > 1) ws.Range(row, 1, row, stockColumn - 1).Merge().Value = rowLabel;
                    }
                    IXLRange summary = ws.Range(row, 1, row, cols);
                    summary.Style.Font.Bold = true;
                    // The general total gets a darker fill than subtotal and stock rows.
                    summary.Style.Fill.BackgroundColor = rowType == MetodosALVELIO.GeneralTotalRow
                        ? XLColor.FromHtml("#D1E0F1")
                        : XLColor.FromHtml("#F0F5FB");
                    summary.Style.Border.TopBorder = XLBorderStyleValues.Medium;
                    summary.Style.Border.TopBorderColor = XLColor.FromHtml("#9FB5CC");
                }
            }

            // The row counter advances for every grouped row, group headers included.
            row++;
        }

        for (int col = 0; col < columns.Count; col++)
        {
            string format = ToExcelFormat(columns[col].Formato);
            if (!string.IsNullOrEmpty(format)) ws.Column(col + 1).Style.NumberFormat.Format = format;
        }

        ws.SheetView.FreezeRows(4);
        // After the loop, row is one past the last written row, and it is used as the measuring
        // limit.
        ws.Columns(1, cols).AdjustToContents(1, Math.Min(row, 500));
        for (int i = 1; i <= cols; i++) ws.Column(i).Width = Math.Clamp(ws.Column(i).Width + 1.5, 11, 45);
        wb.SaveAs(path);
    }

    /// <summary>
    /// Null and DBNull leave the cell empty. Integer types are converted to double so they are
    /// stored as numbers. Any other type is written as its string form.
    /// </summary>
    private static void WriteCellValue(IXLCell cell, object? value)
    {
        if (value is null or DBNull)
        {
            return;
        }

        switch (value)
        {
            case string text: cell.Value = text; break;
            case bool boolean: cell.Value = boolean; break;
            case DateTime date: cell.Value = date; break;
            case decimal number: cell.Value = number; break;
            case double number: cell.Value = number; break;
            case float number: cell.Value = number; break;
            case byte or short or int or long or sbyte or ushort or uint or ulong:
                cell.Value = Convert.ToDouble(value);
                break;
            default: cell.Value = Convert.ToString(value) ?? string.Empty; break;
        }
    }

    /// <summary>
    /// A null field list returns the report's own column list unchanged.
    /// </summary>
    private static List<ReportColumnDefinition> SelectColumns(ReportDefinition report, IReadOnlyList<string>? fields)
    {
        if (fields == null)
        {
            return report.Columnas;
        }

        // ToDictionary throws if the report defines two columns whose names differ only by case.
        Dictionary<string, ReportColumnDefinition> available = report.Columnas
            .ToDictionary(column => column.Campo, StringComparer.OrdinalIgnoreCase);
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        // Rejects an empty list, blank names, unknown fields and repeats. seen.Add returns false
        // on a second occurrence, so "Total" followed by "total" fails.
        if (fields.Count == 0 || fields.Any(field =>
            string.IsNullOrWhiteSpace(field) || !available.ContainsKey(field) || !seen.Add(field)))
        {
            throw new InvalidDataException("La exportación debe incluir columnas disponibles, sin repeticiones.");
        }

        // Definitions come from the report, but the order is the user's.
        return fields.Select(field => available[field]).ToList();
    }

    /// <summary>Copia solo los campos elegidos, con su título como cabecera, y no los controles internos.</summary>
    private static DataTable BuildExportTable(List<ReportColumnDefinition> columns, DataTable source)
    {
        DataTable table = new("Datos");
        foreach (ReportColumnDefinition column in columns)
        {
            // Every selected field must exist in the query result, or the export stops before any
            // rows are copied.
            if (!source.Columns.Contains(column.Campo))
            {
                throw new InvalidDataException($"La consulta no ha devuelto la columna '{column.Campo}'.");
            }

            // Columns are named by their title, which becomes the Excel heading. They keep the
            // source type so cells stay numeric or date rather than text. Two columns with the
            // same title make DataTable throw.
            table.Columns.Add(column.Titulo, source.Columns[column.Campo]!.DataType);
        }

        foreach (DataRow source_row in source.Rows)
        {
            DataRow row = table.NewRow();
            for (int i = 0; i < columns.Count; i++)
            {
                // Values are copied by position, matching the column order added above.
                row[i] = source_row[columns[i].Campo];
            }

            table.Rows.Add(row);
        }

        return table;
    }

    /// <summary>
    /// Excel sheet names cannot contain these characters or exceed 31 characters. "Ventas/Compras"
    /// becomes "Ventas_Compras", and longer names are cut at 31.
    /// </summary>
    private static string SafeWorksheetName(string name)
    {
        char[] invalidCharacters = [':', '\\', '/', '?', '*', '[', ']'];
        string value = new(name.Select(character => invalidCharacters.Contains(character) ? '_' : character).ToArray());
        return value[..Math.Min(value.Length, 31)];
    }

    /// <summary>
    /// Format codes are matched case-insensitively, so "dd/MM/yyyy" matches. Each result has
    /// positive, negative, zero and text sections, and the empty zero section leaves zero cells
    /// blank. Unknown codes return an empty string, which callers skip.
    /// </summary>
    private static string ToExcelFormat(string format)
    {
        return format.ToUpperInvariant() switch
        {
            "N2" => "#,##0.00;-#,##0.00;;@",
            "N0" => "#,##0;-#,##0;;@",
            "C2" => "#,##0.00 [$€-es-ES];-#,##0.00 [$€-es-ES];;@",
            "DD/MM/YYYY" => "dd/mm/yyyy",
            _ => ""
        };
    }
}
