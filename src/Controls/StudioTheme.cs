/*
 * Keeps a light and a dark colour palette, switches between them, and recolours every tracked form
 * when the mode changes. SetMode raises Changed. Each form registered through Track has a
 * FormBinding subscribed to that event, which walks the form's control tree. For each colour
 * property it finds, a ColorSlot works out which palette role the current value plays and writes
 * that role's colour from the new palette. Helpers for rounded paths, themed context menus, grid
 * styling and native title-bar colours share the same palette properties.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ALVELIO.Informes.Lanzador.Models;

namespace ALVELIO.Informes.Lanzador.Controls;

internal static class StudioTheme
{
    /// <summary>
    /// Starts in Dark mode, so forms tracked before any SetMode call are drawn dark.
    /// </summary>
    internal static AppearanceMode Mode { get; private set; } = AppearanceMode.Dark;
    /// <summary>
    /// The Header colours are fixed values, identical in both modes; only the computed properties
    /// below switch with Mode.
    /// </summary>
    internal static readonly Color Header = Color.FromArgb(20, 43, 73);
    internal static readonly Color HeaderControl = Color.FromArgb(32, 61, 93);
    internal static readonly Color HeaderLine = Color.FromArgb(64, 97, 129);
    internal static readonly Color HeaderText = Color.FromArgb(247, 250, 255);
    internal static readonly Color HeaderMuted = Color.FromArgb(197, 210, 228);
    internal static bool IsDark => Mode == AppearanceMode.Dark;
    /// <summary>
    /// Each palette property is evaluated on every read, so a value read after SetMode already
    /// belongs to the new mode.
    /// </summary>
    internal static Color Canvas => IsDark ? Color.FromArgb(18, 32, 50) : Color.FromArgb(244, 247, 251);
    internal static Color Surface => IsDark ? Color.FromArgb(25, 38, 55) : Color.White;
    internal static Color Input => IsDark ? Color.FromArgb(36, 53, 73) : Color.FromArgb(242, 245, 249);
    internal static Color Text => IsDark ? Color.FromArgb(237, 242, 249) : Color.FromArgb(24, 44, 69);
    internal static Color Muted => IsDark ? Color.FromArgb(180, 193, 210) : Color.FromArgb(95, 111, 132);
    internal static Color Line => IsDark ? Color.FromArgb(52, 66, 86) : Color.FromArgb(214, 223, 235);
    internal static Color Accent => IsDark ? Color.FromArgb(133, 185, 250) : Color.FromArgb(18, 103, 197);
    internal static Color Hover => IsDark ? Color.FromArgb(35, 54, 76) : Color.FromArgb(229, 238, 249);
    internal static Color Success => IsDark ? Color.FromArgb(148, 214, 170) : Color.FromArgb(30, 112, 63);
    internal static Color Error => IsDark ? Color.FromArgb(255, 180, 171) : Color.FromArgb(176, 42, 42);
    internal static Color SuccessSurface => IsDark ? Color.FromArgb(28, 59, 44) : Color.FromArgb(226, 244, 232);
    internal static Color ErrorSurface => IsDark ? Color.FromArgb(71, 47, 54) : Color.FromArgb(253, 235, 235);
    internal static Color Warning => IsDark ? Color.FromArgb(248, 208, 128) : Color.FromArgb(141, 86, 0);
    internal static Color Primary => Accent;
    internal static Color PrimaryText => IsDark ? Color.FromArgb(16, 34, 56) : Color.White;
    internal static Color Alternate => IsDark ? Color.FromArgb(22, 38, 56) : Color.FromArgb(248, 250, 253);
    internal static Color Selection => IsDark ? Color.FromArgb(41, 71, 103) : Color.FromArgb(220, 235, 250);
    internal static Color GridHeader => IsDark ? Color.FromArgb(32, 51, 75) : Color.FromArgb(24, 50, 79);
    internal static Color Group => IsDark ? Color.FromArgb(32, 53, 77) : Color.FromArgb(225, 235, 247);
    internal static Color Subtotal => IsDark ? Color.FromArgb(28, 45, 66) : Color.FromArgb(240, 245, 251);
    internal static Color Total => IsDark ? Color.FromArgb(41, 65, 93) : Color.FromArgb(209, 224, 241);
    internal static Color Match => IsDark ? Color.FromArgb(91, 71, 33) : Color.FromArgb(255, 244, 163);
    internal static Color CurrentMatch => IsDark ? Color.FromArgb(135, 99, 35) : Color.FromArgb(255, 215, 64);
    internal static Color MatchText => IsDark ? Color.FromArgb(255, 243, 196) : Color.FromArgb(74, 55, 0);

    /// <summary>
    /// Only Track subscribes here. The static event holds its handlers, so Track removes each one
    /// again when the form is disposed.
    /// </summary>
    internal static event Action? Changed;
    internal static void SetMode(AppearanceMode mode)
    {
        // Rejects values cast from integers that are not members of the enum. Setting the current
        // mode again returns without raising Changed.
        if (!Enum.IsDefined(mode)) throw new ArgumentOutOfRangeException(nameof(mode));
        if (Mode == mode) return;
        Mode = mode;
        Changed?.Invoke();
    }

    /// <summary>
    /// Climbs past parents whose BackColor is partly transparent. It returns the first opaque one,
    /// or Canvas when there is no parent or every ancestor is translucent.
    /// </summary>
    internal static Color ParentColor(Control? parent)
    {
        while (parent is not null && parent.BackColor.A < 255) parent = parent.Parent;
        return parent?.BackColor ?? Canvas;
    }

    /// <summary>
    /// The caller owns and must dispose the returned path. The radius is clamped to half the
    /// shorter side; for example, a 40×20 rectangle asked for radius 15 gets 10, so two 20-pixel
    /// arcs span the full height.
    /// </summary>
    internal static GraphicsPath Rounded(RectangleF rectangle, float radius)
    {
        var path = new GraphicsPath();
        radius = Math.Max(0, Math.Min(radius, Math.Min(rectangle.Width, rectangle.Height) / 2));
        // Radii under one pixel, including zero or negative input, produce a plain rectangle
        // instead of degenerate arcs.
        if (radius < 1)
        {
            path.AddRectangle(rectangle);
            return path;
        }
        float size = radius * 2;
        // The corners are added clockwise, starting at the top-left at 180°; CloseFigure joins the
        // last arc back to the first.
        path.AddArc(rectangle.Left, rectangle.Top, size, size, 180, 90);
        path.AddArc(rectangle.Right - size, rectangle.Top, size, size, 270, 90);
        path.AddArc(rectangle.Right - size, rectangle.Bottom - size, size, size, 0, 90);
        path.AddArc(rectangle.Left, rectangle.Bottom - size, size, size, 90, 90);
        path.CloseFigure();
        return path;
    }

    internal static ContextMenuStrip Menu(bool checks = false)
    {
        // The image margin is shown only when checks is true. That margin is the column where
        // check marks are drawn; the renderer paints nothing there.
        return new ContextMenuStrip { ShowImageMargin = checks, BackColor = Surface, ForeColor = Text, Font = new Font("Segoe UI", 9.5F), Padding = new Padding(5), Renderer = new StudioMenuRenderer() };
    }

    /// <summary>
    /// Native calls that cannot be found are ignored so the form still opens; any other exception
    /// propagates. Reading form.Handle creates the window handle if it does not exist yet.
    /// </summary>
    internal static void UseDarkTitleBar(Form form)
    {
        try
        {
            int dark = IsDark ? 1 : 0;
            // If the first attribute call returns a non-zero result, the same flag is sent under
            // attribute 19.
            if (DwmSetWindowAttribute(form.Handle, 20, ref dark, sizeof(int)) != 0)
                DwmSetWindowAttribute(form.Handle, 19, ref dark, sizeof(int));
            var captionColor = IsDark ? Header : Surface;
            var captionText = IsDark ? HeaderText : Text;
            // Packs the colour as red in the low byte, then green, then blue. Header (20, 43, 73)
            // becomes 20 | 43<<8 | 73<<16 = 4795156. The results of these two calls are not
            // checked.
            int caption = captionColor.R | (captionColor.G << 8) | (captionColor.B << 16);
            int titleText = captionText.R | (captionText.G << 8) | (captionText.B << 16);
            DwmSetWindowAttribute(form.Handle, 35, ref caption, sizeof(int));
            DwmSetWindowAttribute(form.Handle, 36, ref titleText, sizeof(int));
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { }
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr handle, int attribute, ref int value, int size);

    /// <summary>
    /// Names every palette role, so a colour slot can remember a role rather than a concrete
    /// colour.
    /// </summary>
    private enum Token
    {
        Canvas, Surface, Input, Text, Muted, Line, Accent, Hover, Success, Error, Warning,
        PrimaryText, Alternate, Selection, GridHeader, Group, Subtotal, Total, Match, CurrentMatch, MatchText,
        SuccessSurface, ErrorSurface, Header, HeaderText, HeaderMuted, HeaderControl, HeaderLine
    }

    /// <summary>
    /// Takes a snapshot of the palette for the current Mode. Apply takes one after each mode change
    /// so it can compare the old and new colours.
    /// </summary>
    private static Dictionary<Token, Color> Colors() => new()
    {
        [Token.Canvas] = Canvas, [Token.Surface] = Surface, [Token.Input] = Input, [Token.Text] = Text,
        [Token.Muted] = Muted, [Token.Line] = Line, [Token.Accent] = Accent, [Token.Hover] = Hover,
        [Token.Success] = Success, [Token.Error] = Error, [Token.Warning] = Warning,
        [Token.PrimaryText] = PrimaryText, [Token.Alternate] = Alternate, [Token.Selection] = Selection,
        [Token.GridHeader] = GridHeader, [Token.Group] = Group, [Token.Subtotal] = Subtotal,
        [Token.Total] = Total, [Token.Match] = Match, [Token.CurrentMatch] = CurrentMatch, [Token.MatchText] = MatchText,
        [Token.Header] = Header, [Token.SuccessSurface] = SuccessSurface, [Token.ErrorSurface] = ErrorSurface,
        [Token.HeaderText] = HeaderText, [Token.HeaderMuted] = HeaderMuted,
        [Token.HeaderControl] = HeaderControl, [Token.HeaderLine] = HeaderLine
    };

    /// <summary>
    /// Subscribes first, then applies once straight away. The constructor snapshots the current
    /// palette, so this first pass resolves designer colours against the mode already in effect.
    /// </summary>
    internal static void Track(Form form, Action? afterApply = null)
    {
        var binding = new FormBinding(form, afterApply);
        Changed += binding.Apply;
        // Apply only sets the title bar when a handle exists, so this handler covers a handle
        // created later.
        form.HandleCreated += (_, _) => UseDarkTitleBar(form);
        form.Disposed += (_, _) => Changed -= binding.Apply;
        binding.Apply();
    }

    /// <summary>
    /// Remembers, for one colour property of one control, the role it was matched to and the colour
    /// last written to it.
    /// </summary>
    private sealed class ColorSlot
    {
        internal Token? Role;
        internal Color Last;
        internal Color Update(Color value, Dictionary<Token, Color> previous, Dictionary<Token, Color> current, bool foreground, bool header)
        {
            // Resolves again only while no role is known, or when the property no longer holds
            // what this slot last wrote, because other code changed it. For example, a dark label
            // keeps Token.Text through each switch, and its ForeColor alternates between the two
            // Text values.
            if (Role is null || value.ToArgb() != Last.ToArgb()) Role = Resolve(value, previous, foreground, header);
            // A colour with no role is left exactly as it was.
            var result = Role is Token role ? current[role] : value;
            Last = result;
            return result;
        }
        private static Token? Resolve(Color color, Dictionary<Token, Color> palette, bool foreground, bool header)
        {
            // Fully transparent colours get no role, so they stay transparent in both modes.
            if (color.A == 0) return null;
            // Inside a header panel, every foreground colour becomes HeaderText except the two
            // muted values.
            if (header && foreground) return color.ToArgb() == HeaderMuted.ToArgb() || color.ToArgb() == Color.FromArgb(192, 207, 224).ToArgb() ? Token.HeaderMuted : Token.HeaderText;
            foreach (var pair in palette)
            {
                // Matches only roles of the same kind. Primary is the same colour as Accent, so a
                // background must not resolve to a text role, or the reverse.
                bool roleForeground = pair.Key is Token.Text or Token.Muted or Token.Accent or Token.Success or Token.Error or Token.Warning or Token.PrimaryText or Token.MatchText;
                if (foreground != roleForeground || pair.Value.ToArgb() != color.ToArgb()) continue;
                return pair.Key;
            }
            // These fallback values lie outside the palette but still follow the mode. Any other
            // colour keeps no role.
            if (!foreground) return color.ToArgb() switch { unchecked((int)0xFFF0F0F0) => Token.Surface, unchecked((int)0xFFF4F7FB) => Token.Canvas, unchecked((int)0xFFFFFFFF) => Token.Surface, _ => null };
            return color.ToArgb() switch
            {
                unchecked((int)0xFF000000) or unchecked((int)0xFF232C3B) or unchecked((int)0xFF283241) => Token.Text,
                unchecked((int)0xFF465262) or unchecked((int)0xFF4A5567) or unchecked((int)0xFF525E6E) or unchecked((int)0xFF5E697A) => Token.Muted,
                unchecked((int)0xFF1976D2) => Token.Accent,
                unchecked((int)0xFF1E703F) => Token.Success,
                unchecked((int)0xFFB02A2A) => Token.Error,
                unchecked((int)0xFFB77100) => Token.Warning,
                _ => null
            };
        }
    }

    /// <summary>
    /// Each recoloured property needs its own slot, so each remembers its role independently.
    /// </summary>
    private sealed class ControlColors
    {
        internal readonly ColorSlot Back = new();
        internal readonly ColorSlot Fore = new();
        internal readonly ColorSlot Border = new();
        internal readonly ColorSlot Hover = new();
    }

    /// <summary>
    /// One instance per tracked form. It is alive as long as Changed references its Apply.
    /// </summary>
    private sealed class FormBinding(Form form, Action? afterApply)
    {
        /// <summary>
        /// Slots are keyed weakly, so removed controls can be collected. Controls added later get
        /// new slots on the next Apply.
        /// </summary>
        private readonly ConditionalWeakTable<Control, ControlColors> _bindings = new();
        /// <summary>
        /// This is the palette the form's colours were last written from. Roles are resolved
        /// against it, not against the new palette.
        /// </summary>
        private Dictionary<Token, Color> _previous = Colors();
        internal void Apply()
        {
            if (form.IsDisposed) return;
            // The new palette is captured once, so every control in this pass uses the same
            // snapshot.
            var colors = Colors();
            form.SuspendLayout();
            ApplyControl(form, colors, false);
            if (form.IsHandleCreated) UseDarkTitleBar(form);
            // Must be updated after the walk. Later passes then compare against the colours just
            // written.
            _previous = colors;
            afterApply?.Invoke();
            form.ResumeLayout(true);
            form.Invalidate(true);
        }
        private void ApplyControl(Control control, Dictionary<Token, Color> colors, bool header)
        {
            // Once a StudioHeaderPanel is reached, the flag stays set for all of its descendants.
            header |= control is StudioHeaderPanel;
            var state = _bindings.GetValue(control, static _ => new ControlColors());
            // Forms always take Canvas, so their back slot is never used.
            if (control is Form) control.BackColor = Canvas;
            else control.BackColor = state.Back.Update(control.BackColor, _previous, colors, false, header);
            control.ForeColor = state.Fore.Update(control.ForeColor, _previous, colors, true, header);
            // Input-style controls are forced to the input colours regardless of what their slots
            // resolved.
            if (control is TextBoxBase or UpDownBase or ListBox or ComboBox)
            {
                control.BackColor = Input;
                control.ForeColor = Text;
            }
            if (control is StudioSurfacePanel surface) surface.BorderColor = state.Border.Update(surface.BorderColor, _previous, colors, false, header);
            if (control is StudioButton button)
            {
                button.BorderColor = state.Border.Update(button.BorderColor, _previous, colors, false, header);
                button.HoverColor = state.Hover.Update(button.HoverColor, _previous, colors, false, header);
                // Primary buttons override the slot results, so their fill and border always
                // follow Primary.
                if (button.Primary)
                {
                    button.BackColor = Primary;
                    button.ForeColor = PrimaryText;
                    button.BorderColor = Primary;
                }
            }
            if (control is LinkLabel link)
            {
                link.LinkColor = Accent;
                link.ActiveLinkColor = Text;
                link.VisitedLinkColor = Accent;
            }
            // Grids are styled whole by ApplyGrid, and their child controls are not walked.
            if (control is DataGridView grid)
            {
                ApplyGrid(grid);
                return;
            }
            if (control is DateTimePicker picker)
            {
                picker.CalendarMonthBackground = Input;
                picker.CalendarForeColor = Text;
                picker.CalendarTitleBackColor = Header;
                picker.CalendarTitleForeColor = HeaderText;
            }
            // Children are recoloured before StudioDatePicker refreshes, so the refresh sees their
            // final colours.
            foreach (Control child in control.Controls) ApplyControl(child, colors, header);
            if (control is StudioDatePicker datePicker) datePicker.RefreshAppearance();
            control.Invalidate();
        }
    }

    /// <summary>
    /// Uses the current palette directly, with no slots. Any custom grid colour is replaced on
    /// every pass.
    /// </summary>
    internal static void ApplyGrid(DataGridView grid)
    {
        // Without this, WinForms draws column headers with the system visual style and ignores the
        // header colours below.
        grid.EnableHeadersVisualStyles = false;
        grid.BackgroundColor = Surface;
        grid.GridColor = Line;
        grid.ForeColor = Text;
        grid.ColumnHeadersDefaultCellStyle.BackColor = GridHeader;
        grid.ColumnHeadersDefaultCellStyle.ForeColor = HeaderText;
        grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = GridHeader;
        grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = HeaderText;
        // Copies the existing style so font, format and alignment survive the recolour. Mono's grid
        // paints no text with a style that has no font, so the grid's own font is named.
        grid.DefaultCellStyle = new DataGridViewCellStyle(grid.DefaultCellStyle) { BackColor = Surface, ForeColor = Text, SelectionBackColor = Selection, SelectionForeColor = Text, Font = grid.DefaultCellStyle.Font ?? grid.Font };
        // Only the alternating background is set; the other alternating-row properties keep their
        // existing values.
        grid.AlternatingRowsDefaultCellStyle.BackColor = Alternate;
        grid.RowHeadersDefaultCellStyle.BackColor = Surface;
        grid.RowHeadersDefaultCellStyle.ForeColor = Text;
        grid.Invalidate();
    }

    private sealed class StudioMenuRenderer : ToolStripProfessionalRenderer
    {
        /// <summary>
        /// Clears the whole strip to Surface, so the base renderer's gradient is never drawn.
        /// </summary>
        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e) => e.Graphics.Clear(Surface);
        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
            using var pen = new Pen(Line);
            // Subtracting one keeps the right and bottom edges inside the strip's drawable area.
            e.Graphics.DrawRectangle(pen, 0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1);
        }
        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            // Unselected items draw nothing and show the background cleared above; the selected
            // item gets an inset rounded fill.
            if (!e.Item.Selected) return;
            using var path = Rounded(new RectangleF(2, 1, e.Item.Width - 4, e.Item.Height - 2), 5);
            using var brush = new SolidBrush(Input);
            e.Graphics.FillPath(brush, path);
        }
        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            // Disabled items are drawn Muted; enabled items keep their own ForeColor.
            e.TextColor = e.Item.Enabled ? e.Item.ForeColor : Muted;
            base.OnRenderItemText(e);
        }
        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
        {
            using var pen = new Pen(Line);
            // The line is drawn at half the item height, inset six pixels from each side.
            e.Graphics.DrawLine(pen, 6, e.Item.Height / 2, e.Item.Width - 6, e.Item.Height / 2);
        }
        /// <summary>
        /// Left empty so no separate image-margin band is painted.
        /// </summary>
        protected override void OnRenderImageMargin(ToolStripRenderEventArgs e) { }
    }
}
