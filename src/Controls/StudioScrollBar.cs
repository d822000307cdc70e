/*
 * Draws a vertical scroll bar that scrolls a FlowLayoutPanel by setting its AutoScrollPosition.
 * The bar repaints whenever the panel scrolls, lays out or changes client size. It works out the
 * thumb's size and position from the panel's display height and client height. Dragging and the
 * mouse wheel both turn into offsets passed to ScrollTo, which clamps them to the valid range.
 */
using System.Drawing.Drawing2D;

namespace ALVELIO.Informes.Lanzador.Controls;

internal sealed class StudioScrollBar : Control
{
    private readonly FlowLayoutPanel _target;
    private int _dragOffset;
    private bool _hover;

    internal StudioScrollBar(FlowLayoutPanel target)
    {
        _target = target;
        BackColor = StudioTheme.Canvas;
        AccessibleRole = AccessibleRole.ScrollBar;
        AccessibleName = "Desplazamiento de informes";
        TabStop = false;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        target.Scroll += TargetScrolled;
        target.Layout += TargetLayout;
        target.ClientSizeChanged += TargetScrolled;
    }

    /// <summary>
    /// The scrollable range in pixels. For example, content 1000 tall in a client 400 tall gives
    /// 600. It is 0 when the content fits.
    /// </summary>
    internal int MaximumOffset => Math.Max(0, _target.DisplayRectangle.Height - _target.ClientSize.Height);
    /// <summary>
    /// AutoScrollPosition reports negative coordinates once scrolled, so the value is negated to
    /// give a positive offset.
    /// </summary>
    internal int Offset => -_target.AutoScrollPosition.Y;
    private void TargetScrolled(object? sender, EventArgs e) => Invalidate();
    private new int LogicalToDeviceUnits(int value) => DeviceDpiCompat.LogicalToDeviceUnits(this, value);

    private void TargetLayout(object? sender, LayoutEventArgs e) => Invalidate();

    private Rectangle Thumb
    {
        get
        {
            if (MaximumOffset == 0 || Height < 1) return Rectangle.Empty;
            // The length is proportional to the visible fraction, at least 28 logical units and at
            // most the track height. For example, Height 400, client 400 and content 1000 give
            // 160.
            var length = Math.Min(Height, Math.Max(LogicalToDeviceUnits(28), Height * _target.ClientSize.Height / Math.Max(1, _target.DisplayRectangle.Height)));
            // For example, offset 300 of 600 with a 160 thumb gives (400-160)*0.5 = 120.
            var top = (int)Math.Round((Height - length) * Math.Clamp(Offset / (double)MaximumOffset, 0, 1));
            // The thumb widens while hovered or dragged, with an inset of 2 instead of 4.
            return new(_hover || Capture ? 2 : 4, top, _hover || Capture ? Math.Max(2, Width - 4) : Math.Max(2, Width - 8), length);
        }
    }

    internal void ScrollTo(int offset)
    {
        // The setter takes positive coordinates even though the getter returns negative ones.
        _target.AutoScrollPosition = new(0, Math.Clamp(offset, 0, MaximumOffset));
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var thumb = Thumb;
        if (thumb.IsEmpty) return;
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var path = StudioTheme.Rounded(thumb, thumb.Width / 2f);
        using var brush = new SolidBrush(_hover || Capture ? StudioTheme.Muted : Color.FromArgb(87, 105, 127));
        e.Graphics.FillPath(brush, path);
    }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left || MaximumOffset == 0) return;
        var thumb = Thumb;
        // A press on the thumb keeps the grab point. A press on the track centres the thumb under
        // the pointer, which then jumps there.
        _dragOffset = e.Y >= thumb.Top && e.Y <= thumb.Bottom ? e.Y - thumb.Top : thumb.Height / 2;
        Capture = true;
        DragTo(e.Y);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (Capture) DragTo(e.Y);
    }

    private void DragTo(int position)
    {
        var length = Height - Thumb.Height;
        // Reverses the thumb mapping. With 240 px of free track and a maximum of 600, a pointer
        // 120 px below the grab point scrolls to 300.
        if (length > 0) ScrollTo((int)Math.Round((position - _dragOffset) * MaximumOffset / (double)length));
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        Capture = false;
        Invalidate();
        base.OnMouseUp(e);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // A negative lines setting scrolls one full client height per notch. Otherwise each line
        // scrolls 20 logical units.
        var increment = SystemInformation.MouseWheelScrollLines < 0 ? _target.ClientSize.Height : LogicalToDeviceUnits(20) * SystemInformation.MouseWheelScrollLines;
        // A positive Delta (wheel up) lowers the offset. One notch with 3 lines at 100% scaling
        // moves 60 px.
        ScrollTo(Offset - (e.Delta * increment / SystemInformation.MouseWheelScrollDelta));
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Unhooks from the panel so its events stop reaching this disposed bar.
            _target.Scroll -= TargetScrolled;
            _target.Layout -= TargetLayout;
            _target.ClientSizeChanged -= TargetScrolled;
        }
        base.Dispose(disposing);
    }
}
