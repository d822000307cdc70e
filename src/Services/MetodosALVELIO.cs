/*
 * Turns a flat query result into a report presentation table. Agrupar validates the configured
 * fields and copies the source schema, with every column nullable plus two marker columns for row
 * type and label. It then emits group header, stock, detail, subtotal and grand total rows in
 * output order. Grouping uses either one level of AgruparPor fields or the recursive
 * NivelesAgrupacion levels, which take precedence. Groups keep first-appearance order, so a table
 * passed through Ordenar first stays sorted. One set of stock keys is shared across the whole
 * call, so each article's stock row appears at most once.
 */
using System.Data;
using System.Globalization;
using ALVELIO.Informes.Lanzador.Models;

namespace ALVELIO.Informes.Lanzador.Services;

public static class MetodosALVELIO
{
    /// <summary>
    /// Every row Agrupar emits is tagged in this column with one of the row type constants below,
    /// and non-detail rows carry their visible text in the label column.
    /// </summary>
    public const string RowTypeColumn = "__ALVELIO_ROW_TYPE";
    public const string RowLabelColumn = "__ALVELIO_ROW_LABEL";
    public const string DetailRow = "detalle";
    public const string GroupRow = "grupo";
    public const string SubtotalRow = "subtotal";
    public const string GeneralTotalRow = "total";
    public const string StockRow = "existencias";

    /// <summary>
    /// When false, Agrupar returns the source table unchanged, without validation or marker
    /// columns.
    /// </summary>
    public static bool TienePresentacion(ReportDefinition report) =>
        report.Existencias != null ||
        report.Presentacion.AgruparPor.Count > 0 || report.Presentacion.NivelesAgrupacion.Count > 0 || report.Presentacion.Totales.Count > 0;

    /// <summary>
    /// Only boxed numeric primitives can count as zero; null, DBNull and strings such as "0" fall
    /// to the default arm and return false.
    /// </summary>
    public static bool EsCeroNumerico(object value) => value switch
    {
        byte v => v == 0,
        sbyte v => v == 0,
        short v => v == 0,
        ushort v => v == 0,
        int v => v == 0,
        uint v => v == 0,
        long v => v == 0,
        ulong v => v == 0,
        float v => v == 0,
        double v => v == 0,
        decimal v => v == 0,
        _ => false
    };

    /// <summary>
    /// Returns a new sorted copy and leaves the source untouched; a missing column throws
    /// InvalidDataException before any sorting.
    /// </summary>
    public static DataTable Ordenar(DataTable source, string field, bool descendente)
    {
        if (!source.Columns.Contains(field))
            throw new InvalidDataException($"No se puede ordenar: la consulta no devuelve '{field}'.");

        // Doubling ']' keeps bracketed names valid in the DataView sort expression, e.g. "a]b"
        // becomes "[a]]b] ASC".
        var escaped = field.Replace("]", "]]", StringComparison.Ordinal);
        using var view = new DataView(source) { Sort = $"[{escaped}] {(descendente ? "DESC" : "ASC")}" };
        return view.ToTable();
    }

    public static DataTable Agrupar(DataTable source, ReportDefinition report)
    {
        if (!TienePresentacion(report)) return source;

        ValidateFields(source, report);
        // Clone copies only the schema; columns are made nullable because marker and total rows
        // leave most cells empty.
        var result = source.Clone();
        foreach (DataColumn column in result.Columns)
            column.AllowDBNull = true;
        result.Columns.Add(RowTypeColumn, typeof(string));
        result.Columns.Add(RowLabelColumn, typeof(string));
        var shownStock = new HashSet<string>(StringComparer.Ordinal);

        // When nesting levels exist, AgruparPor is not used for building groups, though
        // ValidateFields still checks its fields.
        if (report.Presentacion.NivelesAgrupacion.Count > 0)
            AddNestedGroups(result, source.Rows.Cast<DataRow>().ToList(), report, 0, shownStock);
        else if (report.Presentacion.AgruparPor.Count == 0)
        {
            foreach (DataRow row in source.Rows)
                AddDetailRow(result, row, report, shownStock);
        }
        else
        {
            foreach (var group in BuildGroups(source.Rows.Cast<DataRow>(), report.Presentacion.AgruparPor))
            {
                var label = BuildGroupLabel(report, report.Presentacion.AgruparPor, group.Key.Values);
                AddMarkerRow(result, GroupRow, label);
                // Putting the stock row right after the header means the AddDetailRow calls below
                // find the key already shown and add no stock row of their own.
                if (report.Presentacion.AgruparPor.Contains("CODIGOARTICULO", StringComparer.OrdinalIgnoreCase))
                    AddStockRow(result, group.Rows[0], report, shownStock);

                foreach (var row in group.Rows)
                    AddDetailRow(result, row, report, shownStock);

                if (report.Presentacion.MostrarSubtotales && report.Presentacion.Totales.Count > 0)
                    AddTotalRow(result, group.Rows, report.Presentacion.Totales, SubtotalRow, "Subtotal · " + label);
            }
        }

        // The grand total is computed over the source rows, not the result rows, so subtotal rows
        // are never counted twice.
        if (report.Presentacion.MostrarTotalGeneral && report.Presentacion.Totales.Count > 0)
            AddTotalRow(result, source.Rows.Cast<DataRow>(), report.Presentacion.Totales, GeneralTotalRow, "TOTAL GENERAL");

        return result;
    }

