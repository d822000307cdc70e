/*
 * For one customer code only, checks a report catalog before use. It requires a given ERP product,
 * catalog version 1.2 or later and no company parameter. It then parses every report, stock and
 * filter-options query and rejects any query that does not pin each table to CodigoEmpresa = 16.
 * EnsureCompany16 runs CompanyVisitor over one parsed query, and that visitor asks a fresh
 * SourceVisitor for the tables and join links of each SELECT block. A table passes when its WHERE
 * clause forces the literal 16, or when a CodigoEmpresa join equality links it to a table that
 * passes.
 */
using ALVELIO.Informes.Lanzador.Models;
using System.IO;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace ALVELIO.Informes.Lanzador.Services;

internal static class CustomerCatalogPolicy
{
    /// <summary>
    /// For the matching code, the first failure throws InvalidDataException; for any other code
    /// nothing is checked.
    /// </summary>
    internal static void Validate(ReportCatalog catalog, ErpProduct erp, string code)
    {
        if (!string.Equals(code, "LUCKY", StringComparison.OrdinalIgnoreCase)) return;

        // The @Empresa test is a plain text search, so the token also counts inside a comment or
        // string literal. Version.TryParse needs at least two parts: "1" fails, "1.1" is below
        // 1.2, and "1.2" and "1.10" pass.
        if (erp != ErpProduct.Sage200 ||
            !Version.TryParse(catalog.Version, out var version) || version < new Version(1, 2) ||
            catalog.Informes.Any(report => report.Filtros.Any(filter => filter.Parametro.Equals("@Empresa", StringComparison.OrdinalIgnoreCase)) ||
                report.Consulta.Contains("@Empresa", StringComparison.OrdinalIgnoreCase) ||
                report.Filtros.Any(filter => filter.Opciones?.Consulta.Contains("@Empresa", StringComparison.OrdinalIgnoreCase) == true))) throw new InvalidDataException("Actualice el catálogo de Ixrilix: se requiere la versión restringida a empresa 16, sin selector de empresa.");

        foreach (var report in catalog.Informes)
        {
            EnsureCompany16(report.Consulta);
            if (report.Existencias is not null) EnsureCompany16(report.Existencias.Consulta);
            foreach (var filter in report.Filtros.Where(filter => filter.Opciones is not null)) EnsureCompany16(filter.Opciones!.Consulta);
        }
    }

    private static void EnsureCompany16(string sql)
    {
        var parser = new TSql160Parser(true);
        var fragment = parser.Parse(new StringReader(sql), out var errors);
        // Blank text is rejected here even when the parser reports no errors.
        if (errors.Count > 0 || string.IsNullOrWhiteSpace(sql)) throw new InvalidDataException("Consulta de Ixrilix no válida.");
        var visitor = new CompanyVisitor();
        fragment.Accept(visitor);
        // Queries stays zero when the text holds no SELECT block, as with a lone procedure call,
        // so such text fails even though no block failed.
        if (visitor.Queries == 0 || !visitor.Valid) throw new InvalidDataException("Todas las consultas y búsquedas de Ixrilix deben restringir cada tabla a CodigoEmpresa = 16.");
    }

    /// <summary>
    /// Valid starts true and each rule can only clear it, so one failing block or statement fails
    /// the whole query.
    /// </summary>
    private sealed class CompanyVisitor : TSqlFragmentVisitor
    {
        public int Queries { get; private set; }
        public bool Valid { get; private set; } = true;

        /// <summary>
        /// Runs once per SELECT block, including nested blocks and each UNION branch, because
        /// base.ExplicitVisit at the end walks into the children.
        /// </summary>
        public override void ExplicitVisit(QuerySpecification node)
        {
            Queries++;
            var sources = new SourceVisitor();
            node.FromClause?.Accept(sources);
            // A block without FROM yields no aliases and fails.
            if (sources.Aliases.Count == 0 || sources.Unsupported) Valid = false;
            // A bare CodigoEmpresa is accepted only when the block has one table, since with
            // several tables it names no table.
            var restricted = sources.Aliases.Where(alias => RequiresCompany16(node.WhereClause?.SearchCondition, alias, sources.Aliases.Count == 1)).ToHashSet(StringComparer.OrdinalIgnoreCase);
            bool changed;
            // Spreads the restriction until a pass adds nothing. For FROM a JOIN b ON
            // b.CodigoEmpresa = a.CodigoEmpresa WHERE a.CodigoEmpresa = 16, the set starts as {a}
            // and the first pass adds b.
            do
            {
                changed = false;
                foreach (var (left, right) in sources.Edges)
                {
                    if (restricted.Contains(left)) changed |= restricted.Add(right);
                    if (restricted.Contains(right)) changed |= restricted.Add(left);
                }
                // Left-join links carry the restriction only from the preserved side to the joined
                // side.
                foreach (var (preserved, joined) in sources.OptionalEdges)
                    if (restricted.Contains(preserved)) changed |= restricted.Add(joined);
            } while (changed);
            if (sources.Aliases.Any(alias => !restricted.Contains(alias))) Valid = false;
            base.ExplicitVisit(node);
        }

        /// <summary>
        /// A procedure call or data change beside the SELECT would run unchecked.
        /// </summary>
        public override void Visit(TSqlStatement node)
        {
            if (node is not SelectStatement) Valid = false;
        }
    }

    private sealed class SourceVisitor : TSqlFragmentVisitor
    {
        public HashSet<string> Aliases { get; } = new(StringComparer.OrdinalIgnoreCase);
        public List<(string Left, string Right)> Edges { get; } = new();
        public List<(string Preserved, string Joined)> OptionalEdges { get; } = new();
        public bool Unsupported { get; private set; }

