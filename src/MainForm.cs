/*
 * Builds the launcher's main window: a header with the active-profile picker and a settings menu,
 * a toolbar with search and a list/cards switch, a scrolling browser of report sections, and a
 * status footer. Licence state drives the rest. RefreshAccessState reads a fresh licence snapshot
 * and licensed ERP into shared fields. LoadConfiguration uses them to pick and save a matching
 * profile, load the effective catalogue and fill _reports. RenderCards then rebuilds the browser
 * from _reports, the search text and _viewMode. Licence-gated actions go through
 * RequireUsageEntitlement, which can show the licence dialog and reload everything before
 * returning.
 */
using System.Diagnostics;
using System.ComponentModel;
using System.Net;
using Microsoft.Win32;
using ALVELIO.Informes.Lanzador.Controls;
using ALVELIO.Informes.Lanzador.Models;
using ALVELIO.Informes.Lanzador.Services;

namespace ALVELIO.Informes.Lanzador;

/// <summary>
/// Main launcher window. All state lives in its fields and is refreshed from disk and from the
/// licence service on demand, not cached across dialogs.
/// </summary>
public sealed class MainForm : Form
{
    private readonly ConfigService _configService;
    private readonly LicenseService _licenseService;
    private readonly CatalogUpdateService _catalogUpdateService = new();
    private readonly AppUpdateService _appUpdateService = new();
    private readonly Label _clientLabel;
    private readonly Label _brandLabel;
    private readonly StudioHeaderPanel _studioHeader;
    private readonly TextBox _searchBox;
    private readonly StudioProfilePicker _profileBox;
    private readonly FlowLayoutPanel _cardsPanel;
    private readonly Panel _browserViewport;
    private readonly StudioScrollBar _browserScrollBar;
    private readonly Label _statusLabel;
    private readonly ContextMenuStrip _settingsMenu;
    private readonly ToolTip _toolTip;
    private readonly ToolStripMenuItem _licenseMenuItem;
    private readonly ReportBrowserPreferencesService _preferencesService;
    private readonly AppearancePreferencesService _appearanceService;
    private readonly ToolStripMenuItem _darkAppearanceItem;
    private readonly ToolStripMenuItem _lightAppearanceItem;
    private readonly StudioButton _listViewButton;
    private readonly StudioButton _cardsViewButton;
    private readonly Label _resultsLabel;
    /// <summary>
    /// Current browser layout. It is loaded from the saved preference at startup and changed only
    /// through SetViewMode.
    /// </summary>
    private ReportBrowserViewMode _viewMode;
    /// <summary>
    /// Latest licence status. It is null until the first RefreshAccessState, and UpdateStatusBar
    /// and the theme callback check for that.
    /// </summary>
    private LicenseSnapshot? _licenseSnapshot;
    private LauncherConfig? _currentConfig;
    /// <summary>
    /// ERP product whose reports may be used. RefreshAccessState resets it from the licence each
    /// time it runs.
    /// </summary>
    private ErpProduct _erpProduct;
    /// <summary>
    /// True while BindProfileSelector refills the picker, so the selection events it raises are not
    /// treated as user profile changes.
    /// </summary>
    private bool _bindingProfiles;
    /// <summary>
    /// Re-entry guard for RenderCards. It also stops the panel's size-change handler from starting
    /// a nested rebuild while controls are being replaced.
    /// </summary>
    private bool _renderingCards;
    /// <summary>
    /// Client width of the cards panel at the last rebuild. The resize handler compares against it
    /// to skip rebuilds for small width changes.
    /// </summary>
    private int _lastCardsWidth;

    /// <summary>
    /// Active reports of the effective configuration, ordered by Orden. RenderCards reads it, and
    /// OpenReport only opens reports contained in it.
    /// </summary>
    private List<ReportDefinition> _reports = [];
    private DatabaseSettings _databaseSettings = new();
    /// <summary>
    /// Catalogue part of the footer text. UpdateStatusBar adds the licence line after it.
    /// </summary>
    private string _catalogStatus = string.Empty;

    public MainForm() : this(new ConfigService(), new LicenseService()) { }