    /// <summary>
    /// Each call handles one level; a recursive call receives only the current group's rows.
    /// </summary>
    private static void AddNestedGroups(DataTable result, IReadOnlyList<DataRow> rows, ReportDefinition report, int level, HashSet<string> shownStock)
    {
        // Un DataRow pertenece a un único grupo en cada nivel; por eso el recorrido
        // recursivo resulta O(filas × campos) y no O(filas²) para cada posible parent.
        var fields = report.Presentacion.NivelesAgrupacion[level];
        foreach (var group in BuildGroups(rows, fields))
        {
            var label = BuildGroupLabel(report, fields, group.Key.Values);
            // Four spaces per level, e.g. level 2 gives eight spaces before both the header and
            // the subtotal label.
            var indent = new string(' ', level * 4);
            AddMarkerRow(result, GroupRow, indent + label);
            if (fields.Contains("CODIGOARTICULO", StringComparer.OrdinalIgnoreCase))
                AddStockRow(result, group.Rows[0], report, shownStock);
            // Detail rows are written only at the deepest level, and each subtotal follows all of
            // its group's nested output.
            if (level + 1 < report.Presentacion.NivelesAgrupacion.Count)
                AddNestedGroups(result, group.Rows, report, level + 1, shownStock);
            else
                foreach (var row in group.Rows)
                    AddDetailRow(result, row, report, shownStock);
            if (report.Presentacion.MostrarSubtotales && report.Presentacion.Totales.Count > 0)
                AddTotalRow(result, group.Rows, report.Presentacion.Totales, SubtotalRow, indent + "Subtotal · " + label);
        }
    }

    /// <summary>
    /// Null cells are skipped first. For values 2, null and 4, conteo gives 2, suma 6 and media 3.
    /// With no values, conteo gives 0 and every other operation returns null, before the operation
    /// name is checked.
    /// </summary>
    public static object? Calcular(IEnumerable<DataRow> rows, string field, string operation)
    {
        var values = rows.Where(row => !row.IsNull(field)).Select(row => row[field]).ToList();
        if (operation.Equals("conteo", StringComparison.OrdinalIgnoreCase)) return values.Count;
        if (values.Count == 0) return null;
        // Minimo and maximo compare the raw values through IComparable, so they keep the column's
        // own type.
        if (operation.Equals("minimo", StringComparison.OrdinalIgnoreCase)) return values.Cast<IComparable>().MinBy(value => value);
        if (operation.Equals("maximo", StringComparison.OrdinalIgnoreCase)) return values.Cast<IComparable>().MaxBy(value => value);

        // Suma and media need numeric values; each is converted to decimal with the invariant
        // culture.
        var decimals = values.Select(value => Convert.ToDecimal(value, CultureInfo.InvariantCulture)).ToList();
        return operation.ToLowerInvariant() switch
        {
            "suma" => decimals.Sum(),
            "media" => decimals.Average(),
            _ => throw new InvalidDataException($"La operación de total '{operation}' no está soportada.")
        };
    }

    private static void ValidateFields(DataTable source, ReportDefinition report)
    {
        // Only grouping and total fields are checked here; BuildGroupLabel also needs a Columnas
        // entry for each grouping field, or First throws.
        foreach (var field in report.Presentacion.AgruparPor.Concat(report.Presentacion.NivelesAgrupacion.SelectMany(level => level)))
        {
            if (!source.Columns.Contains(field))
                throw new InvalidDataException($"No se puede agrupar: la consulta no devuelve '{field}'.");
        }

        foreach (var total in report.Presentacion.Totales.Where(total => !source.Columns.Contains(total.Campo)))
            throw new InvalidDataException($"No se puede calcular el total: la consulta no devuelve '{total.Campo}'.");
    }

    private static List<ReportGroup> BuildGroups(IEnumerable<DataRow> rows, IReadOnlyList<string> fields)
    {
        // Mantener una referencia por grupo evita recorrer todos los grupos por fila.
        var groups = new List<ReportGroup>();
        // The custom comparer is needed because the record's generated equality would compare the
        // arrays by reference.
        var groupsByKey = new Dictionary<GroupKey, ReportGroup>(new GroupKeyComparer());
        foreach (var row in rows)
        {
            // DBNull becomes null, so all empty cells of a field fall into the same group.
            var key = new GroupKey(fields.Select(field => row[field] is DBNull ? null : row[field]).ToArray());
            if (!groupsByKey.TryGetValue(key, out var group))
            {
                group = new ReportGroup(key);
                groupsByKey.Add(key, group);
                groups.Add(group);
            }

            group.Rows.Add(row);
        }

        return groups;
    }

