/*
 * Loads the embedded logo and icon from this assembly's manifest resources, decoding the logo once
 * and giving callers independent copies that each can dispose.
 */
using System.Drawing;

namespace ALVELIO.Informes.Lanzador;

internal static class Branding
{
    private const string LogoResourceName = "ALVELIO.Informes.Lanzador.Assets.ALVELIO.White.png";
    private const string IconResourceName = "ALVELIO.Informes.Lanzador.Assets.ALVELIO.White.ico";
    /// <summary>
    /// Lazy decodes the logo on first use with thread-safe initialization by default; if loading
    /// throws, that exception is cached and rethrown on every access.
    /// </summary>
    private static readonly Lazy<Bitmap> Logo = new(LoadLogo);

    public static Image CreateLogoImage() => new Bitmap(Logo.Value);

    public static Icon CreateIcon()
    {
        using var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(IconResourceName)
            ?? throw new InvalidOperationException("No se encuentra el icono ALVELIO integrado en la aplicación.");
        using var icon = new Icon(stream);
        // The clone outlives the icon and stream disposed at the end of this method.
        return (Icon)icon.Clone();
    }

    private static Bitmap LoadLogo()
    {
        using var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(LogoResourceName)
            ?? throw new InvalidOperationException("No se encuentra el logotipo ALVELIO integrado en la aplicación.");
        using var image = Image.FromStream(stream);
        // GDI+ necesita el flujo abierto mientras dura la imagen; por ello la copia se despacha por separado.
        return new Bitmap(image);
    }
}
