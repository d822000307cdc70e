using System.Drawing.Drawing2D;

namespace ALVELIO.Informes.Lanzador.Controls;

internal enum StudioGlyph
{
    Settings,
    List,
    Cards,
    Assets,
    Database,
    Down,
    Up,
    Search
}

/// <summary>
/// Draws the glyphs with lines and shapes in the caller's colour, so they follow the theme and
/// stay sharp at any DPI without image files.
/// </summary>
internal static class StudioGlyphDrawing
{
    internal static void Draw(Graphics graphics, StudioGlyph glyph, RectangleF bounds, Color color)
    {
        // Glyphs are square: a wide rectangle gets a square glyph centred in it.
        var size = Math.Min(bounds.Width, bounds.Height);
        if (size <= 0) return;
        var box = new RectangleF(bounds.Left + (bounds.Width - size) / 2, bounds.Top + (bounds.Height - size) / 2, size, size);
        var state = graphics.Save();
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // A 16-pixel glyph gets a 1.5-pixel stroke; the stroke grows with the glyph.
        using var pen = new Pen(color, Math.Max(1.2F, size / 10.5F)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        using var brush = new SolidBrush(color);
        float X(float fraction) => box.Left + box.Width * fraction;
        float Y(float fraction) => box.Top + box.Height * fraction;
        switch (glyph)
        {
            case StudioGlyph.Settings:
            {
                // Eight teeth around a ring with a hole in the middle.
                float cx = X(0.5F), cy = Y(0.5F), ring = size * 0.29F, tooth = size * 0.45F;
                for (var index = 0; index < 8; index++)
                {
                    var angle = index * Math.PI / 4;
                    float cos = (float)Math.Cos(angle), sin = (float)Math.Sin(angle);
                    graphics.DrawLine(pen, cx + cos * ring, cy + sin * ring, cx + cos * tooth, cy + sin * tooth);
                }
                graphics.DrawEllipse(pen, cx - ring, cy - ring, ring * 2, ring * 2);
                var hole = size * 0.1F;
                graphics.DrawEllipse(pen, cx - hole, cy - hole, hole * 2, hole * 2);
                break;
            }
            case StudioGlyph.List:
                foreach (var y in new[] { 0.25F, 0.5F, 0.75F })
                {
                    var dot = size * 0.07F;
                    graphics.FillEllipse(brush, X(0.14F) - dot, Y(y) - dot, dot * 2, dot * 2);
                    graphics.DrawLine(pen, X(0.34F), Y(y), X(0.88F), Y(y));
                }
                break;
            case StudioGlyph.Cards:
                foreach (var (x, y) in new[] { (0.12F, 0.12F), (0.55F, 0.12F), (0.12F, 0.55F), (0.55F, 0.55F) })
                {
                    using var tile = StudioTheme.Rounded(new RectangleF(X(x), Y(y), size * 0.33F, size * 0.33F), size * 0.07F);
                    graphics.DrawPath(pen, tile);
                }
                break;
            case StudioGlyph.Assets:
                // Three stacked layers: a diamond on top and two chevrons under it.
                graphics.DrawPolygon(pen, new[] { new PointF(X(0.5F), Y(0.12F)), new PointF(X(0.9F), Y(0.33F)), new PointF(X(0.5F), Y(0.54F)), new PointF(X(0.1F), Y(0.33F)) });
                foreach (var y in new[] { 0.53F, 0.72F })
                    graphics.DrawLines(pen, new[] { new PointF(X(0.1F), Y(y)), new PointF(X(0.5F), Y(y + 0.21F)), new PointF(X(0.9F), Y(y)) });
                break;
            case StudioGlyph.Database:
            {
                // A cylinder: the top ellipse, the sides and two lower rims.
                float left = X(0.16F), width = size * 0.68F, rim = size * 0.22F;
                graphics.DrawEllipse(pen, left, Y(0.1F), width, rim);
                graphics.DrawLine(pen, left, Y(0.1F) + rim / 2, left, Y(0.79F));
                graphics.DrawLine(pen, left + width, Y(0.1F) + rim / 2, left + width, Y(0.79F));
                graphics.DrawArc(pen, left, Y(0.4F), width, rim, 0, 180);
                graphics.DrawArc(pen, left, Y(0.68F), width, rim, 0, 180);
                break;
            }
            case StudioGlyph.Down:
                graphics.DrawLines(pen, new[] { new PointF(X(0.24F), Y(0.38F)), new PointF(X(0.5F), Y(0.64F)), new PointF(X(0.76F), Y(0.38F)) });
                break;
            case StudioGlyph.Up:
                graphics.DrawLines(pen, new[] { new PointF(X(0.24F), Y(0.62F)), new PointF(X(0.5F), Y(0.36F)), new PointF(X(0.76F), Y(0.62F)) });
                break;
            case StudioGlyph.Search:
                graphics.DrawEllipse(pen, X(0.12F), Y(0.12F), size * 0.5F, size * 0.5F);
                graphics.DrawLine(pen, X(0.56F), Y(0.56F), X(0.86F), Y(0.86F));
                break;
        }
        graphics.Restore(state);
    }
}
