namespace ALVELIO.Informes.Lanzador.Models;

public enum ErpProduct
{
    Unconfigured,
    Sage50,
    Sage200
}

public static class ErpProductExtensions
{
    /// <summary>
    /// Upper-case code used in licence features ("ERP:SAGE200"), catalogue paths and signatures.
    /// Unconfigured gives an empty code, which never matches a licence feature or a path.
    /// </summary>
    public static string Code(this ErpProduct erp) => erp switch
    {
        ErpProduct.Sage50 => "SAGE50",
        ErpProduct.Sage200 => "SAGE200",
        _ => string.Empty
    };

    public static string DisplayName(this ErpProduct erp) => erp switch
    {
        ErpProduct.Sage50 => "Sage 50",
        ErpProduct.Sage200 => "Sage 200",
        _ => "Sin configurar"
    };
}

public enum ReportCatalogKind
{
    Demo,
    General,
    Customer
}

/// <summary>
/// Only licensed access exists: there is no demo or general catalogue.
/// </summary>
public enum CatalogAccessMode
{
    Licensed
}

public enum ReportBrowserViewMode
{
    List,
    Cards
}

public enum AppearanceMode
{
    Dark,
    Light
}
