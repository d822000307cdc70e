/*
 * Edits one connection profile of the launcher configuration in a form that lays out the product
 * choice, the profile name and the SQL Server connection fields in a two-column table, and it
 * allows no save until a connection test passes. A test reads the current fields and asks the
 * report data service for the login and its permissions. On success it stores a SHA-256 signature
 * of the tested values and enables Save. Any edit to a field clears that signature and disables
 * Save again. Saving checks the signature again and writes the SQL credential and the
 * configuration through the config service. It may delete the previous SQL credential, and if
 * anything fails it puts the in-memory profile and configuration back as they were.
 */
using System.Security.Cryptography;
using System.Text;
using ALVELIO.Informes.Lanzador.Controls;
using ALVELIO.Informes.Lanzador.Models;
using ALVELIO.Informes.Lanzador.Services;

namespace ALVELIO.Informes.Lanzador;

/// <summary>
/// The profile and configuration passed in are changed only inside SaveConfiguration, so cancelling
/// the form leaves both as they were; DialogResult.OK is set only after a save completes.
/// </summary>
public sealed class ConfigurationForm : Form
{
    private readonly ConfigService _configService;
    /// <summary>
    /// Shared configuration that SaveConfiguration changes in place (profile list, active id) and
    /// then writes to disk; the catch block there restores it if the save fails.
    /// </summary>
    private readonly LauncherConfig _config;
    private readonly ConnectionProfile _profile;
    private readonly bool _isNew;
    /// <summary>
    /// Recorded once at construction, so saving an existing profile keeps it active only if it was
    /// already the active one when the form opened.
    /// </summary>
    private readonly bool _wasActive;
    private readonly StudioProfilePicker _erpBox;
    private readonly TextBox _profileNameBox;
    private readonly TextBox _serverBox;
    private readonly TextBox _databaseBox;
    private readonly StudioProfilePicker _authenticationBox;
    private readonly TextBox _sqlUserBox;
    private readonly TextBox _sqlPasswordBox;
    private readonly CheckBox _rememberSqlPasswordBox;
    private readonly Label _credentialNote;
    private readonly NumericUpDown _timeoutBox;
    private readonly CheckBox _encryptBox;
    private readonly CheckBox _trustCertificateBox;
    private readonly Label _resultLabel;
    private readonly Button _testButton;
    private readonly Button _saveButton;
    /// <summary>
    /// Used only by TestConnectionAsync to open the test connection and read the login's
    /// permissions.
    /// </summary>
    private readonly ReportDataService _dataService = new();
    /// <summary>
    /// Hex SHA-256 of the values from the last passing test. It is null when no test has passed or
    /// after any edit, and SaveConfiguration compares it with CurrentSignature.
    /// </summary>
    private string? _testedSignature;

