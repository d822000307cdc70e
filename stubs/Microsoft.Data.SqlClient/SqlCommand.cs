// Stand-in for Microsoft.Data.SqlClient running on SQLite for this machine (see README.md).
using System.Data;
using Microsoft.Data.Sqlite;

namespace Microsoft.Data.SqlClient;

public sealed class SqlCommand(string cmdText, SqlConnection connection) : IDisposable
{
    /// <summary>
    /// SQLITE_INTERRUPT, the result of sqlite3_interrupt on a running statement.
    /// </summary>
    private const int Interrupted = 9;

    public string CommandText { get; set; } = cmdText;

    /// <summary>
    /// Seconds, 30 by default as in the real client; 0 waits without limit.
    /// </summary>
    public int CommandTimeout { get; set; } = 30;

    public SqlParameterCollection Parameters { get; } = new();

    /// <summary>
    /// Runs on a pool thread and reads every row before returning, so a slow statement never holds
    /// the caller's (UI) thread and the token or the timeout can interrupt it at any point.
    /// </summary>
    public Task<SqlDataReader> ExecuteReaderAsync(CancellationToken cancellationToken) => Task.Run(() =>
    {
        SqliteConnection database = connection.Database
            ?? throw new InvalidOperationException("ExecuteReader requires an open and available Connection.");
        using var timeout = new CancellationTokenSource();
        if (CommandTimeout > 0) timeout.CancelAfter(TimeSpan.FromSeconds(CommandTimeout));
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
        // Disposing the registration waits for a running callback, so the interrupt never reaches
        // a connection that has been closed meanwhile.
        using var interrupt = linked.Token.Register(() => SQLitePCL.raw.sqlite3_interrupt(database.Handle));
        try
        {
            using SqliteCommand command = database.CreateCommand();
            command.CommandText = SqliteDialect.Translate(CommandText);
            foreach (SqlParameter parameter in Parameters.Items) command.Parameters.AddWithValue(parameter.ParameterName, parameter.Value);
            using SqliteDataReader reader = command.ExecuteReader();
            return new SqlDataReader(Load(reader).CreateDataReader());
        }
        // The real client also reports a cancelled or timed-out statement as a SqlException.
        catch (SqliteException exception) when (exception.SqliteErrorCode == Interrupted && linked.IsCancellationRequested)
        {
            throw cancellationToken.IsCancellationRequested
                ? new SqlException("Operation cancelled by user.", 0, exception)
                : new SqlException("Execution Timeout Expired. The timeout period elapsed prior to completion of the operation or the server is not responding.", -2, exception);
        }
        catch (SqliteException exception)
        {
            throw new SqlException(exception.Message, exception.SqliteErrorCode, exception);
        }
    }, cancellationToken);

    /// <summary>
    /// The type the real client gives a column of this declared SQL Server type, where SQLite stores
    /// it as an integer, text or real; null keeps SQLite's.
    /// </summary>
    private static Type? ClientType(string declaredType) => declaredType.ToUpperInvariant() switch
    {
        "BIT" => typeof(bool),
        "DATE" or "DATETIME" or "DATETIME2" or "SMALLDATETIME" => typeof(DateTime),
        "DECIMAL" or "NUMERIC" or "MONEY" or "SMALLMONEY" => typeof(decimal),
        _ => null
    };

    /// <summary>
    /// Reads every row before the columns are typed: DataTable.Load takes each column's type from
    /// the first row and converts the rest to it, and SQLite stores a whole number as an integer
    /// even in a DECIMAL column, so a first 140 would round a later 85.5 to 86.
    /// </summary>
    private static DataTable Load(SqliteDataReader reader)
    {
        // An expression (SUM, COUNT) has no declared type; the first row's type is what Load gave.
        Type?[] clientTypes = Enumerable.Range(0, reader.FieldCount).Select(ordinal => ClientType(reader.GetDataTypeName(ordinal))).ToArray();
        Type[] firstRowTypes = Enumerable.Range(0, reader.FieldCount).Select(reader.GetFieldType).ToArray();
        var values = new List<object[]>();
        while (reader.Read())
        {
            var row = new object[reader.FieldCount];
            reader.GetValues(row);
            values.Add(row);
        }
        var rows = new DataTable();
        for (int ordinal = 0; ordinal < clientTypes.Length; ordinal++)
        {
            var stored = values.Select(row => row[ordinal].GetType()).ToList();
            Type type = clientTypes[ordinal]
                ?? (stored.Contains(typeof(long)) && stored.Contains(typeof(double)) ? typeof(double) : firstRowTypes[ordinal]);
            // A repeated name gets a number, as Load names it.
            string name = reader.GetName(ordinal);
            for (int suffix = 1; rows.Columns.Contains(name); suffix++) name = reader.GetName(ordinal) + suffix;
            rows.Columns.Add(name, type);
        }
        // The typed columns convert each value SQLite returned as it is added.
        foreach (object[] row in values) rows.Rows.Add(row);
        return rows;
    }

    public void Dispose() { }
}

public sealed class SqlParameterCollection
{
    internal List<SqlParameter> Items { get; } = [];

    public SqlParameter AddWithValue(string parameterName, object value)
    {
        var parameter = new SqlParameter(parameterName, value);
        Items.Add(parameter);
        return parameter;
    }
}

public sealed class SqlParameter(string parameterName, object value)
{
    public string ParameterName { get; set; } = parameterName;
    public object Value { get; set; } = value;
}
