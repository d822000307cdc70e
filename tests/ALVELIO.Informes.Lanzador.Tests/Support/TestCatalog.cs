/*
 * Builds the customer report catalogue as UTF-8 JSON from anonymous objects, signs it with an RSA
 * key created once per test run, and stores the pair through ConfigService. Content serialises the
 * chosen reports with a schema number and a version. Signature hashes those exact bytes with
 * SHA-256, builds the signed payload with CatalogSignatureContract and wraps the Base64 signature
 * in a JSON document that repeats the key id, ERP, kind, customer, version and hash. Install
 * chains both with their defaults, so the stored signature describes the stored bytes.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ALVELIO.Informes.Lanzador.Services;
using ALVELIO.Sage50.Licensing;

namespace ALVELIO.Informes.Lanzador.Tests.Support;

/// <summary>
/// The customer catalogue the tests publish and install, signed with the tests' own catalogue key.
/// </summary>
internal static class TestCatalog
{
    /// <summary>
    /// Written as keyId into every signature document; it pairs with PublicKey below.
    /// </summary>
    public const string KeyId = "catalogo-pruebas";
    /// <summary>
    /// Each CreateKey call makes a new key, so this is a different key from TestLicense.Key,
    /// created when this class is first used.
    /// </summary>
    public static readonly RSA Key = TestLicense.CreateKey();
    /// <summary>
    /// Only the modulus and exponent, as Base64, for code that checks catalogue signatures.
    /// </summary>
    public static readonly LicensePublicKey PublicKey = TestLicense.Public(KeyId, Key);

    public const string StockQuery = "SELECT TOP 5000 CodigoEmpresa AS CODIGOEMPRESA, CodigoArticulo AS CODIGOARTICULO, StockActual AS STOCKACTUAL, PteServir AS TOTALPENDIENTESERVIR, PteRecibir AS TOTALPENDIENTERECIBIR, Virtual AS STOCKVIRTUAL FROM dbo.Existencias WHERE CHARINDEX(CONCAT('|', CONVERT(varchar(max), CONVERT(varbinary(max), CONVERT(nvarchar(200), CONCAT(CodigoEmpresa, ':', RTRIM(CodigoArticulo)))), 2), '|'), @F12ClavesStock) > 0";

    public static readonly object Articulos = new
    {
        id = "articulos",
        nombre = "Artículos",
        descripcion = "Artículos con familia, estado y fecha de alta",
        categoria = "Maestros",
        ordenCategoria = 1,
        consulta = "SELECT TOP 5 CodigoArticulo, DescripcionArticulo, Familia, Baja, FechaAlta, Precio FROM dbo.Articulos WHERE (@Texto = '' OR DescripcionArticulo LIKE CONCAT('%', @Texto, '%')) AND (@Baja IS NULL OR Baja = @Baja) AND (@Desde IS NULL OR FechaAlta >= @Desde) AND (@Familia = '' OR Familia = @Familia OR CHARINDEX(CONCAT('|', Familia, '|'), @Familia) > 0) ORDER BY CodigoArticulo",
        filtros = new object[]
        {
            new { parametro = "@Texto", etiqueta = "Descripción", tipo = "texto", ancho = 180 },
            new { parametro = "@Baja", etiqueta = "Estado", tipo = "booleano", ancho = 150 },
            new { parametro = "@Desde", etiqueta = "Alta desde", tipo = "fecha", ancho = 160 },
            new
            {
                parametro = "@Familia", etiqueta = "Familia", tipo = "mantenimiento", ancho = 200, multiple = true,
                opciones = new { consulta = "SELECT TOP 100 Codigo, Nombre FROM dbo.Familias ORDER BY Nombre", campoValor = "Codigo", campoTexto = "Nombre" }
            }
        },
        columnas = new object[]
        {
            new { campo = "CodigoArticulo", titulo = "Código", ancho = 90 },
            new { campo = "DescripcionArticulo", titulo = "Descripción", ancho = 220 },
            new { campo = "Familia", titulo = "Familia", ancho = 90 },
            new { campo = "Baja", titulo = "Baja", ancho = 70 },
            new { campo = "FechaAlta", titulo = "Alta", ancho = 110 },
            new { campo = "Precio", titulo = "Precio", ancho = 90, formato = "N2" }
        }
    };

    /// <summary>
    /// Grouped by Cliente, with subtotals and a grand total. Over the four seeded sales rows,
    /// Ferretería Sol sums 33 (25 + 8) in Importe and 30 units, and Obras Norte sums 27.75 (12.75 +
    /// 15) and 105 units.
    /// </summary>
    public static readonly object VentasPorCliente = new
    {
        id = "ventas-cliente",
        nombre = "Ventas por cliente",
        descripcion = "Importe vendido agrupado por cliente",
        categoria = "Ventas",
        ordenCategoria = 2,
        consulta = "SELECT TOP 1000 Cliente, CodigoArticulo, Fecha, Unidades, Importe FROM dbo.Ventas ORDER BY Cliente, Fecha",
        columnas = new object[]
        {
            new { campo = "Cliente", titulo = "Cliente", ancho = 180 },
            new { campo = "CodigoArticulo", titulo = "Artículo", ancho = 90 },
            new { campo = "Fecha", titulo = "Fecha", ancho = 110 },
            new { campo = "Unidades", titulo = "Unidades", ancho = 90, formato = "N0" },
            new { campo = "Importe", titulo = "Importe", ancho = 100, formato = "N2" }
        },
        presentacion = new
        {
            agruparPor = new[] { "Cliente" },
            totales = new object[] { new { campo = "Importe", operacion = "suma", etiqueta = "Total" }, new { campo = "Unidades", operacion = "suma", etiqueta = "Unidades" } },
            mostrarSubtotales = true,
            mostrarTotalGeneral = true
        }
    };

    /// <summary>
    /// The four stock columns are absent from its own query; the existencias block, with
    /// StockQuery, is the only source of them here. It shows a hierarchical stock table with one
    /// grouping level, CODIGOARTICULO, and shares category order 2 with the other sales reports,
    /// with orden placing it second.
    /// </summary>
    public static readonly object VentasExistencias = new
    {
        id = "ventas-existencias",
        nombre = "Ventas y existencias",
        descripcion = "Ventas por artículo con su stock actual",
        categoria = "Ventas",
        ordenCategoria = 2,
        orden = 2,
        consulta = "SELECT TOP 1000 CodigoEmpresa AS CODIGOEMPRESA, CodigoArticulo AS CODIGOARTICULO, DescripcionArticulo AS DESCRIPCIONARTICULO, Cliente AS CLIENTE, Importe AS IMPORTE FROM dbo.Ventas ORDER BY CodigoArticulo",
        columnas = new object[]
        {
            new { campo = "CODIGOARTICULO", titulo = "Artículo", ancho = 90 },
            new { campo = "DESCRIPCIONARTICULO", titulo = "Descripción", ancho = 180 },
            new { campo = "CLIENTE", titulo = "Cliente", ancho = 160 },
            new { campo = "IMPORTE", titulo = "Importe", ancho = 100, formato = "N2" },
            new { campo = "STOCKACTUAL", titulo = "Stock", ancho = 80 },
            new { campo = "TOTALPENDIENTESERVIR", titulo = "Pte. servir", ancho = 80 },
            new { campo = "TOTALPENDIENTERECIBIR", titulo = "Pte. recibir", ancho = 80 },
            new { campo = "STOCKVIRTUAL", titulo = "Virtual", ancho = 80 }
        },
        existencias = new { consulta = StockQuery },
        presentacion = new
        {
            visualizacion = "tabla-jerarquica-stock",
            nivelesAgrupacion = new[] { new[] { "CODIGOARTICULO" } },
            totales = new object[] { new { campo = "IMPORTE", operacion = "suma", etiqueta = "Importe" } },
            mostrarSubtotales = true,
            mostrarTotalGeneral = true
        }
    };

    /// <summary>
    /// A bar chart with Cliente as the category and Importe as the value. With the seeded data the
    /// GROUP BY yields two rows, 33 and 27.75.
    /// </summary>
    public static readonly object VentasGrafico = new
    {
        id = "ventas-grafico",
        nombre = "Gráfico de ventas",
        descripcion = "Importe por cliente en barras",
        categoria = "Ventas",
        ordenCategoria = 2,
        orden = 3,
        consulta = "SELECT TOP 50 Cliente, SUM(Importe) AS Importe FROM dbo.Ventas GROUP BY Cliente ORDER BY Cliente",
        columnas = new object[]
        {
            new { campo = "Cliente", titulo = "Cliente", ancho = 180 },
            new { campo = "Importe", titulo = "Importe", ancho = 100, formato = "N2" }
        },
        presentacion = new { visualizacion = "barras", campoCategoria = "Cliente", campoValor = "Importe" }
    };

    /// <summary>
    /// Returns a new array on each access; Content uses it when no reports are passed.
    /// </summary>
    public static object[] AllReports => [Articulos, VentasPorCliente, VentasExistencias, VentasGrafico];

    /// <summary>
    /// An empty params array publishes all four reports, and any reports passed replace them. The
    /// version must equal the one later given to Signature, or the signed version and the content
    /// disagree.
    /// </summary>
    public static byte[] Content(string version = "1.0.0", params object[] reports) =>
        Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
        {
            schemaVersion = 1,
            version,
            publicadoUtc = new DateTime(2025, 6, 1, 0, 0, 0, DateTimeKind.Utc),
            informes = reports.Length == 0 ? AllReports : reports
        }));

    /// <summary>catalogo.sig.json for the content, signed for the given ERP, customer and version.</summary>
    public static byte[] Signature(byte[] content, string version = "1.0.0", string customer = "CLIENTEDEMO", string erp = "SAGE200")
    {
        // The hash covers the exact bytes passed, so re-serialising or editing the content
        // afterwards breaks the match.
        var sha256 = Sha256Hex(content);
        // The RSA signature covers this contract payload, not the JSON written below, which
        // repeats the same five values.
        var payload = CatalogSignatureContract.CreatePayload(erp, "CUSTOMER", customer, version, sha256);
        // PKCS#1 v1.5 padding with SHA-256; catalogKind is always CUSTOMER here.
        return Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
        {
            schemaVersion = 1,
            keyId = KeyId,
            erp,
            catalogKind = "CUSTOMER",
            customerCode = customer,
            catalogVersion = version,
            sha256,
            signatureBase64 = Convert.ToBase64String(Key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
        }));
    }

    /// <summary>
    /// BitConverter gives pairs such as "AB-CD"; removing the dashes leaves 64 hex characters for a
    /// SHA-256 hash.
    /// </summary>
    public static string Sha256Hex(byte[] content)
    {
        using var sha256 = SHA256.Create();
        return BitConverter.ToString(sha256.ComputeHash(content)).Replace("-", string.Empty);
    }

    public static void Install(ConfigService config, byte[]? content = null)
    {
        // Null means the full four-report catalogue at version 1.0.0.
        content ??= Content();
        // Signature runs with its defaults (version 1.0.0, CLIENTEDEMO), so custom content must
        // also be built as 1.0.0. Scenario.Report loads the catalogue with the same customer code.
        config.SaveSignedCatalog(content, Signature(content), Models.ErpProduct.Sage200, Models.ReportCatalogKind.Customer, "CLIENTEDEMO");
    }
}