    public ConfigurationForm(
        ConfigService configService,
        LauncherConfig config,
        ConnectionProfile profile,
        bool firstRun,
        bool isNew,
        ErpProduct? licensedErp = null)
    {
        _configService = configService; _config = config; _profile = profile; _isNew = isNew;
        // Compared without regard to case, so ids that differ only in letter case still count as
        // the active profile.
        _wasActive = profile.Id.Equals(config.PerfilActivoId, StringComparison.OrdinalIgnoreCase);

        Text = firstRun ? "Configurar ALVELIO Informes" : "Configuración";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new System.Drawing.Size(760, 790);
        MinimumSize = new System.Drawing.Size(760, 560);
        MaximizeBox = false; MinimizeBox = false; Font = new System.Drawing.Font("Segoe UI", 10F);
        BackColor = StudioTheme.Surface;
        Icon = Branding.CreateIcon();

        var header = new StudioHeaderPanel { Dock = DockStyle.Top, Height = 96, BackColor = StudioTheme.Header };
        header.Controls.Add(new Label
        {
            Text = firstRun ? "Primera configuración" : "Configuración del lanzador",
            ForeColor = StudioTheme.HeaderText, Font = new System.Drawing.Font("Segoe UI Semibold", 17F),
            Location = new System.Drawing.Point(30, 20), AutoSize = true
        });
        header.Controls.Add(new Label
        {
            Text = "Selecciona Sage 50 o Sage 200 y configura una conexión SQL de solo lectura",
            ForeColor = StudioTheme.HeaderMuted, Location = new System.Drawing.Point(33, 64), AutoSize = true
        });

        var table = new TableLayoutPanel
        {
            Dock = DockStyle.Top, Height = 530, Padding = new Padding(32, 24, 32, 10),
            ColumnCount = 2, RowCount = 12, BackColor = StudioTheme.Surface
        };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 205));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // All twelve rows are fixed at 40 px, which fits within the table height of 530 px minus
        // padding.
        for (var row = 0; row < table.RowCount; row++) table.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));

        _erpBox = new StudioProfilePicker
        {
            HeaderStyle = false,
            AccessibleName = "Producto Sage",
            Dock = DockStyle.Fill,
            Margin = new Padding(3, 5, 3, 5)
        };
        _erpBox.Items.AddRange(["Sage 50", "Sage 200"]);
        // A profile whose product is neither value maps to -1, which leaves the picker empty and
        // makes ReadErp return Unconfigured until the user chooses.
        _erpBox.SelectedIndex = profile.Erp == ErpProduct.Sage200 ? 1 :
            profile.Erp == ErpProduct.Sage50 ? 0 : -1;
        // A licensed product overrides whatever the stored profile says, and the disabled picker
        // keeps the user from switching to the other product.
        if (licensedErp is ErpProduct.Sage50 or ErpProduct.Sage200)
        {
            // La licencia fija el producto y no se permite cambiarlo.
            _erpBox.SelectedIndex = licensedErp.Value == ErpProduct.Sage200 ? 1 : 0;
            _erpBox.Enabled = false;
        }
        AddRow(table, 0, "Producto Sage *", _erpBox);
        _profileNameBox = AddTextField(table, 1, "Nombre del perfil *", profile.Nombre);
        _serverBox = AddTextField(table, 2, "Servidor / instancia *", profile.Conexion.Servidor);
        _databaseBox = AddTextField(table, 3, "Base de datos *", profile.Conexion.BaseDatos);
        _authenticationBox = new StudioProfilePicker { HeaderStyle = false, AccessibleName = "Autenticación", Dock = DockStyle.Fill, Margin = new Padding(3, 5, 3, 5) };
        _authenticationBox.Items.AddRange(["Windows (recomendado)", "Usuario de SQL Server"]);
        _authenticationBox.SelectedIndex = profile.Conexion.AutenticacionWindows ? 0 : 1;
        AddRow(table, 4, "Autenticación", _authenticationBox);
        _sqlUserBox = AddTextField(table, 5, "Usuario SQL *", profile.Conexion.UsuarioSql);
        _sqlPasswordBox = AddTextField(table, 6, "Contraseña SQL *", profile.Conexion.ContrasenaSql);
        _sqlPasswordBox.UseSystemPasswordChar = true;
        _rememberSqlPasswordBox = new StudioCheckBox { Text = "Recordar de forma segura para este usuario de Windows", Checked = profile.Conexion.RecordarContrasenaSql, AutoSize = true, Anchor = AnchorStyles.Left };
        AddRow(table, 7, string.Empty, _rememberSqlPasswordBox);
        // Clamped because NumericUpDown rejects a Value outside its range; a stored 0 shows as 5
        // and a stored 300 shows as 120.
        _timeoutBox = new NumericUpDown { Minimum = 5, Maximum = 120, Value = Math.Clamp(profile.Conexion.TiempoEsperaSegundos, 5, 120), Width = 100, Anchor = AnchorStyles.Left };
        AddRow(table, 8, "Espera (segundos)", _timeoutBox);
        _encryptBox = new StudioCheckBox { Text = "Cifrar la conexión", Checked = profile.Conexion.Cifrar, AutoSize = true, Anchor = AnchorStyles.Left };
        AddRow(table, 9, "Seguridad", _encryptBox);
        _trustCertificateBox = new StudioCheckBox { Text = "Confiar en el certificado del servidor", Checked = profile.Conexion.ConfiarCertificadoServidor, AutoSize = true, Anchor = AnchorStyles.Left };
        AddRow(table, 10, string.Empty, _trustCertificateBox);
        _credentialNote = new Label { ForeColor = StudioTheme.Muted, AutoSize = true, Anchor = AnchorStyles.Left };
        AddRow(table, 11, "Credenciales", _credentialNote);

        // The text of the check boxes never changes, so the separate handlers below are what
        // invalidate the test for them.
        foreach (Control control in new Control[] { _erpBox, _profileNameBox, _serverBox, _databaseBox, _authenticationBox, _sqlUserBox, _sqlPasswordBox, _rememberSqlPasswordBox, _timeoutBox, _encryptBox, _trustCertificateBox })
        {
            // For text boxes any keystroke counts; for the other controls TextChanged may not fire
            // on a change of value, which is why the handlers below also listen to selection,
            // check and value events.
            control.TextChanged += (_, _) => InvalidateTest();
        }
        // Besides clearing the test, this enables or disables the SQL user, password and remember
        // fields to match the new choice.
        _authenticationBox.SelectedIndexChanged += (_, _) => { UpdateAuthenticationControls(); InvalidateTest(); };
        _erpBox.SelectedIndexChanged += (_, _) => InvalidateTest();
        _rememberSqlPasswordBox.CheckedChanged += (_, _) => InvalidateTest();
        _timeoutBox.ValueChanged += (_, _) => InvalidateTest();
        _encryptBox.CheckedChanged += (_, _) => InvalidateTest();
        _trustCertificateBox.CheckedChanged += (_, _) => InvalidateTest();
        // Run once by hand so the enabled state and the note match the initial selection, since
        // setting SelectedIndex above happened before the handler was attached.
        UpdateAuthenticationControls();

        _resultLabel = new Label { Dock = DockStyle.Top, Height = 72, Padding = new Padding(34, 8, 34, 0), ForeColor = StudioTheme.Muted, Text = "Antes de guardar se comprobarán la conexión y los permisos efectivos del usuario.", AutoEllipsis = true };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 68, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(18, 14, 24, 12), WrapContents = false, BackColor = StudioTheme.Canvas };
        _saveButton = CreateButton("Guardar", true);
        // Starts disabled: even an unchanged, previously saved profile must pass a test in this
        // session before it can be saved again.
        _saveButton.Enabled = false;
        _saveButton.Click += SaveConfiguration;
        var cancelButton = CreateButton("Cancelar", false); cancelButton.DialogResult = DialogResult.Cancel;
        _testButton = CreateButton("Probar conexión", false, 145);
        _testButton.Click += TestConnectionAsync;
        var supportLink = new LinkLabel
        {
            Text = "ALVELIO · Soporte y contacto",
            LinkColor = StudioTheme.Accent,
            ActiveLinkColor = System.Drawing.Color.FromArgb(20, 82, 145),
            VisitedLinkColor = StudioTheme.Accent,
            Width = 230,
            Height = 36,
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
            Margin = new Padding(12, 0, 0, 0),
            Cursor = Cursors.Hand,
            AccessibleDescription = "Abre la página de contacto de ALVELIO Servicios Web"
        };
        supportLink.LinkClicked += (_, _) => OpenSupportPage();
        // The panel flows right to left, so Save ends up rightmost, followed by Cancel, the test
        // button and the support link.
        buttons.Controls.AddRange([_saveButton, cancelButton, _testButton, supportLink]);

        var content = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = StudioTheme.Canvas };
        content.Controls.Add(_resultLabel);
        // Docked controls lay out from the last one added, so the table (added second) takes the
        // top of the panel and the result label sits below it; the same rule puts the header and
        // button bar in place before the content fills what is left.
        content.Controls.Add(table);
        Controls.Add(content);
        Controls.Add(buttons);
        Controls.Add(header);
        // Enter triggers Save, but while Save is disabled the click handler does not run.
        AcceptButton = _saveButton;
        CancelButton = cancelButton;
        StudioTheme.Track(this, null);
        // The client size of 760 by 790 can be larger than a small screen, so once shown the
        // window shrinks to fit the working area of the screen it is on, never grows.
        Shown += (_, _) => Size = new System.Drawing.Size(Math.Min(Width, Screen.FromControl(this).WorkingArea.Width), Math.Min(Height, Screen.FromControl(this).WorkingArea.Height));
    }

    /// <summary>
    /// Returns the text box itself, not its host panel, so callers can read Text and attach
    /// handlers directly.
    /// </summary>
    private static TextBox AddTextField(TableLayoutPanel table, int row, string label, string value)
    {
        var text = new TextBox { Text = value, Dock = DockStyle.Fill, Margin = new Padding(3, 5, 3, 5) };
        AddRow(table, row, label, text);
        return text;
    }

    private static void AddRow(TableLayoutPanel table, int row, string label, Control field)
    {
        table.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, ForeColor = StudioTheme.Text }, 0, row);
        if (field is TextBox text)
        {
            // The host takes over the cell's margin and fill docking, and the borderless text box
            // is placed inside it by hand.
            var host = new StudioSurfacePanel { Dock = DockStyle.Fill, Margin = field.Margin, Padding = new Padding(10, 3, 10, 3) };
            text.BorderStyle = BorderStyle.None;
            text.Dock = DockStyle.None;
            // Centers the text vertically: for a host 30 px high and a preferred height of 24 the
            // top is (30-24)/2 = 3, and a host 300 px wide gives a width of 280. The Max calls
            // stop negative positions and zero width when the host is tiny.
            host.Resize += (_, _) => text.SetBounds(10, Math.Max(0, (host.Height - text.PreferredHeight) / 2), Math.Max(1, host.Width - 20), text.PreferredHeight);
            host.Controls.Add(text);
            table.Controls.Add(host, 1, row);
        }
        else table.Controls.Add(field, 1, row);
    }

    private static Button CreateButton(string text, bool primary, int width = 120)
    {
        return new StudioButton
        {
            Primary = primary,
            Text = text,
            Width = width,
            Height = 36,
            FlatStyle = FlatStyle.Flat,
            BackColor = primary ? StudioTheme.Primary : StudioTheme.Input,
            ForeColor = primary ? StudioTheme.PrimaryText : StudioTheme.Text,
            Margin = new Padding(7, 0, 0, 0),
            Cursor = Cursors.Hand
        };
    }

    /// <summary>
    /// A failure to launch the browser is reported in a message box and not rethrown, so the form
    /// stays open.
    /// </summary>
    private void OpenSupportPage()
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                "https://soporte.example/contacto-2/") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show("No se ha podido abrir la página de contacto.\n\n" + ex.Message,
                "ALVELIO Servicios Web", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    /// <summary>
    /// With Windows authentication (index 0) the user, password and remember flag are blanked or
    /// false whatever the hidden fields hold, so those stale values reach neither the test, the
    /// signature nor the saved profile. The allowed-table list is copied from the current profile,
    /// not edited here.
    /// </summary>
    private DatabaseSettings ReadSettings()
    {
        return new DatabaseSettings
        {
            Servidor = _serverBox.Text.Trim(),
            BaseDatos = _databaseBox.Text.Trim(),
            AutenticacionWindows = _authenticationBox.SelectedIndex == 0,
            UsuarioSql = _authenticationBox.SelectedIndex == 0 ? string.Empty : _sqlUserBox.Text.Trim(),
            ContrasenaSql = _authenticationBox.SelectedIndex == 0 ? string.Empty : _sqlPasswordBox.Text,
            RecordarContrasenaSql = _authenticationBox.SelectedIndex != 0 && _rememberSqlPasswordBox.Checked,
            TiempoEsperaSegundos = decimal.ToInt32(_timeoutBox.Value),
            Cifrar = _encryptBox.Checked,
            ConfiarCertificadoServidor = _trustCertificateBox.Checked,
            TablasPermitidas = _profile.Conexion.TablasPermitidas.ToList()
        };
    }

    /// <summary>
    /// Index -1 (no choice) and any other index become Unconfigured, which SaveConfiguration
    /// rejects.
    /// </summary>
    private ErpProduct ReadErp()
    {
        return _erpBox.SelectedIndex switch
        {
            0 => ErpProduct.Sage50,
            1 => ErpProduct.Sage200,
            _ => ErpProduct.Unconfigured
        };
    }

    private string CurrentSignature()
    {
        var settings = ReadSettings();
        // The U+001F separator keeps adjacent fields from running together, so server "a" with
        // database "bc" differs from "ab" with "c". The profile name is not part of the signature;
        // renaming is caught only through InvalidateTest.
        var source = string.Join("\u001f",
            ReadErp(),
            settings.Servidor, settings.BaseDatos, settings.AutenticacionWindows, settings.UsuarioSql,
            settings.ContrasenaSql, settings.RecordarContrasenaSql, settings.TiempoEsperaSegundos, settings.Cifrar,
            settings.ConfiarCertificadoServidor);
        // Stores a 64-character hex hash instead of the raw joined text, so the kept signature
        // does not hold the password itself.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source)));
    }

    private void UpdateAuthenticationControls()
    {
        var sql = _authenticationBox.SelectedIndex == 1;
        _sqlUserBox.Enabled = sql;
        _sqlPasswordBox.Enabled = sql;
        _rememberSqlPasswordBox.Enabled = sql;
        // The note follows the same index 1 test as the enabled state above.
        _credentialNote.Text = sql
            ? "La contraseña nunca se guarda en informes.json; Windows la cifra para este usuario."
            : "Se utilizará la cuenta de Windows que ejecute la aplicación.";
    }

    private void InvalidateTest()
    {
        // Clearing the signature is what makes a later Save call fail its check, even if the
        // button were somehow clicked.
        _testedSignature = null;
        _saveButton.Enabled = false;
        _resultLabel.ForeColor = StudioTheme.Muted;
        _resultLabel.Text = "Hay cambios pendientes. Pruebe de nuevo la conexión antes de guardar.";
    }

    /// <summary>
    /// Async void because it is an event handler; every exception from the test is caught below,
    /// and the finally block re-enables the test button on all paths, including the early returns.
    /// </summary>
    private async void TestConnectionAsync(object? sender, EventArgs e)
    {
        _testButton.Enabled = false;
        _saveButton.Enabled = false;
        _resultLabel.ForeColor = StudioTheme.Muted;
        _resultLabel.Text = "Comprobando conexión y permisos...";
        // Taken before the await, so values edited while the test runs are not the ones tested.
        var signature = CurrentSignature();
        try
        {
            // Settings are read again here at call time; they match the signature because nothing
            // can change between the two reads before the await.
            var check = await _dataService.TestConnectionAsync(ReadSettings());
            // A login that cannot SELECT is refused outright, whatever its write permissions.
            if (!check.CanSelect)
            {
                _testedSignature = null;
                _saveButton.Enabled = false;
                _resultLabel.ForeColor = StudioTheme.Error;
                _resultLabel.Text = $"Conecta como {check.LoginName}, pero no dispone de permiso SELECT.";
                return;
            }

            // Write permissions block the connection unless the service flag allows them; with the
            // flag set the test passes with a warning below.
            if (check.HasWritePrivileges && !ReportDataService.DevelopmentWriteAccessAllowed)
            {
                _testedSignature = null;
                _saveButton.Enabled = false;
                _resultLabel.ForeColor = StudioTheme.Error;
                _resultLabel.Text = $"Conexión bloqueada: {check.LoginName} conserva permisos de escritura. Use una cuenta dedicada sólo lectura.";
                return;
            }

            // This is the signature taken before the await, so if fields changed during the test,
            // Save will find a mismatch and ask for a new test.
            _testedSignature = signature;
            _saveButton.Enabled = true;
            if (check.HasWritePrivileges)
            {
                _resultLabel.ForeColor = StudioTheme.Warning;
                _resultLabel.Text = $"Sólo depuración: {check.LoginName} conserva permisos de escritura. Una versión instalada bloqueará esta conexión.";
            }
            else
            {
                _resultLabel.ForeColor = StudioTheme.Success;
                _resultLabel.Text = $"Conexión correcta con {check.LoginName}. La cuenta no tiene permisos de escritura detectados.";
            }
        }
        catch (Exception ex)
        {
            // Save was already disabled at the start of the test, so only the signature and the
            // message need resetting.
            _testedSignature = null;
            _resultLabel.ForeColor = StudioTheme.Error;
            _resultLabel.Text = "No se puede conectar: " + ex.Message;
        }
        finally { _testButton.Enabled = true; }
    }

    private void SaveConfiguration(object? sender, EventArgs e)
    {
        // Handles a test that finished after further edits: the stored signature then belongs to
        // older values, so the test is cleared instead of saving unchecked values.
        if (!string.Equals(_testedSignature, CurrentSignature(), StringComparison.Ordinal))
        {
            InvalidateTest();
            return;
        }

        var newlyAdded = false;
        var previousSettings = _profile.Conexion;
        // Snapshot of everything the try block changes, used by the catch block to roll back.
        var (previousName, previousErp, previousActiveId) = (_profile.Nombre, _profile.Erp, _config.PerfilActivoId);
        try
        {
            var settings = ReadSettings();
            var erp = ReadErp();
            // These validation errors share the catch block below and appear in its message box,
            // after the rollback.
            if (erp == ErpProduct.Unconfigured) throw new InvalidDataException("Seleccione Sage 50 o Sage 200.");
            if (string.IsNullOrWhiteSpace(_profileNameBox.Text)) throw new InvalidDataException("Indique un nombre para el perfil.");

            _profile.Nombre = _profileNameBox.Text.Trim();
            _profile.Erp = erp;
            // The credential is stored before the configuration is written; the remember flag
            // passed is the raw check box, which ReadSettings only ignores for Windows
            // authentication.
            if (!settings.AutenticacionWindows)
                _configService.SaveSqlCredential(settings, _rememberSqlPasswordBox.Checked);

            _profile.Conexion = settings;
            // Contains guards against adding the same profile object twice if Save runs again
            // after an earlier failed attempt.
            if (_isNew && !_config.Perfiles.Contains(_profile)) { _config.Perfiles.Add(_profile); newlyAdded = true; }
            // New profiles become active, and an edited profile stays active only if it was active
            // when the form opened.
            if (_isNew || _wasActive) _config.PerfilActivoId = _profile.Id;
            // Copies the now active profile into the older single-profile fields before the
            // configuration is written.
            _config.SyncLegacyFromActiveProfile();
            _configService.SaveConfiguration(_config);

            // The old credential is deleted only when the profile used SQL authentication before,
            // now uses Windows authentication or a different server, database or user, and no
            // other SQL-authenticated profile shares that old identity. Two profiles both using
            // user "lector" on the same server and database keep the credential.
            if (!previousSettings.AutenticacionWindows &&
                (settings.AutenticacionWindows || !SameSqlIdentity(previousSettings, settings)) &&
                !_config.Perfiles.Any(profile => profile != _profile &&
                    !profile.Conexion.AutenticacionWindows &&
                    SameSqlIdentity(profile.Conexion, previousSettings)))
            {
                _configService.DeleteSqlCredential(previousSettings);
            }
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            // A new profile added to the list is taken out again on failure, and the profile and
            // active id get back their values, so the in-memory configuration keeps nothing that
            // was never saved.
            if (newlyAdded) _config.Perfiles.Remove(_profile);
            (_profile.Nombre, _profile.Erp, _profile.Conexion, _config.PerfilActivoId) = (previousName, previousErp, previousSettings, previousActiveId);
            _config.SyncLegacyFromActiveProfile();
            MessageBox.Show(ex.Message, "No se puede guardar", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Identity is server, database and user, compared without regard to case; password, timeout
    /// and encryption settings do not make a different identity.
    /// </summary>
    private static bool SameSqlIdentity(DatabaseSettings left, DatabaseSettings right)
    {
        return left.Servidor.Equals(right.Servidor, StringComparison.OrdinalIgnoreCase) &&
            left.BaseDatos.Equals(right.BaseDatos, StringComparison.OrdinalIgnoreCase) &&
            left.UsuarioSql.Equals(right.UsuarioSql, StringComparison.OrdinalIgnoreCase);
    }
}
