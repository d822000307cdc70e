/*
 * Checks a report's separate stock query against its sales query, then attaches per-article stock
 * balances to the sales rows. Key is the join rule used throughout: it reduces a row's company and
 * article to one string, which EncodeKeys collects from the sales rows and Merge uses to pair
 * stock rows with sales rows. Merge writes into the balance columns that AddColumns creates, so
 * AddColumns must run on the sales table first. Every check throws InvalidDataException, and no
 * balance is ever defaulted.
 */
using System.Data;
using System.Globalization;
using System.IO;
using ALVELIO.Informes.Lanzador.Models;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace ALVELIO.Informes.Lanzador.Services;

/// <summary>
/// Valida la capa independiente de existencias y adapta sus filas al
/// modelo de varios saldos del informe.
/// </summary>
internal static class ReportStockService
{
    /// <summary>
    /// The only variable the stock query may reference, and a name no report filter may use.
    /// </summary>
    internal const string KeyParameter = "@F12ClavesStock";
    /// <summary>
    /// Each field must be exactly one report column and one stock-query alias, never a sales alias
    /// or a total; Merge copies values in this order.
    /// </summary>
    internal static readonly string[] Fields =
    [
        "STOCKACTUAL",
        "TOTALPENDIENTESERVIR",
        "TOTALPENDIENTERECIBIR",
        "STOCKVIRTUAL"
    ];

    /// <summary>
    /// Throws when the report has no stock query, or when that query fails the shared SQL safety
    /// check against the same table list.
    /// </summary>
    internal static void ValidateDefinition(ReportDefinition report, IEnumerable<string> tables)
    {
        ReportStockDefinition snapshot = report.Existencias
            ?? throw new InvalidDataException("Falta la consulta de existencias.");
        SqlSafetyValidator.Validate(snapshot.Consulta, tables);
        // Totals over balances are refused because balances are per article, so summing them
        // across sales rows would count the same stock repeatedly.
        if (report.Filtros.Any(f => f.Parametro.Equals(KeyParameter, StringComparison.OrdinalIgnoreCase))
            || report.Presentacion.Totales.Any(t => Fields.Contains(t.Campo, StringComparer.OrdinalIgnoreCase))
            || Fields.Any(field => report.Columnas.Count(c => c.Campo.Equals(field, StringComparison.OrdinalIgnoreCase)) != 1))
            throw new InvalidDataException("Las existencias son saldos por artículo: no se admiten filtros internos ni totales aditivos.");

        QuerySpecification sales = Parse(report.Consulta);
        QuerySpecification query = Parse(snapshot.Consulta);
        var variables = new Variables();
        query.Accept(variables);
        // SetEquals makes the key parameter both required and exclusive, so a query with no
        // variable also fails.
        if (!variables.Names.SetEquals([KeyParameter]))
            throw new InvalidDataException("Las existencias deben consultar únicamente las claves de empresa/artículo del resultado, sin filtros de ventas.");
        // Only explicit aliases count: an unaliased column has a null ColumnName and is never
        // matched.
        RequireAliases(sales, "CODIGOEMPRESA", "CODIGOARTICULO");
        RequireAliases(query, ["CODIGOEMPRESA", "CODIGOARTICULO", .. Fields]);
        var salesAliases = sales.SelectElements.OfType<SelectScalarExpression>()
            .Select(x => x.ColumnName?.Value)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (Fields.Any(salesAliases.Contains))
            throw new InvalidDataException("Las ventas no deben incluir saldos calculados antes de agregar.");
    }

    private static QuerySpecification Parse(string sql)
    {
        var parser = new TSql160Parser(initialQuotedIdentifiers: true);
        var script = (TSqlScript)parser.Parse(new StringReader(sql), out IList<ParseError> errors);
        // Only a lone SELECT whose body is a plain query specification passes; a union or
        // parenthesized query is rejected.
        if (errors.Count == 0 && script.Batches.Single().Statements.Single() is SelectStatement statement
            && statement.QueryExpression is QuerySpecification query) return query;
        throw new InvalidDataException("Consulta de ventas y existencias no válida.");
    }

