/*
 * Turns report definitions into the client and category labels a report browser shows, and builds
 * the grouped, sorted tree from them. Group filters active reports by the search text, groups them
 * by ClientName and then, inside each client, by CategoryName. Development-catalog reports marked
 * as Lucky copies appear under "Lucky" with their category prefix removed, so the two helpers must
 * agree on which reports count as copies.
 */
using ALVELIO.Informes.Lanzador.Models;

namespace ALVELIO.Informes.Lanzador.Services;

internal static class ReportBrowserPresentation
{
    private const string LuckyCategoryPrefix = "Luki · ";

    public static string ClientName(ReportDefinition report)
    {
        // Development reports never reach the kind switch; a prefixed category or the one listed
        // id sends a report to "Lucky", so it joins the LUCKY customer's group.
        if (IsDevelopment(report))
            return IsLuckyCopy(report) ? "Lucky" : "Desarrollo";
        if (report.CustomerCatalogCode.Equals("LUCKY", StringComparison.OrdinalIgnoreCase)) return "Lucky";
        return report.CatalogKind switch
        {
            ReportCatalogKind.Demo => "Demostración",
            ReportCatalogKind.General => "Generales",
            _ => string.IsNullOrWhiteSpace(report.CustomerCatalogCode) ? "Informes" : report.CustomerCatalogCode
        };
    }

    public static string CategoryName(ReportDefinition report)
    {
        // Only development reports are stripped, so "Luki · Ventas" becomes "Ventas". The listed
        // id without the prefix keeps its category as is.
        if (!IsDevelopment(report) || !report.Categoria.StartsWith(LuckyCategoryPrefix, StringComparison.OrdinalIgnoreCase)) return report.Categoria;
        return report.Categoria[LuckyCategoryPrefix.Length..].Trim();
    }

    public static IReadOnlyList<ReportBrowserClient> Group(IEnumerable<ReportDefinition> reports, string search)
    {
        // After trimming, a whitespace-only search matches every active report. Otherwise a report
        // matches on its exact catalog code or on a substring of its name, description, raw
        // category or client label.
        search = search.Trim();
        // Clients sort "Desarrollo" first, then "Lucky", then the rest alphabetically. Categories
        // sort by the smallest OrdenCategoria among their reports, then by name. Reports sort by
        // Orden, then by Nombre.
        return reports.Where(report => report.Activo && (search.Length == 0 ||
            report.CustomerCatalogCode.Equals(search, StringComparison.CurrentCultureIgnoreCase) ||
            new[] { report.Nombre, report.Descripcion, report.Categoria, ClientName(report) }.Any(text => text.Contains(search, StringComparison.CurrentCultureIgnoreCase))))
            .GroupBy(ClientName, StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(group => group.Key == "Desarrollo" ? 0 : group.Key == "Lucky" ? 1 : 2)
            .ThenBy(group => group.Key, StringComparer.CurrentCultureIgnoreCase)
            .Select(client => new ReportBrowserClient(client.Key, client.GroupBy(CategoryName, StringComparer.CurrentCultureIgnoreCase)
                .Select(category => new ReportBrowserCategory(category.Key, category.Min(report => report.OrdenCategoria),
                    category.OrderBy(report => report.Orden).ThenBy(report => report.Nombre, StringComparer.CurrentCultureIgnoreCase).ToList()))
                .OrderBy(category => category.Order).ThenBy(category => category.Name, StringComparer.CurrentCultureIgnoreCase).ToList()))
            .ToList();
    }

    private static bool IsDevelopment(ReportDefinition report) =>
        report.CustomerCatalogCode.Equals("F12DESARROLLO", StringComparison.OrdinalIgnoreCase);

    private static bool IsLuckyCopy(ReportDefinition report) =>
        report.Categoria.StartsWith(LuckyCategoryPrefix, StringComparison.OrdinalIgnoreCase) ||
        report.Id.Equals("ventas-mensuales-s200", StringComparison.OrdinalIgnoreCase);
}
