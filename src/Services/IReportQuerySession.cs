using System.Data;
using ALVELIO.Informes.Lanzador.Controls;
using ALVELIO.Informes.Lanzador.Models;

namespace ALVELIO.Informes.Lanzador.Services;

/// <summary>
/// Opens the connection one report run uses for its maintenance filters and its query. The viewer
/// takes it through its constructor, so tests can run it without SQL Server.
/// </summary>
public interface IReportQuerySessionFactory
{
    /// <summary>
    /// Each stage the opening goes through is reported to progress, which the viewer shows and logs.
    /// </summary>
    Task<IReportQuerySession> OpenSessionAsync(DatabaseSettings settings, CancellationToken cancellationToken, Action<string> progress);
}

/// <summary>
/// One open connection; disposing it closes the connection.
/// </summary>
public interface IReportQuerySession : IAsyncDisposable
{
    Task<DataTable> ExecuteAsync(ReportDefinition report, IReadOnlyDictionary<string, object?> values, CancellationToken cancellationToken);

    Task<IReadOnlyList<MaintenanceOption>> LoadMaintenanceOptionsAsync(ReportDefinition report, ReportFilterDefinition filter, IReadOnlyDictionary<string, object?> values, CancellationToken cancellationToken);
}
