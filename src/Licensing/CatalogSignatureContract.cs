using System.Globalization;
using System.Text;

namespace ALVELIO.Sage50.Licensing;

/// <summary>
/// What a catalogue signature covers. The signature file itself is CatalogSignatureDocument in the
/// launcher's services.
/// </summary>
public static class CatalogSignatureContract
{
    private const string Header = "ALVELIO-CATALOG-SIGNATURE-V1";

    /// <summary>
    /// The bytes a catalogue signature covers: UTF-8 of a header line and one line per field,
    /// "name:byteCount:value", for example "erp:7:SAGE200". The byte count stops a value from
    /// running into the next field, so two different field sets never give the same bytes.
    /// </summary>
    /// <remarks>
    /// Values are used exactly as passed, without trimming or case changes: the signer signs the
    /// values it writes into the document, and the verifier rebuilds the payload from those raw
    /// values. Null counts as empty, as it does in the metadata checks.
    /// </remarks>
    public static byte[] CreatePayload(
        string erp, string kind, string customerCode, string catalogVersion, string sha256)
    {
        var text = new StringBuilder(Header).Append('\n');
        Append("erp", erp);
        Append("catalogKind", kind);
        Append("customerCode", customerCode);
        Append("catalogVersion", catalogVersion);
        Append("sha256", sha256);
        return Encoding.UTF8.GetBytes(text.ToString());

        void Append(string name, string? value)
        {
            value ??= string.Empty;
            text.Append(name).Append(':')
                .Append(Encoding.UTF8.GetByteCount(value).ToString(CultureInfo.InvariantCulture)).Append(':')
                .Append(value).Append('\n');
        }
    }
}
