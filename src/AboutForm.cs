/*
 * Builds an information window from an AboutApplicationInfo. It has a header with the product name
 * and version, a scrolling column with license details and the installation identifier, and a
 * bottom bar with a link, a copy button and a close button. Two optional delegates decide how the
 * website is opened and how support text is copied. The specific failures listed in their handlers
 * are caught and shown in the shared feedback label. One tooltip serves the link and every detail
 * value, and it is released together with the form.
 */
using ALVELIO.Informes.Lanzador.Controls;
using ALVELIO.Informes.Lanzador.Services;

namespace ALVELIO.Informes.Lanzador;

internal sealed class AboutForm : Form
{
    /// <summary>
    /// It is not placed in a components container, so the Disposed handler in the constructor
    /// releases it.
    /// </summary>
    private readonly ToolTip _toolTip = new();
    /// <summary>
    /// It starts with the credit line and is overwritten with the outcome of a link or copy
    /// attempt, so the result of the last action stays visible.
    /// </summary>
    private readonly Label _feedback;

    /// <summary>
    /// Callers may pass their own actions, and only the null ones receive the defaults below.
    /// </summary>
    internal AboutForm(AboutApplicationInfo info, Action<Uri>? openWebsite = null, Action<string>? copyInformation = null)
    {
        // UseShellExecute makes the operating system open the absolute URI with its registered
        // handler instead of starting it as an executable.
        openWebsite ??= target => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target.AbsoluteUri) { UseShellExecute = true });
        // Clipboard.SetText needs an STA thread and can fail while another process holds the
        // clipboard; the copy handler catches exactly those two failures.
        copyInformation ??= Clipboard.SetText;
        Text = "Acerca de ALVELIO Informes";
        // Sizes below are in 96 DPI units and scale with the monitor, so at 144 DPI the 580x560
        // client area becomes 870x840.
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96F, 96F);
        Font = new Font("Segoe UI", 9.5F);
        BackColor = StudioTheme.Canvas;
        ForeColor = StudioTheme.Text;
        ClientSize = new Size(580, 560);
        MinimumSize = new Size(480, 480);
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        MaximizeBox = false;
        MinimizeBox = false;
        Icon = Branding.CreateIcon();

        var header = new StudioHeaderPanel { Dock = DockStyle.Top, Height = 76, Padding = new Padding(0, 0, 0, 3) };
        // The second column's 150 pixels hold the version text, and the first row's 19 pixels hold
        // the small caption; the version label later spans both rows.
        var headerLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Margin = Padding.Empty, Padding = new Padding(24, 9, 24, 9), BackColor = header.BackColor };
        headerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        headerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
        headerLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 19));
        headerLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        headerLayout.Controls.Add(new Label { Text = "ACERCA DE", ForeColor = StudioTheme.HeaderMuted, Dock = DockStyle.Fill, Font = new Font("Segoe UI Semibold", 8.5F), Margin = Padding.Empty }, 0, 0);
        headerLayout.Controls.Add(new Label { Text = "ALVELIO Informes", ForeColor = Color.White, Dock = DockStyle.Fill, Font = new Font("Segoe UI Semibold", 17F), Margin = Padding.Empty }, 0, 1);
        var version = new Label
        {
            Text = $"Versión {info.Version}{Environment.NewLine}Windows {info.Architecture}",
            ForeColor = StudioTheme.HeaderMuted, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight, Margin = Padding.Empty, AutoEllipsis = true
        };
        headerLayout.Controls.Add(version, 1, 0);
        headerLayout.SetRowSpan(version, 2);
        header.Controls.Add(headerLayout);

        var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(24, 16, 24, 12) };
        var content = new TableLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1, Margin = Padding.Empty, Padding = Padding.Empty
        };
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        Row(new Label { Text = "Consulta, filtra y exporta tus datos de Sage 50 y Sage 200.", Height = 32, AutoEllipsis = true, Margin = new Padding(0, 0, 0, 10) });

        var details = new TableLayoutPanel
        {
            BackColor = StudioTheme.Surface, ColumnCount = 2, RowCount = 4, AutoSize = true,
            Padding = new Padding(12, 10, 12, 10), Margin = new Padding(0, 0, 0, 12)
        };
        details.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 96)); details.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // A valid license shows status and validity joined by a middle dot in the success colour,
        // so status "A" with validity "B" reads "A · B"; an invalid one shows the status alone in
        // the error colour.
        Detail(0, "Estado", info.LicenseStatus + (info.IsLicenseValid ? " · " + info.Validity : string.Empty), info.IsLicenseValid ? StudioTheme.Success : StudioTheme.Error);
        Detail(1, "Cliente", info.Customer);
        Detail(2, "Catálogo", info.Catalog);
        Detail(3, "Licencia", info.LicenseId);
        Row(details);

        Row(new Label { Text = "Identificador de esta instalación", Height = 22, Font = new Font("Segoe UI Semibold", 9.5F), Margin = Padding.Empty });
        // A read-only text box instead of a label keeps the identifier selectable, so it can be
        // copied by hand.
        var installation = new TextBox
        {
            Text = info.InstallationId, ReadOnly = true, BackColor = StudioTheme.Input, ForeColor = StudioTheme.Text,
            BorderStyle = BorderStyle.FixedSingle, Font = new Font("Consolas", 9.5F), Margin = new Padding(0, 0, 0, 6),
            AccessibleName = "Código de instalación vinculado al equipo y usuario Windows"
        };
        Row(installation);
        Row(new Label
        {
            Text = "Vinculada a este equipo y usuario Windows. El código no contiene contraseñas ni claves privadas.",
            Height = 36, AutoEllipsis = true, ForeColor = StudioTheme.Muted, Margin = Padding.Empty
        });
        _feedback = new Label { Text = "Desarrollado por Estudio Norte", Height = 25, ForeColor = StudioTheme.Muted, Margin = new Padding(0, 10, 0, 0), AutoEllipsis = true, AccessibleName = "Información de soporte" };
        Row(_feedback);
        scroll.Controls.Add(content);

        var actions = new TableLayoutPanel
        {
            Dock = DockStyle.Bottom, Height = 60, BackColor = StudioTheme.Surface, ColumnCount = 3, RowCount = 1,
            Padding = new Padding(24, 12, 24, 12), Margin = Padding.Empty
        };
        actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170)); actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 94));
        actions.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        var link = new LinkLabel
        {
            Text = "estudionorte.example", AccessibleName = "Abrir la web de Estudio Norte", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft,
            AutoEllipsis = true, Margin = Padding.Empty, LinkColor = StudioTheme.Accent, ActiveLinkColor = StudioTheme.Text,
            VisitedLinkColor = StudioTheme.Accent, LinkBehavior = LinkBehavior.HoverUnderline
        };
        // Only the three listed launch failures become a message; any other exception still leaves
        // the handler.
        link.LinkClicked += (_, _) =>
        {
            try
            { openWebsite(AboutApplicationInfo.Website); }
            catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException or NotSupportedException)
            { _feedback.Text = "No se ha podido abrir el navegador."; }
        };
        _toolTip.SetToolTip(link, AboutApplicationInfo.Website.AbsoluteUri);
        var copy = Button("Copiar información");
        copy.Click += (_, _) =>
        {
            try
            {
                copyInformation(info.SupportInformation);
                // This text replaces the feedback only after the copy delegate returns without
                // throwing.
                _feedback.Text = "Información copiada. No incluye datos de conexión SQL.";
            }
            catch (Exception exception) when (exception is System.Runtime.InteropServices.ExternalException or System.Threading.ThreadStateException)
            { _feedback.Text = "No se ha podido copiar al portapapeles."; }
        };
        var close = Button("Cerrar");
        // The DialogResult closes the form when it is shown modally, and the explicit Close also
        // covers modeless display. As both accept and cancel button, it also responds to Enter and
        // Escape.
        close.DialogResult = DialogResult.Cancel;
        close.Click += (_, _) => Close();
        CancelButton = AcceptButton = close;
        actions.Controls.Add(link, 0, 0); actions.Controls.Add(copy, 1, 0); actions.Controls.Add(close, 2, 0);
        // The Fill panel must come first in the collection so that the header and the action bar,
        // docked first from the back of the order, take their space before it fills the rest.
        Controls.Add(scroll); Controls.Add(actions); Controls.Add(header);
        Shown += (_, _) =>
        {
            // The form is clamped to the working area of its screen once it is shown. MinimumSize
            // shrinks first, because otherwise Size could not go below it. For example, a 1024x500
            // area at 96 DPI gives a minimum of 480x480 and a size of 580x500.
            var area = Screen.FromControl(this).WorkingArea;
            MinimumSize = new Size(Math.Min(MinimumSize.Width, area.Width), Math.Min(MinimumSize.Height, area.Height));
            Size = new Size(Math.Min(Width, area.Width), Math.Min(Height, area.Height));
        };
        Disposed += (_, _) => _toolTip.Dispose();
        StudioTheme.Track(this);

        // Each call adds one 28-pixel row, and the calls run in row order 0 to 3, so each style's
        // index matches its row. Without a colour, the value uses the form's ForeColor, and the
        // tooltip repeats the full value for when AutoEllipsis cuts it.
        void Detail(int row, string caption, string value, Color? color = null)
        {
            details.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            details.Controls.Add(new Label { Text = caption, ForeColor = StudioTheme.Muted, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Margin = Padding.Empty }, 0, row);
            var label = new Label { Text = value, ForeColor = color ?? ForeColor, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Margin = Padding.Empty, AutoEllipsis = true };
            _toolTip.SetToolTip(label, value);
            details.Controls.Add(label, 1, row);
        }

        void Row(Control control)
        {
            // The post-increment returns the old count as the new row's index, so rows are
            // appended in call order starting at 0.
            int row = content.RowCount++;
            content.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // This overrides any Dock the caller set, so every control spans the single column.
            control.Dock = DockStyle.Fill;
            content.Controls.Add(control, 0, row);
        }
    }

    /// <summary>
    /// Title bar styling needs a window handle, so it runs after the base creates one and runs
    /// again if the handle is recreated.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        StudioTheme.UseDarkTitleBar(this);
    }

    /// <summary>
    /// Returns a StudioButton typed as Button, and the 8-pixel left margin separates it from the
    /// column to its left.
    /// </summary>
    private static Button Button(string text) => new StudioButton
    {
        Text = text, Dock = DockStyle.Fill, Margin = new Padding(8, 0, 0, 0), BackColor = StudioTheme.Input,
        ForeColor = StudioTheme.Text, Font = new Font("Segoe UI Semibold", 9.5F), Cursor = Cursors.Hand
    };
}
