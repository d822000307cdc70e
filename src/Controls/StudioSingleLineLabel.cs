namespace ALVELIO.Informes.Lanzador.Controls;

/// <summary>
/// Label that never wraps: a long line ends in an ellipsis instead of growing a second line that
/// the status bar has no room for.
/// </summary>
internal sealed class StudioSingleLineLabel : Label
{
    internal StudioSingleLineLabel()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Drawn without mnemonics: the status carries customer and profile names, where '&' is
        // plain text.
        var area = new Rectangle(Padding.Left, Padding.Top, Math.Max(0, Width - Padding.Horizontal), Math.Max(0, Height - Padding.Vertical));
        StudioText.DrawLine(e.Graphics, Text, Font, area, Enabled ? ForeColor : StudioTheme.Muted, TextAlign);
    }
}