    /// <summary>
    /// Services are injected here. The parameterless constructor passes the default ones.
    /// </summary>
    internal MainForm(ConfigService configService, LicenseService licenseService)
    {
        _configService = configService;
        _licenseService = licenseService;
        _appearanceService = new AppearancePreferencesService(configService.DataDirectory);
        // The saved appearance must be applied before any control is built, because the
        // initialisers below read StudioTheme colours at construction time.
        StudioTheme.SetMode(_appearanceService.Load());
        _preferencesService = new ReportBrowserPreferencesService(configService.DataDirectory);
        // Restores the saved list/cards choice, so UpdateViewButtons and the first RenderCards use
        // it.
        _viewMode = _preferencesService.Load();

        // Scales layout sizes by monitor DPI, relative to the 96-dpi values written in this
        // constructor.
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "ALVELIO · Informes de gestión";
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(820, 500);
        Size = new Size(1080, 720);
        BackColor = StudioTheme.Canvas;
        ForeColor = StudioTheme.Text;
        Font = new Font("Segoe UI", 10F);
        Icon = Branding.CreateIcon();

        _studioHeader = new StudioHeaderPanel
        {
            Dock = DockStyle.Top,
            Height = 88,
            Padding = new Padding(0, 0, 0, 3)
        };
        var header = _studioHeader;
        var headerLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
            BackColor = header.BackColor
        };
        headerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        headerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 300F));
        headerLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

        var headingLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Margin = Padding.Empty,
            Padding = new Padding(22, 16, 8, 13),
            BackColor = header.BackColor
        };
        headingLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        headingLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 20F));
        headingLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

        _clientLabel = new Label
        {
            Text = "Informes de gestión",
            Dock = DockStyle.Fill,
            ForeColor = Color.White,
            Font = new Font("Segoe UI Semibold", 17F),
            Margin = Padding.Empty,
            TextAlign = ContentAlignment.MiddleLeft,
            AutoEllipsis = true
        };
        _brandLabel = new Label
        {
            Text = "ALVELIO / INFORMES",
            Dock = DockStyle.Fill,
            ForeColor = Color.FromArgb(192, 207, 224),
            Font = new Font("Segoe UI Semibold", 8.5F),
            Margin = Padding.Empty,
            TextAlign = ContentAlignment.MiddleLeft,
            AutoEllipsis = true
        };
        headingLayout.Controls.Add(_brandLabel, 0, 0);
        headingLayout.Controls.Add(_clientLabel, 0, 1);
        // While the header intro animation runs, each progress change moves and fades the heading
        // labels through UpdateHeaderIntro.
        header.IntroProgressChanged += (_, _) => UpdateHeaderIntro(headingLayout);

        var search = new StudioSearchBox
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 0, 14, 0)
        };
        _searchBox = search.Input;
        _searchBox.TextChanged += (_, _) =>
        {
            // The handler is attached before _cardsPanel is created further down, so a text change
            // raised earlier in construction is ignored.
            if (_cardsPanel is null)
            {
                return;
            }

            // Scrolls to the top before rebuilding. RenderCards restores the offset it reads on
            // entry, which is now zero, so a new filter always shows its first match.
            _cardsPanel.AutoScrollPosition = Point.Empty;
            RenderCards();
        };
        _profileBox = new StudioProfilePicker
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 0, 8, 0),
            AccessibleName = "Perfil activo"
        };
        // Also fires while BindProfileSelector fills the list. ChangeActiveProfile ignores those
        // events through _bindingProfiles.
        _profileBox.SelectedIndexChanged += (_, _) => ChangeActiveProfile();

        _settingsMenu = StudioTheme.Menu();
        var profilesItem = new ToolStripMenuItem("Perfiles y conexión");
        profilesItem.Click += (_, _) => OpenProfileManager();
        _licenseMenuItem = new ToolStripMenuItem("Activar licencia");
        _licenseMenuItem.Click += (_, _) => OpenLicense();
        var catalogItem = new ToolStripMenuItem("Actualizar informes");
        // The async handlers are attached directly, so they receive the clicked menu item as
        // sender and can disable it while they work.
        catalogItem.Click += UpdateCatalogAsync;
        var applicationItem = new ToolStripMenuItem("Actualizar programa");
        applicationItem.Click += UpdateApplicationAsync;
        var aboutItem = new ToolStripMenuItem("Acerca de ALVELIO Informes…");
        aboutItem.Click += (_, _) => OpenAbout();
        var appearanceItem = new ToolStripMenuItem("Apariencia");
        _darkAppearanceItem = new ToolStripMenuItem("Oscuro");
        _lightAppearanceItem = new ToolStripMenuItem("Claro");
        _darkAppearanceItem.Click += (_, _) => SetAppearance(AppearanceMode.Dark);
        _lightAppearanceItem.Click += (_, _) => SetAppearance(AppearanceMode.Light);
        appearanceItem.DropDownItems.AddRange([_darkAppearanceItem, _lightAppearanceItem]);
        _settingsMenu.Items.AddRange(
        [
            profilesItem,
            _licenseMenuItem,
            appearanceItem,
            new ToolStripSeparator(),
            catalogItem,
            applicationItem,
            new ToolStripSeparator(),
            aboutItem
        ]);

        var settingsButton = new StudioButton
        {
            Glyph = StudioGlyph.Settings,
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            BackColor = StudioTheme.HeaderControl,
            BorderColor = StudioTheme.HeaderLine,
            ForeColor = StudioTheme.HeaderText,
            Cursor = Cursors.Hand,
            AccessibleName = "Configuración y actualizaciones",
            AccessibleDescription = "Abre el menú de perfiles, licencia y actualizaciones"
        };
        // Right-aligns the menu under the button. The x offset is the button width minus the menu
        // width. For example, a 36-pixel button and a 200-pixel menu give x = -164, which lines up
        // both right edges.
        settingsButton.Click += (_, _) => _settingsMenu.Show(
            settingsButton,
            new Point(settingsButton.Width - _settingsMenu.PreferredSize.Width, settingsButton.Height));
        _toolTip = new ToolTip();
        _toolTip.SetToolTip(settingsButton, "Configuración y actualizaciones");

        var settingsArea = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            Margin = Padding.Empty,
            // El engranaje se alinea al pie del control cuadrado de selección de perfil
            // y queda exactamente en línea con el buscador gracias a su margen superior.
            Padding = new Padding(12, 24, 22, 25),
            BackColor = header.BackColor
        };
        settingsArea.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        settingsArea.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 36F));
        settingsArea.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        settingsArea.Controls.Add(_profileBox, 0, 0);
        settingsArea.Controls.Add(settingsButton, 1, 0);
        headerLayout.Controls.Add(headingLayout, 0, 0);
        headerLayout.Controls.Add(settingsArea, 1, 0);
        header.Controls.Add(headerLayout);

        _cardsPanel = new FlowLayoutPanel
        {
            AutoScroll = true,
            BackColor = StudioTheme.Canvas,
            Padding = new Padding(22, 10, 22, 12),
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false
        };
        _browserViewport = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = StudioTheme.Canvas,
            Margin = Padding.Empty
        };
        // The custom scroll bar takes _cardsPanel and is docked on the right of the viewport,
        // above the panel.
        _browserScrollBar = new StudioScrollBar(_cardsPanel) { Dock = DockStyle.Right, Width = 12 };
        _browserViewport.Controls.Add(_cardsPanel);
        _browserViewport.Controls.Add(_browserScrollBar);
        _browserScrollBar.BringToFront();
        // The cards panel is made one system scroll-bar width wider than the viewport. Its own
        // vertical scroll bar then falls in the clipped area outside the viewport, and only the
        // StudioScrollBar shows.
        _browserViewport.ClientSizeChanged += (_, _) =>
            _cardsPanel.Bounds = new Rectangle(
                0,
                0,
                _browserViewport.Width + SystemInformation.VerticalScrollBarWidth,
                _browserViewport.Height);

        var browserToolbar = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 62,
            ColumnCount = 2,
            RowCount = 1,
            Padding = new Padding(22, 12, 22, 12),
            Margin = Padding.Empty,
            BackColor = StudioTheme.Surface
        };
        browserToolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        browserToolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 162F));
        browserToolbar.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

        var viewSwitch = new StudioSurfacePanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(3),
            Margin = Padding.Empty
        };
        var viewButtons = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
            BackColor = StudioTheme.Input
        };
        // The 45/55 split gives the longer "Tarjetas" label a little more room than "Lista".
        viewButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45F));
        viewButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55F));
        viewButtons.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        _listViewButton = CreateViewButton("Lista", ReportBrowserViewMode.List);
        _cardsViewButton = CreateViewButton("Tarjetas", ReportBrowserViewMode.Cards);
        _cardsViewButton.Margin = new Padding(3, 0, 0, 0);
        viewButtons.Controls.Add(_listViewButton, 0, 0);
        viewButtons.Controls.Add(_cardsViewButton, 1, 0);
        browserToolbar.Controls.Add(search, 0, 0);
        viewSwitch.Controls.Add(viewButtons);
        browserToolbar.Controls.Add(viewSwitch, 1, 0);
        // Draws a one-pixel separator along the toolbar's bottom edge in the theme line colour.
        browserToolbar.Paint += (_, e) =>
        {
            using var pen = new Pen(StudioTheme.Line);
            e.Graphics.DrawLine(pen, 0, browserToolbar.Height - 1, browserToolbar.Width, browserToolbar.Height - 1);
        };
        UpdateViewButtons();
        // Rebuilds only when the width changes by more than 20 pixels and no rebuild is running.
        // For example, going from 900 to 910 keeps the layout, while going to 925 recomputes
        // columns and card widths.
        _cardsPanel.ClientSizeChanged += (_, _) =>
        {
            if (!_renderingCards && Math.Abs(_cardsPanel.ClientSize.Width - _lastCardsWidth) > 20)
            {
                RenderCards();
            }
        };

        var footer = new TableLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 36,
            BackColor = StudioTheme.Surface,
            ColumnCount = 2,
            RowCount = 1,
            Padding = Padding.Empty,
            Margin = Padding.Empty
        };
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140F));
        footer.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        _statusLabel = new StudioSingleLineLabel
        {
            ForeColor = StudioTheme.Muted,
            Font = new Font("Segoe UI", 9F),
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(24, 0, 8, 0),
            AutoEllipsis = true
        };
        _resultsLabel = new Label
        {
            Dock = DockStyle.Fill,
            AutoEllipsis = true,
            TextAlign = ContentAlignment.MiddleRight,
            ForeColor = StudioTheme.Muted,
            Font = new Font("Segoe UI", 9F),
            Padding = new Padding(0, 0, 24, 0),
            Margin = Padding.Empty,
            AccessibleName = "Número de informes visibles"
        };
        footer.Controls.Add(_statusLabel, 0, 0);
        footer.Controls.Add(_resultsLabel, 1, 0);
        // Draws a one-pixel separator along the top edge of the footer.
        footer.Paint += (_, e) =>
        {
            using var pen = new Pen(StudioTheme.Line);
            e.Graphics.DrawLine(pen, 0, 0, footer.Width, 0);
        };

        // WinForms docks controls from the last one added to the first. The header and toolbar
        // take the top, the footer takes the bottom, and the fill viewport, added first, gets only
        // what is left.
        Controls.Add(_browserViewport);
        Controls.Add(footer);
        Controls.Add(browserToolbar);
        Controls.Add(header);

        // Runs once the window is visible. It first keeps the window inside the screen's working
        // area, then loads the licence and configuration.
        Shown += (_, _) =>
        {
            var availableArea = Screen.FromControl(this).WorkingArea;
            // Clamps the minimum size to the working area. On a 1024×680 area, 820×500 stays as it
            // is, and the normal 1080×720 size below shrinks to 1024×680.
            MinimumSize = new Size(
                Math.Min(MinimumSize.Width, availableArea.Width),
                Math.Min(MinimumSize.Height, availableArea.Height));
            if (WindowState == FormWindowState.Normal)
            {
                Size = new Size(Math.Min(Width, availableArea.Width), Math.Min(Height, availableArea.Height));
            }

            _studioHeader.PlayIntro();
            RefreshAccessState();
            // Without a valid licence the licence dialog opens first. OpenLicense reloads the
            // configuration itself when it closes, so only the other branch calls
            // LoadConfiguration here.
            if (_licenseSnapshot?.IsValid != true)
            {
                OpenLicense();
            }
            else
            {
                LoadConfiguration();
            }
        };
        // The context menu and tooltip are not child controls, so they are disposed here together
        // with the form.
        Disposed += (_, _) =>
        {
            _settingsMenu.Dispose();
            _toolTip.Dispose();
        };
        // Card sizes are computed with S() at render time, so a DPI change queues a rebuild for
        // when the current message finishes.
        DeviceDpiCompat.OnDpiChanged(this, () => BeginInvoke(new Action(RenderCards)));
        // Runs when the theme changes. It recolours items that do not follow the theme on their
        // own, re-checks the appearance option that matches StudioTheme.Mode, and rebuilds the
        // cards and footer with the new colours.
        StudioTheme.Track(this, () =>
        {
            _settingsMenu.BackColor = StudioTheme.Surface;
            _settingsMenu.ForeColor = StudioTheme.Text;
            appearanceItem.DropDown.BackColor = StudioTheme.Surface;
            appearanceItem.DropDown.ForeColor = StudioTheme.Text;
            appearanceItem.DropDown.Renderer = _settingsMenu.Renderer;
            _darkAppearanceItem.Checked = StudioTheme.Mode == AppearanceMode.Dark;
            _lightAppearanceItem.Checked = StudioTheme.Mode == AppearanceMode.Light;
            if (_licenseSnapshot is not null)
            {
                // Green when the licence gives access to the current ERP, red otherwise, the same
                // rule that RefreshAccessState uses.
                _licenseMenuItem.ForeColor = LicenseService.HasErpAccess(_licenseSnapshot, _erpProduct)
                    ? StudioTheme.Success
                    : StudioTheme.Error;
            }
            UpdateViewButtons();
            RenderCards();
            UpdateStatusBar();
        });
    }

    /// <summary>
    /// Applies the mode at once, then tries to save it. A file-system or permission failure keeps
    /// the new look and only notes in the footer that it will not survive a restart.
    /// </summary>
    private void SetAppearance(AppearanceMode mode)
    {
        StudioTheme.SetMode(mode);
        try
        {
            _appearanceService.Save(mode);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _statusLabel.Text = "Apariencia aplicada. No se ha podido recordar para el próximo inicio.";
        }
    }

    /// <summary>
    /// Reloads everything shown from the licence and the configuration files. It is called after
    /// every dialog and action that can change either of them, and it resets the view whenever a
    /// step fails.
    /// </summary>
    internal void LoadConfiguration()
    {
        try
        {
            RefreshAccessState();
            // With no valid licence, the reports, configuration, catalogue text and profile list
            // are cleared, so nothing licensed stays visible.
            if (_licenseSnapshot?.IsValid != true)
            {
                _reports = [];
                _currentConfig = null;
                _catalogStatus = string.Empty;
                _profileBox.Items.Clear();
                RenderCards();
                UpdateStatusBar();
                return;
            }
            _erpProduct = LicenseService.GetLicensedErp(_licenseSnapshot);
            // On first run, the profile-creation dialog must be completed. Cancelling it or a
            // failure in it stops loading, which leaves the browser as it was.
            if (!_configService.HasLocalConfiguration && !CreateFirstProfile())
            {
                return;
            }

            var config = _configService.LoadConfiguration();
            // When the saved active profile belongs to another ERP, the first profile of the
            // licensed ERP becomes active and is saved. If there is no such profile, the list is
            // emptied and the footer asks for one.
            if (config.Erp != _erpProduct)
            {
                var profile = config.Perfiles.FirstOrDefault(profile => profile.Erp == _erpProduct);
                if (profile is null)
                {
                    _reports = [];
                    RenderCards();
                    _catalogStatus = "Configure un perfil para el ERP autorizado por la licencia";
                    UpdateStatusBar();
                    return;
                }
                config.PerfilActivoId = profile.Id;
                _configService.SaveConfiguration(config);
            }
            // The effective configuration merges the saved profile with the catalogue for the
            // licence's customer code. The code is null when the ERP is not entitled.
            var effective = _configService.Load(CatalogAccessMode.Licensed,
                CurrentCatalogCode());
            _currentConfig = effective;
            BindProfileSelector(effective);
            _clientLabel.Text = effective.Cliente;
            _toolTip.SetToolTip(_clientLabel, $"{effective.Subtitulo} · {effective.Erp.DisplayName()}");
            _databaseSettings = effective.PerfilActivo?.Conexion ?? new DatabaseSettings();
            // Only reports marked Activo are kept, sorted by Orden.
            _reports = effective.Informes.Where(x => x.Activo).OrderBy(x => x.Orden).ToList();
            RenderCards();
            var licensing = "catálogo " + CurrentCatalogCode();
            // Adds Spanish plural endings only when the count is not 1. For example, 1 gives "1
            // informe disponible" and 4 gives "4 informes disponibles", followed by the profile
            // name and the catalogue code.
            _catalogStatus =
                $"{_reports.Count} informe{(_reports.Count == 1 ? string.Empty : "s")} disponible{(_reports.Count == 1 ? string.Empty : "s")} · " +
                $"{effective.PerfilActivo?.Nombre} · {licensing}";
            UpdateStatusBar();
        }
        catch (Exception exception)
        {
            // Any failure while loading empties the browser and shows the message. The previous
            // footer catalogue text is left unchanged.
            _reports = [];
            RenderCards();
            MessageBox.Show(exception.Message, "No se puede cargar la configuración",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Animates the heading from IntroProgress 0 to 1. At 0 and 96 dpi, rise is 4, so the padding
    /// is top 20 and bottom 9 and the labels sit 4 pixels lower. At 1 it returns to 16 and 13. The
    /// top and bottom always sum to the same total, so the rows never resize, and the colours fade
    /// from 65% to full.
    /// </summary>
    private void UpdateHeaderIntro(TableLayoutPanel headingLayout)
    {
        var motion = _studioHeader.IntroProgress;
        var rise = (int)Math.Round(S(4) * (1F - motion));
        headingLayout.Padding = new Padding(S(22), S(16) + rise, S(8), S(13) - rise);
        var fade = 0.65F + 0.35F * motion;
        _clientLabel.ForeColor = BlendHeaderText(Color.White, fade);
        _brandLabel.ForeColor = BlendHeaderText(StudioTheme.HeaderMuted, fade);
    }

    /// <summary>
    /// Mixes each channel linearly from the header colour (20, 43, 73) towards the target; fraction
    /// 1 returns the target. Example: white at 0.65 gives red 20 + 235 * 0.65 = 172.75, rounded to
    /// 173.
    /// </summary>
    private static Color BlendHeaderText(Color target, float fraction)
    {
        int Mix(int background, int foreground, float amount) =>
            (int)Math.Round(background + (foreground - background) * amount);
        return Color.FromArgb(
            Mix(StudioTheme.Header.R, target.R, fraction),
            Mix(StudioTheme.Header.G, target.G, fraction),
            Mix(StudioTheme.Header.B, target.B, fraction));
    }

    /// <summary>
    /// Each button switches to its own mode when clicked. The accessible name adds the lower-cased
    /// label, giving for example "Vista de lista".
    /// </summary>
    private StudioButton CreateViewButton(string text, ReportBrowserViewMode mode)
    {
        var button = new StudioButton
        {
            Text = text,
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            Glyph = mode is ReportBrowserViewMode.List
                ? StudioGlyph.List
                : StudioGlyph.Cards,
            DrawBorder = false,
            CornerRadius = 4,
            ContentPadding = 6,
            Cursor = Cursors.Hand,
            AccessibleName = "Vista de " + text.ToLowerInvariant()
        };
        button.Click += (_, _) => SetViewMode(mode);
        return button;
    }

    /// <summary>
    /// Does nothing if the mode is already active. Otherwise it scrolls to the top before the
    /// rebuild, so the new layout starts at its first section, and only then saves the preference.
    /// </summary>
    private void SetViewMode(ReportBrowserViewMode mode)
    {
        if (_viewMode == mode)
        {
            return;
        }

        _viewMode = mode;
        _cardsPanel.AutoScrollPosition = Point.Empty;
        UpdateViewButtons();
        RenderCards();
        try
        {
            _preferencesService.Save(mode);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A save failure does not undo the switch. It is only reported in the footer.
            _statusLabel.Text = "Vista aplicada. No se ha podido guardar la preferencia para el próximo inicio.";
        }
    }

    /// <summary>
    /// The selected button takes the surface colour and stands out from the input-coloured track.
    /// The other button matches the track. The border is set to the back colour so no outline
    /// shows, and Invalidate forces a repaint with the new colours.
    /// </summary>
    private void UpdateViewButtons()
    {
        foreach (var (button, mode) in new[]
        {
            (_listViewButton, ReportBrowserViewMode.List),
            (_cardsViewButton, ReportBrowserViewMode.Cards)
        })
        {
            var selected = _viewMode == mode;
            button.BackColor = selected ? StudioTheme.Surface : StudioTheme.Input;
            button.ForeColor = selected ? StudioTheme.Text : StudioTheme.Muted;
            button.BorderColor = button.BackColor;
            button.Invalidate();
            button.AccessibleDescription = selected
                ? "Vista seleccionada"
                : "Cambiar a esta vista";
            _toolTip.SetToolTip(button, selected
                ? "Vista seleccionada"
                : "Mostrar como " + button.Text.ToLowerInvariant());
        }
    }

    /// <summary>
    /// Converts a logical 96-dpi pixel value to device pixels for this form through
    /// DeviceDpiCompat. The two members below hide the Control versions so that every size in this
    /// class goes through that helper.
    /// </summary>
    private int S(int value) => LogicalToDeviceUnits(value);
    private new int LogicalToDeviceUnits(int value) => DeviceDpiCompat.LogicalToDeviceUnits(this, value);
    private new int DeviceDpi => DeviceDpiCompat.DeviceDpi(this);
    /// <summary>
    /// Usable width inside the cards panel padding, never below 1. For example, a 1000-pixel
    /// viewport with 22-pixel side padding gives 956.
    /// </summary>
    private int BrowserWidth => Math.Max(1, _browserViewport.ClientSize.Width - _cardsPanel.Padding.Horizontal);

    /// <summary>
    /// Rebuilds the whole browser from _reports, the trimmed search text and _viewMode, keeping the
    /// scroll offset where possible. Child controls are disposed and recreated on every call.
    /// </summary>
    private void RenderCards()
    {
        if (_renderingCards)
        {
            return;
        }

        _renderingCards = true;
        // AutoScrollPosition reads back negative, so the value is negated to get the positive
        // offset that the setter in the finally block expects.
        var scrollY = -_cardsPanel.AutoScrollPosition.Y;
        _cardsPanel.SuspendLayout();
        try
        {
            _cardsPanel.AutoScrollPosition = Point.Empty;
            // Disposing a control removes it from its parent, so index 0 always holds the next
            // remaining child until the collection is empty.
            while (_cardsPanel.Controls.Count > 0)
            {
                _cardsPanel.Controls[0].Dispose();
            }
            _lastCardsWidth = _cardsPanel.ClientSize.Width;

            var search = _searchBox.Text.Trim();
            // Group filters the reports by the search text and arranges them by client and
            // category. The sum of the client counts is the number of visible reports.
            var clients = ReportBrowserPresentation.Group(_reports, search);
            var visible = clients.Sum(client => client.Count);
            // With no search the footer shows "12 informes"; with a search it shows matches over
            // the total, for example "3 de 12 informes".
            _resultsLabel.Text = search.Length == 0
                ? $"{visible} informes"
                : $"{visible} de {_reports.Count} informes";
            if (visible == 0)
            {
                // Picks one of three messages. No reports and no valid licence asks for
                // activation. No reports with a valid licence asks for a catalogue update. Reports
                // that exist but are all filtered out means the search has no match.
                _cardsPanel.Controls.Add(new Label
                {
                    Text = _reports.Count == 0
                        ? _licenseSnapshot?.IsValid != true
                            ? "Active la licencia desde el engranaje. El acceso es exclusivo para este equipo y usuario Windows."
                            : "Todavía no hay informes instalados para este acceso. Pulsa «Actualizar informes»."
                        : "No hay informes que coincidan con la búsqueda.",
                    ForeColor = StudioTheme.Muted,
                    AutoSize = true,
                    MaximumSize = new Size(BrowserWidth, 0),
                    Font = new Font("Segoe UI", 10F)
                });
                // Returning here still runs the finally block, so layout is resumed and the guard
                // is cleared.
                return;
            }

            foreach (var client in clients)
            {
                foreach (var category in client.Categories)
                {
                    _cardsPanel.Controls.Add(CreateCategorySection(client.Name, category.Name, category.Reports));
                }
            }
        }
        finally
        {
            _cardsPanel.ResumeLayout(true);
            // Restores the offset read on entry. A callers that first reset the scroll to zero
            // therefore stays at the top.
            _cardsPanel.AutoScrollPosition = new Point(0, scrollY);
            _browserScrollBar.Invalidate();
            _renderingCards = false;
        }
    }

    /// <summary>
    /// Builds one heading plus a fixed-size grid of cards. For example, cards at 96 dpi with width
    /// 956 give gap 12 and (956+12)/(280+12) = 3 columns. Card width is min(330, (956-24)/3) = 310.
    /// Seven reports make 3 rows, for a grid height of 3×150 + 2×12 = 474 and a section height of
    /// 504. The list view uses 1 column, the full width, 40-pixel rows and a gap of 6.
    /// </summary>
    private Control CreateCategorySection(string client, string category, IReadOnlyList<ReportDefinition> reports)
    {
        var width = BrowserWidth;
        var list = _viewMode == ReportBrowserViewMode.List;
        var gap = S(list ? 6 : 12);
        var columns = list ? 1 : Math.Max(1, (width + gap) / (S(280) + gap));
        var cardWidth = list ? width : Math.Min(S(330), (width - (columns - 1) * gap) / columns);
        var rowHeight = S(list ? 40 : 150);
        var rows = (int)Math.Ceiling(reports.Count / (double)columns);
        var headingHeight = S(30);
        var gridHeight = rows * rowHeight + (rows - 1) * gap;
        var section = new Panel
        {
            Width = width,
            Height = headingHeight + gridHeight,
            Margin = new Padding(0, 0, 0, S(16)),
            BackColor = _cardsPanel.BackColor
        };
        section.Controls.Add(new StudioCategoryHeading(client, category)
        {
            Dock = DockStyle.Top,
            Height = headingHeight
        });
        var grid = new FlowLayoutPanel
        {
            Location = new Point(0, headingHeight),
            Size = new Size(width, gridHeight),
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
            Padding = Padding.Empty,
            Margin = Padding.Empty,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            BackColor = section.BackColor
        };
        for (var index = 0; index < reports.Count; index++)
        {
            var report = reports[index];
            // The card gets the DPI scale factor, for example 1.5 at 144 dpi, to size its own
            // drawing.
            var card = new ReportCard(report, _viewMode, DeviceDpi / 96F)
            {
                Size = new Size(cardWidth, rowHeight),
                Margin = new Padding(
                    0,
                    0,
                    index % columns == columns - 1 ? 0 : gap,
                    index / columns == rows - 1 ? 0 : gap)
            };
            // Each card captures its own report, so opening it rechecks exactly that definition.
            card.OpenRequested += (_, _) => OpenReport(report);
            grid.Controls.Add(card);
        }
        section.Controls.Add(grid);
        return section;
    }

    /// <summary>
    /// Downloads and installs the report catalogue for the current licence. The menu item is
    /// disabled while the update runs and is restored in every case.
    /// </summary>
    private async void UpdateCatalogAsync(object? sender, EventArgs e)
    {
        if (!RequireUsageEntitlement())
        {
            return;
        }
        if (sender is not ToolStripItem action)
        {
            return;
        }

        var originalText = action.Text;
        action.Enabled = false;
        action.Text = "Comprobando...";
        _statusLabel.Text = "Comprobando el catálogo de informes...";
        try
        {
            var accessMode = CurrentAccessMode();
            var customerCatalogCode = CurrentCatalogCode();
            var config = _configService.LoadConfiguration();
            // Refuses to update when the saved configuration targets an ERP other than the
            // licensed one. The catch below reports this as a warning.
            if (config.Erp != LicenseService.GetLicensedErp(_licenseSnapshot))
            {
                throw new InvalidOperationException(
                    "Configure un perfil del ERP autorizado antes de actualizar los informes.");
            }
            var result = await _catalogUpdateService.UpdateAsync(
                config, _configService, accessMode, customerCatalogCode);
            // Reloads before showing the result, so the browser already lists the new catalogue
            // when the message appears.
            LoadConfiguration();
            var message = result.Changed
                ? $"Catálogo {result.Version} instalado. Hay {result.ActiveReports} informes disponibles."
                : $"Ya tienes instalada la versión {result.Version}.";
            MessageBox.Show(message, "Actualización de informes", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception exception)
        {
            // The configuration is also reloaded after a failure, so the view matches whatever is
            // on disk.
            LoadConfiguration();
            MessageBox.Show(
                "No se ha cambiado el catálogo local.\n\n" + exception.Message,
                "No se pueden actualizar los informes",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
        finally
        {
            action.Text = originalText;
            action.Enabled = true;
        }
    }

    /// <summary>
    /// Checks for a newer launcher, and if the user agrees, downloads it, starts the installer and
    /// exits the application. This check needs no licence.
    /// </summary>
    private async void UpdateApplicationAsync(object? sender, EventArgs e)
    {
        if (sender is not ToolStripItem action)
        {
            return;
        }

        var originalText = action.Text;
        action.Enabled = false;
        action.Text = "Comprobando...";
        _statusLabel.Text = "Comprobando si hay una versión nueva del programa...";
        try
        {
            // The inner try separates an HTTP 404, reported as "nothing published yet", from every
            // other failure. The outer finally restores the menu item even after the early
            // returns.
            try
            {
                var config = _configService.LoadConfiguration();
                var result = await _appUpdateService.CheckAsync(config.Actualizaciones);

                if (!result.UpdateAvailable)
                {
                    MessageBox.Show(
                        $"Ya tienes instalada la versión {FormatVersion(result.CurrentVersion)}.",
                        "Actualización del programa",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    return;
                }

                // Without release notes a generic sentence is shown. Otherwise each note goes on
                // its own line with a bullet.
                var notes = result.Manifest.Notas.Count == 0
                    ? "El instalador contiene mejoras y correcciones del lanzador."
                    : string.Join(Environment.NewLine, result.Manifest.Notas.Select(note => $"• {note}"));
                var answer = MessageBox.Show(
                    $"Está disponible la versión {FormatVersion(result.PublishedVersion)} " +
                    $"(instalada: {FormatVersion(result.CurrentVersion)}).\n\n{notes}\n\n" +
                    "¿Quieres descargarla e instalarla ahora? La aplicación se cerrará antes de iniciar el instalador.",
                    "Nueva versión de ALVELIO Informes",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Information,
                    MessageBoxDefaultButton.Button1);
                if (answer != DialogResult.Yes)
                {
                    return;
                }

                action.Text = "Descargando...";
                // Progress<int> is created on the UI thread, so its callback updates the menu item
                // and footer on that thread while the download runs.
                var progress = new Progress<int>(percentage =>
                {
                    action.Text = $"Descargando {percentage}%";
                    _statusLabel.Text = $"Descargando y verificando la actualización... {percentage}%";
                });
                var installer = await _appUpdateService.DownloadInstallerAsync(result.Manifest, progress);
                AppUpdateService.LaunchInstaller(installer);
                Application.Exit();
            }
            catch (HttpRequestException exception) when (
                exception.StatusCode == HttpStatusCode.NotFound)
            {
                MessageBox.Show(
                    "Todavía no hay una actualización del programa publicada en el servidor de ALVELIO.",
                    "Actualización no publicada",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            catch (Exception exception)
            {
                MessageBox.Show(
                    "No se ha instalado ninguna actualización.\n\n" + exception.Message,
                    "No se puede actualizar el programa",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }
        finally
        {
            // After Application.Exit the form may already be disposed, so its controls are only
            // touched if it still exists.
            if (!IsDisposed)
            {
                action.Text = originalText;
                action.Enabled = true;
                UpdateStatusBar();
            }
        }
    }

    /// <summary>
    /// Shows three parts and drops Revision. An unset Build is -1 in System.Version and becomes 0,
    /// so new Version(2, 3) prints "2.3.0".
    /// </summary>
    private static string FormatVersion(Version version) =>
        $"{version.Major}.{version.Minor}.{Math.Max(0, version.Build)}";

    /// <summary>
    /// Opens a report in one of two ways. A report with a query opens the built-in viewer, and a
    /// report with a destination is handed to the Windows shell. Both ways first confirm the
    /// licence and that the report belongs to the loaded catalogue.
    /// </summary>
    private void OpenReport(ReportDefinition report)
    {
        if (!RequireUsageEntitlement())
        {
            return;
        }

        try
        {
            if (!_reports.Contains(report) ||
                !LicenseService.CanUseReport(_licenseSnapshot, _erpProduct, report))
            {
                throw new InvalidOperationException(
                    "El informe no pertenece al catálogo autorizado por la licencia actual.");
            }
            if (!string.IsNullOrWhiteSpace(report.Consulta))
            {
                var erp = _erpProduct;
                // The viewer is owned by this form, which lets OpenLicense find and close it. The
                // ERP is captured when it opens. The callback re-reads the licence status each
                // time the viewer asks whether the report is still allowed.
                new ReportViewerForm(
                    report,
                    _databaseSettings,
                    () => LicenseService.CanUseReport(
                        _licenseService.GetStatus(), erp, report),
                    _configService.DataDirectory).Show(this);
                return;
            }
            if (string.IsNullOrWhiteSpace(report.Destino))
            {
                throw new InvalidOperationException($"El informe '{report.Nombre}' no tiene un destino configurado.");
            }

            // A destination that is a valid absolute non-file URI goes straight to the shell. A
            // Windows path such as C:\x.pdf parses as a file URI, so it is checked here as a file.
            // A relative path is resolved against the application's base directory and must exist.
            var target = Environment.ExpandEnvironmentVariables(report.Destino);
            if (!Uri.TryCreate(target, UriKind.Absolute, out var uri) || uri.IsFile)
            {
                target = Path.IsPathRooted(target)
                    ? target
                    : Path.GetFullPath(target, AppContext.BaseDirectory);
                if (!File.Exists(target))
                {
                    throw new FileNotFoundException("No se encuentra el archivo del informe.", target);
                }
            }

            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch (Exception exception)
        {
            MessageBox.Show(exception.Message, "No se puede abrir el informe", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Refills the picker with profiles whose ERP the licence allows, sorted by name
    /// case-insensitively in the current culture. The saved active profile is selected by a
    /// case-insensitive id match; if none matches, nothing is selected.
    /// </summary>
    private void BindProfileSelector(LauncherConfig config)
    {
        _bindingProfiles = true;
        try
        {
            _profileBox.Items.Clear();
            foreach (var profile in config.Perfiles
                .Where(item => LicenseService.HasErpAccess(_licenseSnapshot, item.Erp))
                .OrderBy(item => item.Nombre, StringComparer.CurrentCultureIgnoreCase))
            {
                var selectionIndex = _profileBox.Items.Add(new ProfileChoice(profile));
                if (profile.Id.Equals(config.PerfilActivoId, StringComparison.OrdinalIgnoreCase))
                {
                    _profileBox.SelectedIndex = selectionIndex;
                }
            }
        }
        finally
        {
            _bindingProfiles = false;
        }
    }

    /// <summary>
    /// Handles a user pick in the profile picker. It ignores events raised while the list is
    /// rebound, when nothing is loaded, or when the active profile is picked again.
    /// </summary>
    private void ChangeActiveProfile()
    {
        if (_bindingProfiles || _profileBox.SelectedItem is not ProfileChoice choice
            || _currentConfig is null || choice.Profile.Id.Equals(_currentConfig.PerfilActivoId,
                StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        try
        {
            if (!RequireUsageEntitlement() ||
                !LicenseService.HasErpAccess(_licenseSnapshot, choice.Profile.Erp))
            {
                return;
            }
            // Saves the new active profile, keeping the legacy fields in step, and then reloads
            // the licence and configuration so the browser shows that profile's catalogue.
            _currentConfig.PerfilActivoId = choice.Profile.Id;
            _currentConfig.SyncLegacyFromActiveProfile();
            _configService.SaveConfiguration(_currentConfig);
            _erpProduct = choice.Profile.Erp;
            RefreshAccessState();
            LoadConfiguration();
            if (HasUsageEntitlement())
            {
                return;
            }
            // This message appears only when the licence is valid but does not cover the chosen
            // ERP. An invalid licence has already been handled by the licence dialog.
            if (_licenseSnapshot?.IsValid == true)
            {
                MessageBox.Show(
                    $"La licencia instalada no autoriza {choice.Profile.Erp.DisplayName()}. " +
                    "Puedes configurar el perfil, pero para ejecutar sus informes debes " +
                    $"volver a emitir la licencia incluyendo ERP:{choice.Profile.Erp.Code()}.",
                    "ERP no incluido en la licencia",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
        }
        catch (Exception exception)
        {
            MessageBox.Show(exception.Message, "No se puede cambiar de perfil", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // After an error, the configuration is reloaded so the picker and browser go back to
            // what is saved.
            LoadConfiguration();
        }
    }

    /// <summary>
    /// Used on first run. It offers a blank-named profile for the licensed ERP, prefilled with the
    /// template's connection. It returns true only when the dialog ends with OK. Any error is shown
    /// and returns false, which stops LoadConfiguration.
    /// </summary>
    private bool CreateFirstProfile()
    {
        try
        {
            var template = _configService.LoadTemplate();
            var profile = new ConnectionProfile
            {
                Nombre = string.Empty,
                Erp = LicenseService.GetLicensedErp(_licenseSnapshot),
                Conexion = template.Conexion
            };
            using var form = new ConfigurationForm(
                _configService, template, profile, true, true, profile.Erp);
            return form.ShowDialog(this) == DialogResult.OK;
        }
        catch (Exception exception)
        {
            MessageBox.Show(
                exception.Message,
                "No se puede abrir la configuración",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return false;
        }
    }

    /// <summary>
    /// Reloads the configuration and access state after the manager closes, however it was closed,
    /// because profiles may have changed.
    /// </summary>
    private void OpenProfileManager()
    {
        if (!RequireUsageEntitlement())
        {
            return;
        }

        try
        {
            var config = _configService.LoadConfiguration();
            using var form = new ProfileManagerForm(_configService, config, _erpProduct);
            form.ShowDialog(this);
            LoadConfiguration();
            RefreshAccessState();
        }
        catch (Exception exception)
        {
            MessageBox.Show(exception.Message, "No se pueden abrir los perfiles", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void OpenAbout()
    {
        // Reads the licence status afresh so the About dialog shows the current state.
        using var form = new AboutForm(AboutApplicationInfo.Create(_licenseService.GetStatus()));
        form.ShowDialog(this);
    }

    /// <summary>
    /// Shows the licence dialog, then closes every open report viewer, since the licence may have
    /// changed. It then rebuilds access state and configuration. A copy of OwnedForms is iterated
    /// because closing a viewer can change that collection.
    /// </summary>
    private void OpenLicense()
    {
        using var form = new LicenseForm(_licenseService);
        form.ShowDialog(this);
        foreach (var viewer in OwnedForms.OfType<ReportViewerForm>().ToArray())
        {
            viewer.Close();
        }
        RefreshAccessState();
        LoadConfiguration();
    }

    /// <summary>
    /// Reads the licence status and the licensed ERP, then updates the menu item. It shows
    /// "Licencia activa" when the ERP is allowed, "Revisar licencia" when the licence is valid
    /// without that ERP, and "Activar licencia" otherwise.
    /// </summary>
    private void RefreshAccessState()
    {
        _licenseSnapshot = _licenseService.GetStatus();
        _erpProduct = LicenseService.GetLicensedErp(_licenseSnapshot);
        var hasErpAccess = LicenseService.HasErpAccess(_licenseSnapshot, _erpProduct);
        _licenseMenuItem.Text = hasErpAccess
            ? "Licencia activa"
            : _licenseSnapshot.IsValid ? "Revisar licencia" : "Activar licencia";
        _licenseMenuItem.ForeColor = hasErpAccess
            ? StudioTheme.Success
            : StudioTheme.Error;
        UpdateStatusBar();
    }

    /// <summary>
    /// Returns true when the current ERP is allowed. Otherwise it shows the licence dialog once and
    /// returns the result of checking again.
    /// </summary>
    private bool RequireUsageEntitlement()
    {
        RefreshAccessState();
        if (HasUsageEntitlement())
        {
            return true;
        }

        OpenLicense();
        return HasUsageEntitlement();
    }

    private bool HasUsageEntitlement() =>
        LicenseService.HasErpAccess(_licenseSnapshot, _erpProduct);

    /// <summary>
    /// The catalogue code is requested only when the ERP is entitled; otherwise it is null.
    /// </summary>
    private string? CurrentCatalogCode()
    {
        return HasUsageEntitlement()
            ? LicenseService.GetCustomerCatalogCode(_licenseSnapshot, _erpProduct)
            : null;
    }

    private CatalogAccessMode CurrentAccessMode() => CatalogAccessMode.Licensed;

    /// <summary>
    /// Composes the footer from the catalogue text and a licence line, joined by a spaced
    /// separator. The text is green when the licence is valid and red otherwise. The same full text
    /// goes into the tooltip, because the label cuts off long text with an ellipsis.
    /// </summary>
    private void UpdateStatusBar()
    {
        if (_licenseSnapshot is null)
        {
            // Before the first licence read, only the catalogue text is shown, keeping the current
            // colour.
            _statusLabel.Text = _catalogStatus;
            return;
        }

        _statusLabel.ForeColor = _licenseSnapshot.IsValid
            ? StudioTheme.Success
            : StudioTheme.Error;
        var licenseLine = LicenseService.HasErpAccess(_licenseSnapshot, _erpProduct)
            ? "Licencia activa · " + _licenseSnapshot?.License?.Customer + " · " + _erpProduct.DisplayName()
            : _licenseSnapshot.IsValid
                ? "Licencia sin acceso a " + _erpProduct.DisplayName()
                : _licenseSnapshot.Title;
        var fullStatus = string.IsNullOrWhiteSpace(_catalogStatus)
            ? licenseLine
            : _catalogStatus + "  ·  " + licenseLine;
        _toolTip.SetToolTip(_statusLabel, fullStatus);
        _statusLabel.Text = fullStatus;
    }

    /// <summary>
    /// The title-bar theme needs a window handle, so it is applied once the handle exists.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        StudioTheme.UseDarkTitleBar(this);
    }

    /// <summary>
    /// Wraps a profile for the picker. ToString gives "name · ERP display name".
    /// </summary>
    private sealed record ProfileChoice(ConnectionProfile Profile)
    {
        public override string ToString() => $"{Profile.Nombre} · {Profile.Erp.DisplayName()}";
    }
}
