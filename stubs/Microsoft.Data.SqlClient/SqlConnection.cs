// Stand-in for Microsoft.Data.SqlClient running on SQLite for this machine (see README.md).
using Microsoft.Data.Sqlite;

namespace Microsoft.Data.SqlClient;

/// <summary>
/// Data Source is a folder and the database is the file &lt;Initial Catalog&gt;.db in it. The
/// logins are the rows of its table __logins (name, password, permissions, roles); see README.md.
/// </summary>
public sealed class SqlConnection(string connectionString) : IDisposable
{
    internal SqliteConnection? Database { get; private set; }

    public Task OpenAsync(CancellationToken cancellationToken) => Task.Run(Open, cancellationToken);

    private void Open()
    {
        var settings = new SqlConnectionStringBuilder(connectionString);
        string login = settings.IntegratedSecurity ? Environment.UserName : settings.UserID;
        if (!Directory.Exists(settings.DataSource))
            throw new SqlException("A network-related or instance-specific error occurred while establishing a connection to SQL Server. The server was not found or was not accessible.", 53);
        string file = Path.Combine(settings.DataSource, settings.InitialCatalog + ".db");
        if (!File.Exists(file))
            throw new SqlException($"Cannot open database \"{settings.InitialCatalog}\" requested by the login. The login failed.", 4060);

        // Read-only intent opens the file read-only, so nothing sent on such a connection can write.
        // Without pooling the file is closed with the connection and a test can delete it.
        var database = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = file,
            Mode = settings.ApplicationIntent == ApplicationIntent.ReadOnly ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWrite,
            Pooling = false
        }.ToString());
        try
        {
            database.Open();
            using SqliteCommand command = database.CreateCommand();
            command.CommandText = "SELECT name, password, permissions, roles FROM __logins WHERE name = $name COLLATE NOCASE";
            command.Parameters.AddWithValue("$name", login);
            using SqliteDataReader row = command.ExecuteReader();
            // A Windows login is a row without password; a SQL login needs its exact password.
            if (!row.Read() || (row.IsDBNull(1) ? !settings.IntegratedSecurity : settings.IntegratedSecurity || row.GetString(1) != settings.Password))
                throw new SqlException($"Login failed for user '{login}'.", 18456);
            SqliteDialect.Register(database, row.GetString(0), settings.InitialCatalog, List(row, 2), List(row, 3));
            Database = database;
        }
        catch (SqliteException exception)
        {
            database.Dispose();
            throw new SqlException(exception.Message, exception.SqliteErrorCode, exception);
        }
        catch
        {
            database.Dispose();
            throw;
        }
    }

    private static string[] List(SqliteDataReader row, int ordinal) =>
        row.IsDBNull(ordinal) ? [] : row.GetString(ordinal).Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries);

    public void Dispose()
    {
        Database?.Dispose();
        Database = null;
    }
}