        public override void ExplicitVisit(NamedTableReference node)
        {
            var alias = node.Alias?.Value ?? node.SchemaObject.BaseIdentifier.Value;
            // Two sources with the same key, such as a table joined to itself without aliases,
            // cannot be told apart and are refused.
            if (!Aliases.Add(alias)) Unsupported = true;
        }
        /// <summary>
        /// This override does not call base, so the inner SELECT of a derived table is not scanned
        /// here.
        /// </summary>
        public override void ExplicitVisit(QueryDerivedTable node) => Unsupported = true;

        /// <summary>
        /// Any other source but a join, such as a table-valued or rowset function or a table
        /// variable, cannot be checked for CodigoEmpresa. Named tables have their own visit.
        /// </summary>
        public override void Visit(TableReference node)
        {
            if (node is not JoinTableReference and not JoinParenthesisTableReference) Unsupported = true;
        }

        public override void ExplicitVisit(QualifiedJoin node)
        {
            if (node.QualifiedJoinType == QualifiedJoinType.Inner) { CollectEdges(node.SearchCondition); }
            else if (node.QualifiedJoinType == QualifiedJoinType.LeftOuter && node.SecondTableReference is NamedTableReference secondTable)
            {
                // For a left join to a named table, one visitor gathers the aliases on the left
                // side and another pulls the CodigoEmpresa equalities from ON. Only equalities
                // between a left alias and the right table are kept, as (preserved, joined). Any
                // other outer or cross-apply form marks the clause unsupported.
                var left = new SourceVisitor();
                node.FirstTableReference.Accept(left);
                var rightAlias = secondTable.Alias?.Value ?? secondTable.SchemaObject.BaseIdentifier.Value;
                var joinCondition = new SourceVisitor();
                joinCondition.CollectEdges(node.SearchCondition);
                foreach (var edge in joinCondition.Edges)
                {
                    if (left.Aliases.Contains(edge.Left) && edge.Right.Equals(rightAlias, StringComparison.OrdinalIgnoreCase)) OptionalEdges.Add((edge.Left, edge.Right));
                    if (left.Aliases.Contains(edge.Right) && edge.Left.Equals(rightAlias, StringComparison.OrdinalIgnoreCase)) OptionalEdges.Add((edge.Right, edge.Left));
                }
            }
            else Unsupported = true;
            base.ExplicitVisit(node);
        }

        /// <summary>
        /// Only equalities reached through parentheses and AND count. An OR branch, a literal or a
        /// column name that is not two-part adds no link.
        /// </summary>
        private void CollectEdges(BooleanExpression expression)
        {
            if (expression is BooleanParenthesisExpression parenthesis) { CollectEdges(parenthesis.Expression); return; }
            if (expression is BooleanBinaryExpression { BinaryExpressionType: BooleanBinaryExpressionType.And } and) { CollectEdges(and.FirstExpression); CollectEdges(and.SecondExpression); return; }
            if (expression is not BooleanComparisonExpression { ComparisonType: BooleanComparisonType.Equals } comparison) return;
            if (comparison.FirstExpression is not ColumnReferenceExpression left || comparison.SecondExpression is not ColumnReferenceExpression right) return;
            var leftIds = left.MultiPartIdentifier?.Identifiers;
            var rightIds = right.MultiPartIdentifier?.Identifiers;
            if (leftIds is { Count: 2 } && rightIds is { Count: 2 } && leftIds[1].Value.Equals("CodigoEmpresa", StringComparison.OrdinalIgnoreCase) && rightIds[1].Value.Equals("CodigoEmpresa", StringComparison.OrdinalIgnoreCase)) Edges.Add((leftIds[0].Value, rightIds[0].Value));
        }
    }

    /// <summary>
    /// Under AND one side is enough, and under OR both sides must force 16. NOT, IN, &lt;&gt; and a
    /// missing WHERE (null) all count as no restriction.
    /// </summary>
    private static bool RequiresCompany16(BooleanExpression? expression, string alias, bool singleTable) => expression switch
    {
        BooleanParenthesisExpression p => RequiresCompany16(p.Expression, alias, singleTable),
        BooleanBinaryExpression { BinaryExpressionType: BooleanBinaryExpressionType.And } b => RequiresCompany16(b.FirstExpression, alias, singleTable) || RequiresCompany16(b.SecondExpression, alias, singleTable),
        BooleanBinaryExpression { BinaryExpressionType: BooleanBinaryExpressionType.Or } b => RequiresCompany16(b.FirstExpression, alias, singleTable) && RequiresCompany16(b.SecondExpression, alias, singleTable),
        BooleanComparisonExpression { ComparisonType: BooleanComparisonType.Equals } c => (IsCompanyColumn(c.FirstExpression, alias, singleTable) && Is16(c.SecondExpression)) || (IsCompanyColumn(c.SecondExpression, alias, singleTable) && Is16(c.FirstExpression)),
        _ => false
    };
    /// <summary>
    /// Only an integer literal matches; a parameter or the string '16' does not.
    /// </summary>
    private static bool Is16(ScalarExpression? expression) => expression is IntegerLiteral { Value: "16" };
    private static bool IsCompanyColumn(ScalarExpression? expression, string alias, bool singleTable)
    {
        if (expression is not ColumnReferenceExpression column) return false;
        var identifiers = column.MultiPartIdentifier?.Identifiers;
        if (identifiers is null || !identifiers[^1].Value.Equals("CodigoEmpresa", StringComparison.OrdinalIgnoreCase)) return false;
        // Because && binds tighter than ||, the column passes as alias.CodigoEmpresa, or as a bare
        // name in a single-table block. A schema-qualified three-part name fails.
        return identifiers.Count == 2 && identifiers[0].Value.Equals(alias, StringComparison.OrdinalIgnoreCase) || singleTable && identifiers.Count == 1;
    }
}
