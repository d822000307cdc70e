/*
 * Builds a bordered search field from two columns: a 25-wide search icon and a borderless TextBox
 * centred vertically in a host panel. The border turns to the accent colour while the text box has
 * focus. The text box draws its own cue text whenever it is empty.
 */
using System.Runtime.InteropServices;

namespace ALVELIO.Informes.Lanzador.Controls;

internal sealed class StudioSearchBox : StudioSurfacePanel
{
    private sealed class SearchInput : TextBox
    {
        internal string CueText { get; set; } = "Buscar informe o cliente…";
        /// <summary>
        /// Repaints so the cue text appears or disappears as the box empties or fills.
        /// </summary>
        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }
        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            // Draws only after the base handling, only for the three listed messages, and only
            // while the box is empty and has a handle.
            if (m.Msg is not (0xF or 0x0317 or 0x0318) || TextLength != 0 || !IsHandleCreated) return;
            // For the two messages other than 0xF, a non-zero WParam is used as the device context
            // to draw into. Otherwise it draws onto the window itself.
            using var graphics = m.Msg != 0xF && m.WParam != IntPtr.Zero ? Graphics.FromHdc(m.WParam) : Graphics.FromHwnd(Handle);
            TextRenderer.DrawText(graphics, CueText, Font, ClientRectangle, StudioTheme.Muted,
                StudioTheme.Input, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        }
    }

    internal TextBox Input { get; }
    internal string Placeholder
    {
        get => ((SearchInput)Input).CueText;
        // The cast always holds because the constructor creates Input as a SearchInput. Invalidate
        // makes the new cue show at once.
        set { ((SearchInput)Input).CueText = value; Input.Invalidate(); }
    }

    private sealed class SearchIcon : Control
    {
        private new int LogicalToDeviceUnits(int value) => DeviceDpiCompat.LogicalToDeviceUnits(this, value);
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // The icon is 16 logical units, left-aligned and centred vertically.
            var iconSize = LogicalToDeviceUnits(16);
            StudioGlyphDrawing.Draw(e.Graphics, StudioGlyph.Search,
                new RectangleF(0, (Height - iconSize) / 2f, iconSize, iconSize), StudioTheme.Muted);
        }
    }

    public StudioSearchBox()
    {
        BackColor = StudioTheme.Input;
        Padding = new(11, 5, 11, 5);
        AccessibleName = "Buscar informe o cliente";
        var table = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = StudioTheme.Input,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
            ColumnCount = 2,
            RowCount = 1
        };
        table.ColumnStyles.Add(new(SizeType.Absolute, 25));
        table.ColumnStyles.Add(new(SizeType.Percent, 100));
        table.RowStyles.Add(new(SizeType.Percent, 100));
        table.Controls.Add(new SearchIcon { Dock = DockStyle.Fill, Margin = Padding.Empty }, 0, 0);

        Input = new SearchInput
        {
            AccessibleName = AccessibleName,
            BorderStyle = BorderStyle.None,
            BackColor = StudioTheme.Input,
            ForeColor = StudioTheme.Text,
            Font = new("Segoe UI", 10, FontStyle.Regular),
            Anchor = AnchorStyles.Left | AnchorStyles.Right,
            Margin = Padding.Empty
        };
        var textHost = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty, BackColor = StudioTheme.Input };
        textHost.Controls.Add(Input);
        textHost.Resize += (_, _) =>
        {
            // Centres the single-line box as the host resizes. Max keeps it at the top when the
            // host is shorter than the box.
            Input.Location = new(0, Math.Max(0, (textHost.Height - Input.PreferredHeight) / 2));
            Input.Width = textHost.Width;
        };
        // The border switches between accent and line colour as focus enters and leaves the text
        // box.
        Input.GotFocus += (_, _) => { BorderColor = StudioTheme.Accent; Invalidate(); };
        Input.LostFocus += (_, _) => { BorderColor = StudioTheme.Line; Invalidate(); };
        table.Controls.Add(textHost, 1, 0);
        Controls.Add(table);
    }
}
