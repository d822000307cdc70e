using System.Data;
using System.Globalization;
using ALVELIO.Informes.Lanzador.Controls;
using ALVELIO.Informes.Lanzador.Models;
using Microsoft.Data.SqlClient;

namespace ALVELIO.Informes.Lanzador.Services;

/// <summary>
/// Reads the ERP's SQL Server database for the reports. Every connection asks for read-only
/// intent, and every report or option query passes SqlSafetyValidator against the profile's
/// allowed tables before it is sent.
/// </summary>
public sealed class ReportDataService : IReportQuerySessionFactory
{
    /// <summary>
    /// The whole check in one round trip. HAS_PERMS_BY_NAME gives the effective permission, so
    /// rights that come through roles or groups count too.
    /// </summary>
    private const string PermissionQuery = """
        SELECT SUSER_SNAME() AS LoginName, DB_NAME() AS DatabaseName,
            HAS_PERMS_BY_NAME(DB_NAME(), 'DATABASE', 'SELECT') AS CanSelect,
            HAS_PERMS_BY_NAME(DB_NAME(), 'DATABASE', 'INSERT') AS CanInsert,
            HAS_PERMS_BY_NAME(DB_NAME(), 'DATABASE', 'UPDATE') AS CanUpdate,
            HAS_PERMS_BY_NAME(DB_NAME(), 'DATABASE', 'DELETE') AS CanDelete,
            HAS_PERMS_BY_NAME(DB_NAME(), 'DATABASE', 'ALTER') AS CanAlter,
            HAS_PERMS_BY_NAME(DB_NAME(), 'DATABASE', 'CONTROL') AS CanControl,
            IS_SRVROLEMEMBER('sysadmin') AS IsSysAdmin,
            IS_ROLEMEMBER('db_owner') AS IsDbOwner,
            IS_ROLEMEMBER('db_datawriter') AS IsDataWriter
        """;

    /// <summary>
    /// A login with write permissions is accepted, with a warning, only in a Debug build, so a
    /// developer can use their own account. An installed (Release) build refuses it.
    /// </summary>
#if DEBUG
    public static bool DevelopmentWriteAccessAllowed => true;
#else
    public static bool DevelopmentWriteAccessAllowed => false;
#endif

    public async Task<DatabaseConnectionCheck> TestConnectionAsync(DatabaseSettings settings)
    {
        using var connection = await OpenAsync(settings, CancellationToken.None);
        DataRow row = (await QueryAsync(connection, settings, PermissionQuery, [], CancellationToken.None)).Rows[0];
        // The functions give NULL when SQL Server cannot evaluate them; that counts as not held.
        bool Flag(string column) => row[column] is not DBNull && Convert.ToInt32(row[column], CultureInfo.InvariantCulture) == 1;
        return new DatabaseConnectionCheck(Convert.ToString(row["LoginName"], CultureInfo.InvariantCulture) ?? string.Empty,
            Convert.ToString(row["DatabaseName"], CultureInfo.InvariantCulture) ?? string.Empty,
            Flag("CanSelect"), Flag("CanInsert"), Flag("CanUpdate"), Flag("CanDelete"), Flag("CanAlter"), Flag("CanControl"),
            Flag("IsSysAdmin"), Flag("IsDbOwner"), Flag("IsDataWriter"));
    }

    public async Task<IReportQuerySession> OpenSessionAsync(DatabaseSettings settings, CancellationToken cancellationToken, Action<string> progress)
    {
        progress("Conectando con SQL Server");
        return new Session(await OpenAsync(settings, cancellationToken), settings);
    }

