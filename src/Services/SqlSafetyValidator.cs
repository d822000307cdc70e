using System.IO;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace ALVELIO.Informes.Lanzador.Services;

/// <summary>
/// Capa independiente de seguridad: las SELECT son configurables, pero no
/// pueden convertirse en fuente de escritura, automatización ni ajenas a las
/// tablas autorizadas. No sustituye permisos específicos de SQL Server.
/// </summary>
public static partial class SqlSafetyValidator
{
    public static void Validate(string? query, IEnumerable<string> allowedTables)
    {
        if (string.IsNullOrWhiteSpace(query) || query.Length > 100_000) throw Rejected();
        string sql = query.Trim();
        // These text checks run before parsing and cover the whole text, including string literals
        // and identifiers. A literal containing ';' or a column named like a forbidden word is
        // rejected too.
        if (sql.Contains(';', StringComparison.Ordinal) || sql.Contains("--", StringComparison.Ordinal) || sql.Contains("/*", StringComparison.Ordinal)
            || ForbiddenSqlRegex().IsMatch(sql) || FromSubqueryRegex().IsMatch(sql) || TableValuedFunctionRegex().IsMatch(sql)) throw Rejected();

        var parser = new TSql180Parser(initialQuotedIdentifiers: true);
        TSqlFragment fragment;
        IList<ParseError> errors;
        using (var reader = new StringReader(sql)) fragment = parser.Parse(reader, out errors);
        var rowLimit = 0;
        // Requires one batch with one plain SELECT: no CTE, no INTO, no set operation, and a TOP
        // that is neither PERCENT nor WITH TIES and is an integer literal.
        bool validStatement = errors.Count == 0 && fragment is TSqlScript script
            && script.Batches.Count == 1 && script.Batches[0].Statements.Count == 1
            && script.Batches[0].Statements[0] is SelectStatement { WithCtesAndXmlNamespaces: null } statement
            && statement.QueryExpression is QuerySpecification specification
            && statement.Into is null
            && specification.TopRowFilter is { Percent: false, WithTies: false } && TryReadTop(specification.TopRowFilter.Expression, out rowLimit);
        // Exactly one SELECT token rules out subqueries in any clause, not only in FROM.
        if (!validStatement || rowLimit is < 1 or > 5000
            || fragment.ScriptTokenStream.Count(token => token.TokenType == TSqlTokenType.Select) != 1) throw Rejected();

        var allowed = allowedTables.Select(NormalizeTableName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Table names come from the parsed query, so a table after a comma or a bracketed name
        // with spaces is checked too; "[dbo].[Ventas]" becomes "dbo.Ventas".
        var sources = new TableVisitor();
        fragment.Accept(sources);
        if (sources.FunctionSource) throw Rejected();
        var tables = sources.Tables;
        if (tables.Count == 0) throw new InvalidDataException("La consulta no contiene una tabla reconocible.");
        string? rejected = tables.FirstOrDefault(table => !IsAllowedTable(table, allowed));
        if (rejected is not null) throw new InvalidDataException($"La tabla '{rejected}' no está autorizada en la configuración local.");
    }

    private static bool TryReadTop(ScalarExpression expression, out int top)
    {
        top = 0;
        while (expression is ParenthesisExpression parenthesized) expression = parenthesized.Expression;
        // Redundant parentheses are unwrapped, so TOP ((50)) reads as 50. A literal beyond the int
        // range fails to parse and is rejected.
        return expression is IntegerLiteral literal && int.TryParse(literal.Value, out top);
    }

    private static bool IsAllowedTable(string table, HashSet<string> allowed)
    {
        if (allowed.Contains(table)) return true;
        int firstDot = table.IndexOf('.');
        // A "schema.*" entry covers only two-part names. With "dbo.*", "dbo.Ventas" passes, but
        // "Ventas" and "S200.dbo.Ventas" need their own entries.
        return firstDot > 0 && table.IndexOf('.', firstDot + 1) < 0 && allowed.Contains(table[..firstDot] + ".*");
    }

    private static string NormalizeTableName(string value) => value.Replace("[", "", StringComparison.Ordinal)
        .Replace("]", "", StringComparison.Ordinal).Trim();

    private static InvalidDataException Rejected() => new(
        "La consulta ha sido rechazada: sólo se admite una única sentencia SELECT TOP de hasta 5.000 filas, sin escritura, ejecución, subconsultas, uniones, comentarios ni bloqueos de actualización.");
    // Las palabras deliberadamente amplias evitan que identificadores como
    // "ALTER" oculten sentencias peligrosas mezcladas con una SELECT permitida.
    [GeneratedRegex(@"\b(INSERT|UPDATE|DELETE|DROP|ALTER|CREATE|MERGE|EXEC(?:UTE)?|TRUNCATE|GRANT|DENY|REVOKE|INTO|OPENROWSET|OPENQUERY|OPENDATASOURCE|OPENXML|BULK|WAITFOR|UNION|INTERSECT|EXCEPT|DBCC|BACKUP|RESTORE|SHUTDOWN|KILL|USE|SET|DECLARE|RAISERROR|THROW|UPDLOCK|XLOCK|TABLOCKX|HOLDLOCK|APPLY)\b|\bNEXT\s+VALUE\s+FOR\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ForbiddenSqlRegex();
    [GeneratedRegex(@"\b(?:FROM|JOIN)\s*\(", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex FromSubqueryRegex();
    /// <summary>
    /// Rejects table-valued function calls such as "FROM dbo.f(" before parsing; one after a comma
    /// is found by <see cref="TableVisitor"/>.
    /// </summary>
    [GeneratedRegex(@"\b(?:FROM|JOIN)\s+(?:\[[A-Za-z0-9_]+\]|[A-Za-z0-9_]+)(?:\.(?:\[[A-Za-z0-9_]+\]|[A-Za-z0-9_]+)){0,2}\s*\(", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex TableValuedFunctionRegex();

    private sealed class TableVisitor : TSqlFragmentVisitor
    {
        public List<string> Tables { get; } = [];
        /// <summary>
        /// A table-valued function reads tables that the allow-list cannot see.
        /// </summary>
        public bool FunctionSource { get; private set; }

        public override void ExplicitVisit(NamedTableReference node) =>
            Tables.Add(string.Join(".", node.SchemaObject.Identifiers.Select(identifier => identifier.Value)));
        public override void ExplicitVisit(SchemaObjectFunctionTableReference node) => FunctionSource = true;
    }
}