    private static void RequireAliases(QuerySpecification query, params string[] expected)
    {
        var aliases = query.SelectElements.OfType<SelectScalarExpression>()
            .Select(x => x.ColumnName?.Value).ToArray();
        // Case-insensitive and exact: an alias that appears twice fails just like a missing one.
        if (expected.Any(field => aliases.Count(alias => string.Equals(alias, field, StringComparison.OrdinalIgnoreCase)) != 1))
            throw new InvalidDataException("Faltan claves o columnas únicas de empresa/artículo y existencias.");
    }

    internal static string Key(DataRow row)
    {
        if (!row.Table.Columns.Contains("CODIGOEMPRESA") || !row.Table.Columns.Contains("CODIGOARTICULO")
            || row.IsNull("CODIGOEMPRESA") || row.IsNull("CODIGOARTICULO"))
            throw new InvalidDataException("La consulta debe devolver empresa y artículo para asociar existencias.");
        // Going through int makes 1, 1.0 and "01" all give "1", so differently typed columns still
        // match.
        string empresa = Convert.ToInt32(row["CODIGOEMPRESA"], CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
        // Only trailing spaces are trimmed, so padded char codes match; case and leading spaces
        // are kept because keys are compared ordinally.
        string articulo = Convert.ToString(row["CODIGOARTICULO"], CultureInfo.InvariantCulture)!.TrimEnd(' ');
        if (articulo.Length > 100) throw new InvalidDataException("Código de artículo no válido para consultar existencias.");
        // Example: company 1 with article "A1  " becomes "1:A1", encoded as
        // "31003A0041003100". The hex output never contains '|'.
        return Convert.ToHexString(System.Text.Encoding.Unicode.GetBytes($"{empresa}:{articulo}"));
    }

    internal static string EncodeKeys(DataTable table)
    {
        if (table.Rows.Count > 5000) throw new InvalidDataException("Demasiadas filas para asociar existencias.");
        // Duplicate keys collapse, and the surrounding pipes delimit every key on both sides; an
        // empty table gives "||".
        return "|" + string.Join('|', table.Rows.Cast<DataRow>().Select(Key).Distinct(StringComparer.Ordinal)) + "|";
    }

    internal static void AddColumns(DataTable table)
    {
        foreach (string field in Fields)
        {
            if (table.Columns.Contains(field)) throw new InvalidDataException("Las ventas ya contienen columnas de existencias.");
            table.Columns.Add(field, typeof(decimal));
        }
    }

    internal static void Merge(DataTable sales, DataTable snapshot)
    {
        foreach (string field in Fields)
            if (!snapshot.Columns.Contains(field)) throw new InvalidDataException("Faltan columnas de existencias.");
        // Sales keys may repeat; the set holds each article once.
        var expected = sales.Rows.Cast<DataRow>().Select(Key).ToHashSet(StringComparer.Ordinal);
        var values = new Dictionary<string, decimal[]>(StringComparer.Ordinal);
        foreach (DataRow row in snapshot.Rows)
        {
            string key = Key(row);
            // A key outside the sales set is rejected before any balance is read; a null balance
            // throws its own message; a second row for the same key makes TryAdd fail.
            if (!expected.Contains(key) || !values.TryAdd(key, Fields.Select(field => row.IsNull(field)
                    ? throw new InvalidDataException("Saldo de existencias no informado.")
                    : Convert.ToDecimal(row[field], CultureInfo.InvariantCulture)).ToArray()))
                throw new InvalidDataException("Las existencias contienen claves ajenas o duplicadas de empresa/artículo.");
        }
        // Every sales article must have a stock row.
        if (!expected.SetEquals(values.Keys))
            throw new InvalidDataException("Faltan existencias para algunos artículos. No se sustituirán por ceros.");
        // The lookup cannot miss because the key sets were just proven equal.
        foreach (DataRow row in sales.Rows)
            for (int i = 0; i < Fields.Length; i++) row[Fields[i]] = values[Key(row)][i];
    }

    private sealed class Variables : TSqlFragmentVisitor
    {
        /// <summary>
        /// Collects every variable referenced anywhere in the visited query, case-insensitively.
        /// </summary>
        public override void ExplicitVisit(VariableReference node) => Names.Add(node.Name);
        internal HashSet<string> Names { get; } = new(StringComparer.OrdinalIgnoreCase);
    }
}
