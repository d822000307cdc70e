/*
 * Dialog that shows the offline license state reported by LicenseService, exposes this machine's
 * installation code for copying, and lets the user import a license file or open the license
 * folder. The constructor only builds the layout: a docked header and a four-row body. Status
 * values first appear when the form is shown and are re-read after every import, both through
 * RefreshStatus. The readonly control fields exist so RefreshStatus can rewrite them. Import and
 * folder actions go through the same service instance, and any failure is reported in a MessageBox
 * instead of being thrown.
 */
using System.Diagnostics;
using System.Security.Principal;
using ALVELIO.Informes.Lanzador.Controls;
using ALVELIO.Informes.Lanzador.Services;

namespace ALVELIO.Informes.Lanzador;

public sealed class LicenseForm : Form
{
    /// <summary>
    /// Injected by the caller. It supplies the status snapshot, performs imports and gives the
    /// storage directory, so the form holds no license logic of its own.
    /// </summary>
    private readonly LicenseService _licenseService;
    /// <summary>
    /// The controls below are kept as fields because RefreshStatus rewrites their text, colour or
    /// enabled state after construction.
    /// </summary>
    private readonly Panel _statusPanel;
    private readonly Label _statusTitle;
    private readonly Label _statusDetail;
    private readonly TextBox _installationId;
    private readonly Label _customerValue;
    private readonly Label _validityValue;
    private readonly Button _importButton;

