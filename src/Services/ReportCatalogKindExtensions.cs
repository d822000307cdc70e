/*
 * Maps each ReportCatalogKind to the upper-case code that catalog signatures must name, and throws
 * ArgumentOutOfRangeException for any other value.
 */
using ALVELIO.Informes.Lanzador.Models;

namespace ALVELIO.Informes.Lanzador.Services;

internal static class ReportCatalogKindExtensions
{
    public static string Code(this ReportCatalogKind kind) => kind switch
    {
        ReportCatalogKind.Demo => "DEMO",
        ReportCatalogKind.General => "GENERAL",
        ReportCatalogKind.Customer => "CUSTOMER",
        _ => throw new ArgumentOutOfRangeException(nameof(kind))
    };
}
