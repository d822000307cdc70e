/*
 * Creates an SQLite file, SAGE.db, inside a given folder and seeds it with login rows plus the
 * article, family, sales and stock tables that the catalogue queries read. Settings points a
 * DatabaseSettings at that folder and database name, with or without a SQL user. Execute opens a
 * fresh unpooled connection on each call and closes it at the end.
 */
using System.IO;
using ALVELIO.Informes.Lanzador.Models;
using Microsoft.Data.Sqlite;

namespace ALVELIO.Informes.Lanzador.Tests.Support;

/// <summary>
/// A database of the SQL Server stand-in: the folder is the server, SAGE.db the database, and the
/// logins are rows of __logins (see stubs/Microsoft.Data.SqlClient).
/// </summary>
internal sealed class TestDatabase
{
    /// <summary>
    /// Both the database name in Settings and the stem of the .db file name.
    /// </summary>
    public const string Name = "SAGE";

    public TestDatabase(string folder)
    {
        Folder = folder;
        // Creates the folder before the first Execute, which opens the file inside it.
        Directory.CreateDirectory(folder);
        // Two SQL logins share one password: 'lector' has only SELECT, while 'escritor' also has
        // write permissions and a writer role. The second sales row stores 'A1  ' with trailing
        // spaces, so any grouping or stock lookup by article has to trim it. Every article sold
        // (A1, B2, C3) has a stock row.
        Execute("""
            CREATE TABLE __logins (name TEXT PRIMARY KEY, password TEXT, permissions TEXT, roles TEXT);
            INSERT INTO __logins VALUES ('lector', 'secreto', 'SELECT', '');
            INSERT INTO __logins VALUES ('escritor', 'secreto', 'SELECT INSERT UPDATE', 'db_datawriter');
            CREATE TABLE Familias (Codigo TEXT, Nombre TEXT);
            INSERT INTO Familias VALUES ('FER', 'Ferretería'), ('PIN', 'Pinturas'), ('JAR', 'Jardín');
            CREATE TABLE Articulos (CodigoEmpresa INTEGER, CodigoArticulo TEXT, DescripcionArticulo TEXT, Familia TEXT, Baja BIT, FechaAlta DATETIME, Precio DECIMAL(28, 10));
            INSERT INTO Articulos VALUES
                (1, 'A1', 'Tornillo M4', 'FER', 0, '2020-01-01 00:00:00', 0.25),
                (1, 'B2', 'Tuerca M4', 'FER', 0, '2021-06-01 00:00:00', 0.1),
                (1, 'C3', 'Arandela', 'FER', 1, '2019-03-01 00:00:00', 0.05),
                (1, 'D4', 'Pintura blanca', 'PIN', 0, '2024-02-01 00:00:00', 12.5),
                (1, 'E5', 'Brocha', 'PIN', 1, '2024-05-01 00:00:00', 3.2),
                (1, 'F6', 'Tornillo M6', 'FER', 0, '2025-01-01 00:00:00', 0.3);
            CREATE TABLE Ventas (CodigoEmpresa INTEGER, CodigoArticulo TEXT, DescripcionArticulo TEXT, Cliente TEXT, Fecha DATETIME, Unidades DECIMAL(28, 10), Importe DECIMAL(28, 10));
            INSERT INTO Ventas VALUES
                (1, 'A1', 'Tornillo M4', 'Ferretería Sol', '2025-01-10 00:00:00', 10, 25),
                (1, 'A1  ', 'Tornillo M4', 'Obras Norte', '2025-02-11 00:00:00', 5, 12.75),
                (1, 'B2', 'Tuerca M4', 'Ferretería Sol', '2025-01-15 00:00:00', 20, 8),
                (1, 'C3', 'Arandela', 'Obras Norte', '2025-03-01 00:00:00', 100, 15);
            CREATE TABLE Existencias (CodigoEmpresa INTEGER, CodigoArticulo TEXT, StockActual DECIMAL(28, 10), PteServir DECIMAL(28, 10), PteRecibir DECIMAL(28, 10), Virtual DECIMAL(28, 10));
            INSERT INTO Existencias VALUES (1, 'A1', 120, 10, 0, 110), (1, 'B2', 40, 0, 50, 90), (1, 'C3', 500, 20, 0, 480), (1, 'D4', 5, 0, 0, 5);
            """);
        // Adds a passwordless, read-only login named after the current OS user, for the
        // Windows-authentication case of Settings. It is passed as a parameter, so any user name
        // is inserted literally.
        Execute("INSERT INTO __logins VALUES ($name, NULL, 'SELECT', '')", ("$name", Environment.UserName));
    }

    public string Folder { get; }

    /// <summary>The profile's connection: Windows login unless a SQL user is given.</summary>
    public DatabaseSettings Settings(string? user = null, string password = "secreto") => new()
    {
        Servidor = Folder,
        BaseDatos = Name,
        AutenticacionWindows = user is null,
        UsuarioSql = user ?? string.Empty,
        ContrasenaSql = user is null ? string.Empty : password
    };

    public void Execute(string sql, params (string Name, object Value)[] parameters)
    {
        // With pooling off, no connection stays open in a pool after the call, so the folder can
        // be deleted later.
        using var connection = new SqliteConnection($"Data Source={Path.Combine(Folder, Name + ".db")};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        // Names must carry the '$' prefix exactly as written in the SQL.
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value);
        command.ExecuteNonQuery();
    }
}