    public LicenseForm(LicenseService licenseService)
    {
        _licenseService = licenseService;

        Text = "ALVELIO · Licencia de Informes";
        StartPosition = FormStartPosition.CenterParent;
        // The body's fixed parts add up to 108 (header) + 42 (vertical padding) + 100 + 126 + 48 =
        // 424 pixels. The minimum height leaves room for the percent-sized details row.
        MinimumSize = new Size(720, 610);
        Size = new Size(820, 650);
        BackColor = StudioTheme.Canvas;
        Font = new Font("Segoe UI", 10F);
        Icon = Lanzador.Branding.CreateIcon();

        var header = new StudioHeaderPanel
        {
            Dock = DockStyle.Top,
            Height = 108,
            BackColor = StudioTheme.Header
        };

        var logo = new PictureBox
        {
            Image = Lanzador.Branding.CreateLogoImage(),
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.Transparent,
            Location = new Point(30, 24),
            Size = new Size(54, 54),
            TabStop = false
        };

        var title = new Label
        {
            Text = "Licencia de la aplicación",
            ForeColor = StudioTheme.HeaderText,
            Font = new Font("Segoe UI Semibold", 17F),
            Location = new Point(103, 23),
            AutoSize = true
        };

        var subtitle = new Label
        {
            Text = "Activación offline de ALVELIO Informes para Sage 50 y Sage 200",
            ForeColor = StudioTheme.HeaderMuted,
            Location = new Point(106, 63),
            AutoSize = true
        };

        header.Controls.AddRange(new Control[] { logo, title, subtitle });

        var body = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(30, 24, 30, 18),
            BackColor = BackColor,
            ColumnCount = 1,
            RowCount = 4
        };
        // Rows in order: status panel (100), machine code panel (126), details (takes all
        // remaining height), footer buttons (48).
        body.RowStyles.Add(new RowStyle(SizeType.Absolute, 100F));
        body.RowStyles.Add(new RowStyle(SizeType.Absolute, 126F));
        body.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        body.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));

        _statusPanel = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = StudioTheme.Surface,
            Padding = new Padding(18, 14, 18, 10),
            Margin = new Padding(0, 0, 0, 14)
        };

        _statusTitle = new Label
        {
            Dock = DockStyle.Top,
            Height = 31,
            Font = new Font("Segoe UI Semibold", 13F, FontStyle.Bold),
            ForeColor = StudioTheme.Text,
            BackColor = Color.Transparent
        };

        _statusDetail = new Label
        {
            Dock = DockStyle.Fill,
            AutoEllipsis = true,
            BackColor = Color.Transparent,
            ForeColor = StudioTheme.Muted,
            Padding = new Padding(0, 5, 0, 0)
        };

        // WinForms docks the last-added control first. Adding the Fill label before the Top title
        // lets the title claim the top strip and the detail fill what is left.
        _statusPanel.Controls.Add(_statusDetail);
        _statusPanel.Controls.Add(_statusTitle);

        var machinePanel = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = StudioTheme.Surface,
            Padding = new Padding(18, 12, 18, 12),
            Margin = new Padding(0, 0, 0, 14)
        };

        var machineTitle = new Label
        {
            Text = "Código de activación de este equipo y usuario Windows",
            Dock = DockStyle.Top,
            Height = 28,
            Font = new Font("Segoe UI Semibold", 10F, FontStyle.Bold),
            ForeColor = StudioTheme.Text
        };

        var idRow = new Panel { Dock = DockStyle.Top, Height = 38 };

        var copyButton = CreateSecondaryButton("Copiar código");
        copyButton.Dock = DockStyle.Right;
        copyButton.Width = 124;
        copyButton.Click += (_, _) => CopyInstallationId();

        var installationId = new TextBox
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            BackColor = StudioTheme.Surface,
            Font = new Font("Consolas", 10.5F),
            BorderStyle = BorderStyle.FixedSingle
        };
        _installationId = installationId;

        // Same docking rule: the copy button docks right first, and the read-only text box fills
        // the rest of the row.
        idRow.Controls.Add(_installationId);
        idRow.Controls.Add(copyButton);

        var detailText = new Label
        {
            Text = "Obtenga este código desde la sesión Windows del usuario que utilizará los informes.",
            Dock = DockStyle.Bottom,
            Height = 24,
            ForeColor = StudioTheme.Muted
        };

        // Added in reverse of visual order, so the title docks at the top, the id row docks below
        // it, and the hint stays pinned at the bottom.
        machinePanel.Controls.Add(detailText);
        machinePanel.Controls.Add(idRow);
        machinePanel.Controls.Add(machineTitle);

        var detailsPanel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = StudioTheme.Surface,
            Padding = new Padding(18, 14, 18, 12),
            ColumnCount = 2,
            RowCount = 5,
            Margin = new Padding(0, 0, 0, 14)
        };
        // Captions get a fixed 150-pixel column and values get the rest. The five rows share the
        // height equally at 20% each.
        detailsPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150F));
        detailsPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        for (var row = 0; row < 5; row++)
        {
            detailsPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 20F));
        }

        AddDetailRow(detailsPanel, 0, "Producto", new Label { Text = "ALVELIO.INFORMES" });

        _customerValue = new Label();
        AddDetailRow(detailsPanel, 1, "Cliente", _customerValue);

        _validityValue = new Label();
        AddDetailRow(detailsPanel, 2, "Validez", _validityValue);

        var locationLink = new LinkLabel
        {
            Text = "Abrir carpeta de licencias",
            AutoSize = true,
            LinkColor = StudioTheme.Accent
        };
        locationLink.LinkClicked += (_, _) => OpenLicenseFolder();
        AddDetailRow(detailsPanel, 3, "Ubicación", locationLink);

        // Shows the machine name and the current Windows account together, so the user can check
        // they are in the session the installation code belongs to.
        AddDetailRow(detailsPanel, 4, "Equipo / usuario", new Label
        {
            Text = $"{Environment.MachineName} · {WindowsIdentity.GetCurrent().Name}"
        });

        // With right-to-left flow, the first control added (Cerrar) sits at the right edge and
        // "Importar licencia" sits to its left.
        var footer = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            Padding = new Padding(0, 3, 0, 0)
        };

        var closeButton = CreateSecondaryButton("Cerrar");
        closeButton.Click += (_, _) => Close();

        _importButton = CreatePrimaryButton("Importar licencia");
        _importButton.Click += (_, _) => ImportLicense();

        footer.Controls.AddRange(new Control[] { closeButton, _importButton });

        body.Controls.Add(_statusPanel, 0, 0);
        body.Controls.Add(machinePanel, 0, 1);
        body.Controls.Add(detailsPanel, 0, 2);
        body.Controls.Add(footer, 0, 3);

        Controls.Add(body);
        // Header is added after the body so it docks to the top first, and the Fill body takes the
        // space below it.
        Controls.Add(header);

        // Status is read only once the form is displayed. Until then the labels and installation
        // code are empty.
        Shown += (_, _) => RefreshStatus();
        StudioTheme.Track(this, null);
    }

    /// <summary>
    /// Puts the caption in column 0 and the value in column 1 of the given row. Any Label value,
    /// including LinkLabel (which derives from Label), is vertically centred and truncated with an
    /// ellipsis rather than wrapped.
    /// </summary>
    private static void AddDetailRow(TableLayoutPanel panel, int row, string caption, Control value)
    {
        var captionLabel = new Label
        {
            Text = caption,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("Segoe UI Semibold", 9.5F, FontStyle.Bold),
            ForeColor = StudioTheme.Muted
        };

        value.Dock = DockStyle.Fill;
        value.Font ??= new Font("Segoe UI", 9.5F);
        if (value is Label label)
        {
            label.TextAlign = ContentAlignment.MiddleLeft;
            label.AutoEllipsis = true;
        }

        panel.Controls.Add(captionLabel, 0, row);
        panel.Controls.Add(value, 1, row);
    }

    /// <summary>
    /// Differs from the secondary style only in the Primary flag, the colours and a width of 150
    /// instead of 120. Both use an 8-pixel left margin so footer buttons stay spaced.
    /// </summary>
    private static Button CreatePrimaryButton(string text)
    {
        return new StudioButton
        {
            Primary = true,
            Text = text,
            FlatStyle = FlatStyle.Flat,
            BackColor = StudioTheme.Primary,
            ForeColor = StudioTheme.PrimaryText,
            Font = new Font("Segoe UI Semibold", 9.5F),
            Size = new Size(150, 36),
            Margin = new Padding(8, 0, 0, 0),
            Cursor = Cursors.Hand
        };
    }

    /// <summary>
    /// Base secondary width is 120. The copy button overrides it to 124 after creation.
    /// </summary>
    private static Button CreateSecondaryButton(string text)
    {
        return new StudioButton
        {
            Text = text,
            FlatStyle = FlatStyle.Flat,
            BackColor = StudioTheme.Surface,
            ForeColor = StudioTheme.Accent,
            Font = new Font("Segoe UI Semibold", 9.5F),
            Size = new Size(120, 36),
            Margin = new Padding(8, 0, 0, 0),
            Cursor = Cursors.Hand
        };
    }

    /// <summary>
    /// Pulls a fresh snapshot on each call and overwrites every bound control. Customer shows
    /// whenever a License object exists, even an invalid one. Validity shows only for a valid
    /// snapshot: "Permanente" if permanent, otherwise ExpiresUtc converted to local time as
    /// day/month/year. The null-forgiving operators rely on a valid snapshot carrying a License,
    /// and on a non-permanent one carrying an expiry. Import is enabled only when the service
    /// reports IsConfigured.
    /// </summary>
    private void RefreshStatus()
    {
        var snapshot = _licenseService.GetStatus();
        _statusTitle.Text = snapshot.Title;
        _statusDetail.Text = snapshot.Detail;
        _installationId.Text = snapshot.InstallationId;
        _customerValue.Text = snapshot.License?.Customer ?? "—";
        _validityValue.Text = snapshot.IsValid
            ? (snapshot.License!.IsPermanent ? "Permanente" : snapshot.License.ExpiresUtc!.Value.ToLocalTime().ToString("dd/MM/yyyy"))
            : "—";
        _importButton.Enabled = snapshot.IsConfigured;
        _statusPanel.BackColor = snapshot.IsValid ? StudioTheme.SuccessSurface : StudioTheme.ErrorSurface;
        _statusTitle.ForeColor = snapshot.IsValid ? StudioTheme.Success : StudioTheme.Error;
    }

    /// <summary>
    /// A blank code (for example before the first refresh) copies nothing and shows no message.
    /// </summary>
    private void CopyInstallationId()
    {
        if (string.IsNullOrWhiteSpace(_installationId.Text))
        {
            return;
        }

        Clipboard.SetText(_installationId.Text);
        MessageBox.Show("Código de instalación copiado.", "Licencia ALVELIO", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Lets the user pick one existing .license or .lic file (or any file), then hands its path to
    /// the service. Cancelling the dialog returns without touching the status.
    /// </summary>
    private void ImportLicense()
    {
        using var dialog = new OpenFileDialog
        {
            Title = "Seleccionar licencia ALVELIO",
            Filter = "Licencia ALVELIO (*.license;*.lic)|*.license;*.lic|Todos los archivos (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = false
        };

        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        try
        {
            // The returned snapshot only chooses which message to show. The screen itself is
            // redrawn by RefreshStatus, which reads status again through GetStatus.
            var snapshot = _licenseService.Import(dialog.FileName);
            RefreshStatus();

            if (snapshot.IsValid)
            {
                MessageBox.Show("La licencia se ha instalado y validado correctamente.", "Licencia activada", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                MessageBox.Show(snapshot.Detail, snapshot.Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        catch (UnauthorizedAccessException)
        {
            MessageBox.Show(
                "Windows no permite escribir en la carpeta privada de licencias de este usuario. Pida a informática que revise sus permisos; no cambie de usuario para activar.",
                "No se puede instalar la licencia",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
        catch (Exception ex)
        {
            // Any other failure from the dialog result or the service shows the exception message
            // and leaves the form open.
            MessageBox.Show(ex.Message, "No se puede instalar la licencia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Creates the storage directory first, which does nothing if it already exists, so Explorer
    /// always has a folder to open. Both creation and launch errors are caught and shown.
    /// </summary>
    private void OpenLicenseFolder()
    {
        try
        {
            Directory.CreateDirectory(_licenseService.StorageDirectory);
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = _licenseService.StorageDirectory,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "No se puede abrir la carpeta", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
