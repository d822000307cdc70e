/*
 * Shows the connection profiles of one licensed ERP product and lets the user create, edit, delete
 * and activate them. The constructor normalizes the profiles, builds the header, grid and footer,
 * then fills the grid. Every action reads the selected profile back from the row's Tag. Creating
 * and editing pass a profile to ConfigurationForm and redraw the grid when it returns OK.
 * Activation and deletion change the shared LauncherConfig, sync its legacy fields and save
 * through ConfigService, and they restore the previous in-memory state if any of those steps
 * throws.
 */
using System.Drawing;
using System.Windows.Forms;
using ALVELIO.Informes.Lanzador.Controls;
using ALVELIO.Informes.Lanzador.Models;
using ALVELIO.Informes.Lanzador.Services;

namespace ALVELIO.Informes.Lanzador;

public sealed class ProfileManagerForm : Form
{
    private readonly ConfigService _configService;
    /// <summary>
    /// Held by reference and changed in place by activation and deletion, so the caller's object
    /// sees every change made here.
    /// </summary>
    private readonly LauncherConfig _config;
    /// <summary>
    /// Only profiles whose Erp equals this value get a grid row, and every new profile is created
    /// with it.
    /// </summary>
    private readonly ErpProduct _licensedErp;
    private readonly DataGridView _grid;
    private readonly Label _statusLabel;