    private static async Task<SqlConnection> OpenAsync(DatabaseSettings settings, CancellationToken cancellationToken)
    {
        var connection = new SqlConnection(ConnectionString(settings));
        try
        {
            await connection.OpenAsync(cancellationToken);
            return connection;
        }
        catch
        {
            connection.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Incomplete settings are refused here, before any attempt to connect.
    /// </summary>
    private static string ConnectionString(DatabaseSettings settings)
    {
        if (string.IsNullOrWhiteSpace(settings.Servidor) || string.IsNullOrWhiteSpace(settings.BaseDatos))
            throw new InvalidDataException("Indique el servidor y la base de datos de SQL Server.");
        if (!settings.AutenticacionWindows && (string.IsNullOrWhiteSpace(settings.UsuarioSql) || string.IsNullOrEmpty(settings.ContrasenaSql)))
            throw new InvalidDataException("Indique el usuario y la contraseña de SQL Server.");
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = settings.Servidor.Trim(),
            InitialCatalog = settings.BaseDatos.Trim(),
            IntegratedSecurity = settings.AutenticacionWindows,
            ConnectTimeout = settings.TiempoEsperaSegundos,
            Encrypt = settings.Cifrar,
            TrustServerCertificate = settings.ConfiarCertificadoServidor,
            ApplicationIntent = ApplicationIntent.ReadOnly
        };
        if (!settings.AutenticacionWindows)
        {
            builder.UserID = settings.UsuarioSql.Trim();
            builder.Password = settings.ContrasenaSql;
        }
        return builder.ConnectionString;
    }

    private static async Task<DataTable> QueryAsync(SqlConnection connection, DatabaseSettings settings, string sql,
        IEnumerable<(string Name, object? Value)> parameters, CancellationToken cancellationToken)
    {
        using var command = new SqlCommand(sql, connection) { CommandTimeout = settings.TiempoEsperaSegundos };
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        try
        {
            using var reader = await command.ExecuteReaderAsync(cancellationToken);
            var table = new DataTable();
            table.Load(reader);
            return table;
        }
        // SqlClient reports a statement stopped through the token as a SqlException ("Operation
        // cancelled by user"); the viewer shows "Consulta cancelada" only for a cancellation.
        catch (SqlException exception) when (cancellationToken.IsCancellationRequested)
        {
            throw new OperationCanceledException("Consulta cancelada.", exception, cancellationToken);
        }
    }

    private sealed class Session(SqlConnection connection, DatabaseSettings settings) : IReportQuerySession
    {
        public async Task<DataTable> ExecuteAsync(ReportDefinition report, IReadOnlyDictionary<string, object?> values, CancellationToken cancellationToken)
        {
            SqlSafetyValidator.Validate(report.Consulta, settings.TablasPermitidas);
            // The stock query is checked before the sales query runs, so a refused one reaches the
            // database neither.
            if (report.Existencias is not null) ReportStockService.ValidateDefinition(report, settings.TablasPermitidas);
            var sales = await QueryAsync(connection, settings, report.Consulta,
                report.Filtros.Select(filter => (filter.Parametro, values.GetValueOrDefault(filter.Parametro))), cancellationToken);
            if (report.Existencias is null) return sales;
            var stock = await QueryAsync(connection, settings, report.Existencias.Consulta,
                [(ReportStockService.KeyParameter, ReportStockService.EncodeKeys(sales))], cancellationToken);
            ReportStockService.AddColumns(sales);
            ReportStockService.Merge(sales, stock);
            return sales;
        }

        public async Task<IReadOnlyList<MaintenanceOption>> LoadMaintenanceOptionsAsync(ReportDefinition report, ReportFilterDefinition filter,
            IReadOnlyDictionary<string, object?> values, CancellationToken cancellationToken)
        {
            var options = filter.Opciones ?? throw new InvalidDataException($"El filtro «{filter.Etiqueta}» no tiene consulta de opciones.");
            SqlSafetyValidator.Validate(options.Consulta, settings.TablasPermitidas);
            // The parameters are found as MaintenanceOptionsCache finds the dependencies, so the
            // cache is keyed on exactly the values the query received.
            var table = await QueryAsync(connection, settings, options.Consulta,
                report.Filtros.Where(parameter => options.Consulta.Contains(parameter.Parametro, StringComparison.OrdinalIgnoreCase))
                    .Select(parameter => (parameter.Parametro, values.GetValueOrDefault(parameter.Parametro))), cancellationToken);
            return table.Rows.Cast<DataRow>().Select(row => new MaintenanceOption(
                Convert.ToString(row[options.CampoValor], CultureInfo.InvariantCulture) ?? string.Empty,
                Convert.ToString(row[options.CampoTexto], CultureInfo.InvariantCulture) ?? string.Empty)).ToList();
        }

        /// <summary>
        /// On .NET Framework SqlConnection has no DisposeAsync; closing it does not wait on the server.
        /// </summary>
        public ValueTask DisposeAsync()
        {
            connection.Dispose();
            return default;
        }
    }
}
