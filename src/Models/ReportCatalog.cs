using System.Text.Json.Serialization;

namespace ALVELIO.Informes.Lanzador.Models;

/// <summary>
/// catalogo.json as published on the update server.
/// </summary>
public sealed class ReportCatalog
{
    public int SchemaVersion { get; set; }
    public string Version { get; set; } = string.Empty;
    public DateTime PublicadoUtc { get; set; }
    public List<ReportDefinition> Informes { get; set; } = [];
}

public sealed class ReportDefinition
{
    public string Id { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string Descripcion { get; set; } = string.Empty;
    public string Categoria { get; set; } = string.Empty;
    public int OrdenCategoria { get; set; }
    public string Destino { get; set; } = string.Empty;
    public string Consulta { get; set; } = string.Empty;
    public List<ReportFilterDefinition> Filtros { get; set; } = [];
    public List<ReportColumnDefinition> Columnas { get; set; } = [];
    /// <summary>
    /// A report the catalogue does not mark is active.
    /// </summary>
    public bool Activo { get; set; } = true;
    public int Orden { get; set; }
    public ReportStockDefinition? Existencias { get; set; }
    public ReportPresentationDefinition Presentacion { get; set; } = new();

    /// <summary>
    /// Set by ConfigService from the catalogue the report was installed from, never read from the
    /// catalogue itself, so a catalogue cannot claim another customer's code.
    /// </summary>
    [JsonIgnore]
    public ReportCatalogKind CatalogKind { get; set; }

    [JsonIgnore]
    public string CustomerCatalogCode { get; set; } = string.Empty;
}

public sealed class ReportFilterDefinition
{
    public string Parametro { get; set; } = string.Empty;
    public string Etiqueta { get; set; } = string.Empty;
    /// <summary>
    /// texto, booleano, fecha or mantenimiento.
    /// </summary>
    public string Tipo { get; set; } = string.Empty;
    public int Ancho { get; set; }
    public bool Multiple { get; set; }
    /// <summary>
    /// Only maintenance filters have an option source.
    /// </summary>
    public ReportFilterOptionsDefinition? Opciones { get; set; }
}

public sealed class ReportFilterOptionsDefinition
{
    public string Consulta { get; set; } = string.Empty;
    public string CampoValor { get; set; } = string.Empty;
    public string CampoTexto { get; set; } = string.Empty;
}

public sealed class ReportColumnDefinition
{
    public string Campo { get; set; } = string.Empty;
    public string Titulo { get; set; } = string.Empty;
    public int Ancho { get; set; }
    public string Formato { get; set; } = string.Empty;
}

public sealed class ReportTotalDefinition
{
    public string Campo { get; set; } = string.Empty;
    /// <summary>
    /// suma, media, conteo, minimo or maximo.
    /// </summary>
    public string Operacion { get; set; } = string.Empty;
    public string Etiqueta { get; set; } = string.Empty;
}

public sealed class ReportStockDefinition
{
    public string Consulta { get; set; } = string.Empty;
}

public sealed class ReportPresentationDefinition
{
    public List<string> AgruparPor { get; set; } = [];
    public List<List<string>> NivelesAgrupacion { get; set; } = [];
    public List<ReportTotalDefinition> Totales { get; set; } = [];
    public bool MostrarSubtotales { get; set; }
    public bool MostrarTotalGeneral { get; set; }
    /// <summary>
    /// tabla, barras, tabla-jerarquica or tabla-jerarquica-stock.
    /// </summary>
    public string Visualizacion { get; set; } = "tabla";
    public string CampoCategoria { get; set; } = string.Empty;
    public string CampoValor { get; set; } = string.Empty;
}