    public ProfileManagerForm(ConfigService configService, LauncherConfig config, ErpProduct licensedErp)
    {
        _configService = configService;
        _config = config;
        _licensedErp = licensedErp;
        // Runs before RefreshGrid first reads Perfiles and PerfilActivoId, so the grid is built
        // from the normalized list.
        _config.NormalizeProfiles();
        Text = "Perfiles de conexión";
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new Size(820, 520);
        Size = new Size(940, 590);
        BackColor = StudioTheme.Canvas;
        Font = new Font("Segoe UI", 10F);
        Icon = Branding.CreateIcon();

        var header = new StudioHeaderPanel { Dock = DockStyle.Top, Height = 110, BackColor = StudioTheme.Header };
        header.Controls.Add(new Label
        {
            Text = "Perfiles de Sage",
            ForeColor = StudioTheme.HeaderText,
            Font = new Font("Segoe UI Semibold", 17F),
            Location = new Point(30, 20),
            AutoSize = true
        });
        header.Controls.Add(new Label
        {
            Text = "Cada perfil conserva su ERP, servidor, base de datos y credenciales",
            ForeColor = StudioTheme.HeaderMuted,
            Location = new Point(33, 65),
            AutoSize = true
        });

        _grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            BackgroundColor = StudioTheme.Surface,
            BorderStyle = BorderStyle.None,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AutoGenerateColumns = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false,
            RowHeadersVisible = false,
            EnableHeadersVisualStyles = false,
            ColumnHeadersHeight = 40,
            RowTemplate = { Height = 34 },
            ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = StudioTheme.GridHeader,
                ForeColor = StudioTheme.HeaderText,
                Font = new Font("Segoe UI Semibold", 9F, FontStyle.Bold)
            }
        };
        // The column order must match the value order passed to Rows.Add in RefreshGrid.
        // FillWeight sets relative widths out of a total of 570, so Perfil gets 180/570 of the
        // grid.
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Activo", HeaderText = "Activo", FillWeight = 55 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Nombre", HeaderText = "Perfil", FillWeight = 180 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Erp", HeaderText = "Producto", FillWeight = 75 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Servidor", HeaderText = "Servidor / instancia", FillWeight = 155 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "BaseDatos", HeaderText = "Base de datos", FillWeight = 105 });
        // RowIndex is -1 when a column header is double-clicked, so that case is ignored.
        _grid.CellDoubleClick += (_, eventArgs) =>
        {
            if (eventArgs.RowIndex >= 0) EditSelectedProfile();
        };

        var content = new Panel { Dock = DockStyle.Fill, Padding = new Padding(28, 24, 28, 18), BackColor = BackColor };
        content.Controls.Add(_grid);

        var footer = new Panel { Dock = DockStyle.Bottom, Height = 76, BackColor = StudioTheme.Surface };
        _statusLabel = new Label
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(28, 0, 10, 0),
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = StudioTheme.Muted
        };
        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Right,
            Width = 575,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Padding = new Padding(4, 19, 18, 12),
            BackColor = StudioTheme.Surface
        };
        var createButton = CreateButton("Nuevo", true, 92);
        createButton.Click += (_, _) => AddProfile();
        var editButton = CreateButton("Editar", false, 92);
        editButton.Click += (_, _) => EditSelectedProfile();
        var removeButton = CreateButton("Eliminar", false, 92);
        removeButton.Click += (_, _) => DeleteSelectedProfile();
        var activateButton = CreateButton("Usar perfil", false, 112);
        activateButton.Click += (_, _) => ActivateSelectedProfile();
        var closeButton = CreateButton("Cerrar", false, 92);
        // On a modal dialog, a button's DialogResult closes the form with OK without a Click
        // handler.
        closeButton.DialogResult = DialogResult.OK;
        buttons.Controls.AddRange([createButton, editButton, removeButton, activateButton, closeButton]);
        footer.Controls.Add(_statusLabel);
        footer.Controls.Add(buttons);

        // Docked controls are laid out from the last added to the first. The header and footer
        // therefore claim their edges before the Fill content panel takes what remains.
        Controls.Add(content);
        Controls.Add(footer);
        Controls.Add(header);
        AcceptButton = closeButton;
        // This must come after _statusLabel is assigned, because RefreshGrid writes its text.
        RefreshGrid();
        StudioTheme.Track(this);
    }

    private static Button CreateButton(string text, bool primary, int width) => new StudioButton
    {
        Primary = primary, Text = text, Width = width, Height = 36, FlatStyle = FlatStyle.Flat,
        BackColor = primary ? StudioTheme.Primary : StudioTheme.Input,
        ForeColor = primary ? StudioTheme.PrimaryText : StudioTheme.Text,
        Margin = new Padding(7, 0, 0, 0), Cursor = Cursors.Hand
    };

    /// <summary>
    /// Rebuilds every row from _config. The row to reselect is the explicit id if given, else the
    /// currently selected profile, else the active profile.
    /// </summary>
    private void RefreshGrid(string? selectProfileId = null)
    {
        // This is read before Rows.Clear, because clearing the rows drops the current selection.
        var previousSelection = selectProfileId ?? SelectedProfile()?.Id ?? _config.PerfilActivoId;
        _grid.Rows.Clear();
        // Names sort case-insensitively under the current culture, so "beta" and "Beta" group
        // together.
        foreach (var profile in _config.Perfiles
                     .Where(item => item.Erp == _licensedErp)
                     .OrderBy(item => item.Erp).ThenBy(item => item.Nombre, StringComparer.CurrentCultureIgnoreCase))
        {
            // The first cell gets a dot only for the active profile, matched by Id ignoring case.
            var row = _grid.Rows.Add(
                profile.Id.Equals(_config.PerfilActivoId, StringComparison.OrdinalIgnoreCase) ? "●" : string.Empty,
                profile.Nombre,
                profile.Erp.DisplayName(),
                profile.Conexion.Servidor,
                profile.Conexion.BaseDatos);
            // The Tag holds the profile instance itself, so later actions edit the same object
            // that sits in _config.Perfiles.
            _grid.Rows[row].Tag = profile;
            if (profile.Id.Equals(previousSelection, StringComparison.OrdinalIgnoreCase))
            {
                _grid.Rows[row].Selected = true;
                // Column 1 is the Perfil column, and setting CurrentCell here puts the grid's
                // current cell on the reselected row.
                _grid.CurrentCell = _grid.Rows[row].Cells[1];
            }
        }

        // The count covers every profile, including other ERPs with no row. For example, 1 gives
        // "1 perfil" and 3 gives "3 perfiles".
        _statusLabel.Text = $"{_config.Perfiles.Count} perfil{(_config.Perfiles.Count == 1 ? "" : "es")} · " +
                            $"activo: {_config.PerfilActivo?.Nombre}";
    }

    /// <summary>
    /// MultiSelect is off, so at most one row is selected. The result is null when nothing is
    /// selected.
    /// </summary>
    private ConnectionProfile? SelectedProfile()
        => _grid.SelectedRows.Count == 0 ? null : _grid.SelectedRows[0].Tag as ConnectionProfile;

    private void AddProfile()
    {
        // The new profile inherits the timeout, encryption, certificate-trust and allowed-table
        // settings from the active profile. Without one it falls back to 30, true, true and
        // ["dbo.*"]. ToList gives it its own table list, so editing it leaves the active profile's
        // list untouched.
        var activeProfile = _config.PerfilActivo;
        var profile = new ConnectionProfile
        {
            Nombre = string.Empty,
            Erp = _licensedErp,
            Conexion = new DatabaseSettings
            {
                AutenticacionWindows = true,
                TiempoEsperaSegundos = activeProfile?.Conexion.TiempoEsperaSegundos ?? 30,
                Cifrar = activeProfile?.Conexion.Cifrar ?? true,
                ConfiarCertificadoServidor = activeProfile?.Conexion.ConfiarCertificadoServidor ?? true,
                TablasPermitidas = activeProfile?.Conexion.TablasPermitidas.ToList() ?? ["dbo.*"]
            }
        };
        using var form = new ConfigurationForm(_configService, _config, profile, firstRun: false,
            isNew: true, licensedErp: _licensedErp);
        // Only an OK result redraws the grid, with the new profile's Id as the row to select.
        if (form.ShowDialog(this) == DialogResult.OK) RefreshGrid(profile.Id);
    }

    private void EditSelectedProfile()
    {
        var profile = SelectedProfile();
        if (profile is null) return;
        using var form = new ConfigurationForm(_configService, _config, profile, firstRun: false,
            isNew: false, licensedErp: _licensedErp);
        // The profile is edited in place, so redrawing on OK shows the new values and keeps the
        // row selected.
        if (form.ShowDialog(this) == DialogResult.OK) RefreshGrid(profile.Id);
    }

    private void ActivateSelectedProfile()
    {
        var profile = SelectedProfile();
        // Reselecting the profile that is already active returns early, so no save happens.
        if (profile is null || profile.Id.Equals(_config.PerfilActivoId, StringComparison.OrdinalIgnoreCase))
            return;

        // The old id is kept so the catch block can put it back.
        var previousProfileId = _config.PerfilActivoId;
        try
        {
            _config.PerfilActivoId = profile.Id;
            // The legacy fields are synced after the id changes and before the save, so the saved
            // file matches the new active profile.
            _config.SyncLegacyFromActiveProfile();
            _configService.SaveConfiguration(_config);
            RefreshGrid(profile.Id);
        }
        catch (Exception exception)
        {
            // Restoring the id and syncing again returns memory to its state before the attempt,
            // so it matches what was last saved.
            _config.PerfilActivoId = previousProfileId;
            _config.SyncLegacyFromActiveProfile();
            MessageBox.Show(exception.Message, "No se puede activar el perfil",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            RefreshGrid();
        }
    }

    private void DeleteSelectedProfile()
    {
        var profile = SelectedProfile();
        if (profile is null) return;
        // This counts profiles of every ERP. The last profile of the licensed ERP can still be
        // deleted while profiles of other ERPs remain.
        if (_config.Perfiles.Count == 1)
        {
            MessageBox.Show("Debe existir al menos un perfil de conexión.",
                "No se puede eliminar", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Button2 (No) is the default, so pressing Enter does not delete the profile.
        if (MessageBox.Show(
                $"¿Quieres eliminar el perfil '{profile.Nombre}'?\n\nNo se modificará ninguna base de datos.",
                "Eliminar perfil", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button2) != DialogResult.Yes)
        {
            return;
        }

        // The position and the active id are kept so a failed save can undo the removal exactly.
        var oldIndex = _config.Perfiles.IndexOf(profile);
        var previousActiveId = _config.PerfilActivoId;
        // The list held at least two profiles before this removal, so Perfiles[0] exists for the
        // fallback below.
        _config.Perfiles.Remove(profile);
        // When the active profile is deleted, the first remaining profile of the licensed ERP
        // becomes active, or the first remaining profile when that ERP has none left.
        if (profile.Id.Equals(previousActiveId, StringComparison.OrdinalIgnoreCase))
            _config.PerfilActivoId = (_config.Perfiles.FirstOrDefault(item => item.Erp == _licensedErp) ?? _config.Perfiles[0]).Id;
        try
        {
            _config.SyncLegacyFromActiveProfile();
            _configService.SaveConfiguration(_config);
            // The old rows still report the deleted profile as selected, and its Id matches no new
            // row.
            RefreshGrid();
        }
        catch (Exception exception)
        {
            // Reinserting at oldIndex restores the original list order, not just the membership.
            _config.Perfiles.Insert(oldIndex, profile);
            _config.PerfilActivoId = previousActiveId;
            _config.SyncLegacyFromActiveProfile();
            MessageBox.Show(exception.Message, "No se puede eliminar el perfil",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            RefreshGrid(profile.Id);
        }
    }
}
