// Stand-in for Microsoft.Data.SqlClient running on SQLite for this machine (see README.md).
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace Microsoft.Data.SqlClient;

/// <summary>
/// Turns the T-SQL the launcher sends into SQLite and registers the T-SQL functions it and the test
/// catalogues call. Nothing more of T-SQL is understood.
/// </summary>
internal static class SqliteDialect
{
    private static readonly Regex Top = new(@"^\s*SELECT\s+(DISTINCT\s+)?TOP\s*\(?\s*(\d+)\s*\)?", RegexOptions.IgnoreCase);
    /// <summary>
    /// String literals, N'...' included, split the text so nothing inside them is rewritten.
    /// </summary>
    private static readonly Regex Literals = new(@"(\b[Nn]?'(?:[^']|'')*')");
    private static readonly Regex Brackets = new(@"\[([^\]]*)\]");
    private static readonly Regex Schema = new(@"(?:\bdbo|""dbo"")\.", RegexOptions.IgnoreCase);
    /// <summary>
    /// SQLite cannot parse a type as an argument: CONVERT(varchar(max), x, 2) becomes
    /// CONVERT('varchar', x, 2) for the CONVERT function below.
    /// </summary>
    private static readonly Regex ConvertType = new(@"\bCONVERT\s*\(\s*([A-Za-z]+)\s*(?:\(\s*(?:max|\d+)\s*\))?\s*,", RegexOptions.IgnoreCase);

    internal static string Translate(string sql)
    {
        string limit = string.Empty;
        Match top = Top.Match(sql);
        if (top.Success)
        {
            sql = "SELECT " + top.Groups[1].Value + sql.Substring(top.Length);
            limit = " LIMIT " + top.Groups[2].Value;
        }
        // Split with a captured pattern puts the literals at the odd positions.
        string[] parts = Literals.Split(sql);
        for (int i = 0; i < parts.Length; i++)
        {
            parts[i] = i % 2 == 1
                ? parts[i].TrimStart('N', 'n')
                : ConvertType.Replace(Schema.Replace(Brackets.Replace(parts[i], "\"$1\""), string.Empty), "CONVERT('$1',");
        }
        return string.Concat(parts) + limit;
    }

    internal static void Register(SqliteConnection database, string login, string catalog, string[] permissions, string[] roles)
    {
        // The permission query of ReportDataService, answered from the login's row.
        database.CreateFunction("SUSER_SNAME", () => login);
        database.CreateFunction("DB_NAME", () => catalog);
        database.CreateFunction("HAS_PERMS_BY_NAME", (string securable, string securableClass, string permission) => Listed(permissions, permission));
        database.CreateFunction("IS_SRVROLEMEMBER", (string role) => Listed(roles, role));
        database.CreateFunction("IS_ROLEMEMBER", (string role) => Listed(roles, role));
        // What a stock query needs to match its rows against @F12ClavesStock (Debian's SQLite 3.40
        // has no CONCAT of its own).
        database.CreateFunction("CONCAT", (object?[] values) => string.Concat(values.Select(Text)));
        database.CreateFunction("CHARINDEX", (object? find, object? search) =>
            find is null or DBNull || search is null or DBNull ? (long?)null
                : Text(search).IndexOf(Text(find), StringComparison.OrdinalIgnoreCase) + 1);
        database.CreateFunction("CONVERT", (object?[] values) => ConvertTo(values));
    }

    private static int Listed(string[] names, string name) =>
        names.Contains(name, StringComparer.OrdinalIgnoreCase) ? 1 : 0;

    private static string Text(object? value) =>
        value is null or DBNull ? string.Empty : Convert.ToString(value, CultureInfo.InvariantCulture)!;

    private static object? ConvertTo(object?[] values)
    {
        object? value = values[1];
        if (value is null or DBNull) return null;
        return Convert.ToString(values[0], CultureInfo.InvariantCulture)!.ToLowerInvariant() switch
        {
            // Text becomes the UTF-16LE bytes SQL Server gives for nvarchar.
            "varbinary" or "binary" => value as byte[] ?? Encoding.Unicode.GetBytes(Text(value)),
            // Bytes to text with style 1 give hex with 0x, style 2 without, both upper-case.
            "varchar" or "nvarchar" or "char" or "nchar" => value is byte[] bytes && values.Length > 2
                ? (Convert.ToInt32(values[2], CultureInfo.InvariantCulture) == 1 ? "0x" : string.Empty) + BitConverter.ToString(bytes).Replace("-", string.Empty)
                : Text(value),
            _ => value
        };
    }
}