    private static string BuildGroupLabel(ReportDefinition report, IReadOnlyList<string> fields, IReadOnlyList<object?> values)
    {
        var parts = new List<string>();
        for (var index = 0; index < fields.Count; index++)
        {
            var field = fields[index];
            var title = report.Columnas.First(column => column.Campo.Equals(field, StringComparison.OrdinalIgnoreCase)).Titulo;
            // Values are formatted with the current culture and trimmed; parts join like "Cliente:
            // 12  ·  Serie: A".
            var value = Convert.ToString(values[index], CultureInfo.CurrentCulture) ?? string.Empty;
            parts.Add($"{title}: {value.Trim()}");
        }

        return string.Join("  ·  ", parts);
    }

    private static void AddDetailRow(DataTable result, DataRow sourceRow, ReportDefinition report, HashSet<string> shownStock)
    {
        AddStockRow(result, sourceRow, report, shownStock);
        var row = result.NewRow();
        // Values are copied by column name, which matches because result was cloned from the
        // source schema.
        foreach (DataColumn column in sourceRow.Table.Columns) row[column.ColumnName] = sourceRow[column];
        row[RowTypeColumn] = DetailRow;
        // Stock fields are blanked on detail rows so stock figures appear only on the dedicated
        // stock row.
        if (report.Existencias != null)
            foreach (var field in ReportStockService.Fields) row[field] = DBNull.Value;
        result.Rows.Add(row);
    }

    private static void AddStockRow(DataTable result, DataRow sourceRow, ReportDefinition report, HashSet<string> shownStock)
    {
        // HashSet.Add returns false for a key already shown, which stops a second stock row for
        // the same article.
        if (report.Existencias == null || !shownStock.Add(ReportStockService.Key(sourceRow))) return;
        var row = result.NewRow();
        row[RowTypeColumn] = StockRow;
        // The company prefix is added only when CODIGOEMPRESA is a report column, matched
        // case-sensitively here.
        var empresa = report.Columnas.Any(c => c.Campo == "CODIGOEMPRESA") ? $"Empresa {sourceRow["CODIGOEMPRESA"]} · " : "";
        row[RowLabelColumn] = $"Existencias actuales · {empresa}{sourceRow["CODIGOARTICULO"]} · {sourceRow["DESCRIPCIONARTICULO"]}";
        foreach (var field in ReportStockService.Fields) row[field] = sourceRow[field];
        result.Rows.Add(row);
    }

    private static void AddMarkerRow(DataTable result, string rowType, string label)
    {
        var row = result.NewRow();
        row[RowTypeColumn] = rowType;
        row[RowLabelColumn] = label;
        result.Rows.Add(row);
    }

    private static void AddTotalRow(
        DataTable result,
        IEnumerable<DataRow> sourceRows,
        IReadOnlyList<ReportTotalDefinition> totals,
        string rowType,
        string label)
    {
        // Materialised once because Calcular enumerates the rows again for each total.
        var rows = sourceRows.ToList();
        var row = result.NewRow();
        row[RowTypeColumn] = rowType;
        row[RowLabelColumn] = label;
        foreach (var total in totals)
        {
            var value = Calcular(rows, total.Campo, total.Operacion);
            // A null result leaves the cell DBNull; otherwise the value is converted to the
            // column's type, e.g. a decimal average written into an int column.
            if (value is not null) row[total.Campo] = ConvertForColumn(value, result.Columns[total.Campo]!.DataType);
        }
        result.Rows.Add(row);
    }

    private static object ConvertForColumn(object value, Type targetType)
    {
        if (targetType == typeof(string))
            return Convert.ToString(value, CultureInfo.CurrentCulture) ?? string.Empty;

        // Nullable types are unwrapped so ChangeType receives a concrete target type.
        return Convert.ChangeType(value, Nullable.GetUnderlyingType(targetType) ?? targetType, CultureInfo.InvariantCulture);
    }

    private sealed class ReportGroup(GroupKey key)
    {
        public GroupKey Key { get; } = key;
        public List<DataRow> Rows { get; } = [];
    }

    private sealed record GroupKey(object?[] Values);

    private sealed class GroupKeyComparer : IEqualityComparer<GroupKey>
    {
        public bool Equals(GroupKey? x, GroupKey? y)
        {
            if (ReferenceEquals(x, y)) return true;
            if (x is null || y is null || x.Values.Length != y.Values.Length) return false;
            // The static object Equals compares boxed values by value and type, so int 1 and long
            // 1 differ, while two nulls match.
            return x.Values.Zip(y.Values).All(pair => Equals(pair.First, pair.Second));
        }

        public int GetHashCode(GroupKey value)
        {
            var hash = new HashCode();
            // Items are hashed in order, which keeps hashes consistent with the positional Equals
            // above.
            foreach (var item in value.Values) hash.Add(item);
            return hash.ToHashCode();
        }
    }
}
