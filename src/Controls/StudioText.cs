namespace ALVELIO.Informes.Lanzador.Controls;

/// <summary>
/// One line of text cut with an ellipsis. Mono's TextRenderer drops the ellipsis of SingleLine
/// text, and Windows centres vertically only SingleLine text, so the line is placed by hand in a
/// box one line high and drawn without SingleLine; it stays on one line on both.
/// </summary>
internal static class StudioText
{
    private const TextFormatFlags LineFlags = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;

    internal static Size Measure(string text, Font font) =>
        TextRenderer.MeasureText(text, font, new Size(int.MaxValue, int.MaxValue), LineFlags);

    internal static void DrawLine(Graphics graphics, string text, Font font, Rectangle bounds, Color color, ContentAlignment alignment = ContentAlignment.MiddleLeft)
    {
        var height = Math.Min(bounds.Height, Measure("Ag", font).Height);
        var top = alignment switch
        {
            ContentAlignment.TopLeft or ContentAlignment.TopCenter or ContentAlignment.TopRight => bounds.Top,
            ContentAlignment.BottomLeft or ContentAlignment.BottomCenter or ContentAlignment.BottomRight => bounds.Bottom - height,
            _ => bounds.Top + (bounds.Height - height) / 2
        };
        TextRenderer.DrawText(graphics, text, font, new Rectangle(bounds.Left, top, Math.Max(0, bounds.Width), height), color, LineFlags | Horizontal(alignment));
    }

    internal static TextFormatFlags Horizontal(ContentAlignment alignment) => alignment switch
    {
        ContentAlignment.TopLeft or ContentAlignment.MiddleLeft or ContentAlignment.BottomLeft => TextFormatFlags.Left,
        ContentAlignment.TopRight or ContentAlignment.MiddleRight or ContentAlignment.BottomRight => TextFormatFlags.Right,
        _ => TextFormatFlags.HorizontalCenter
    };
}
