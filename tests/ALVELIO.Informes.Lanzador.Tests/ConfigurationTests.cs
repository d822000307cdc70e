/*
 * Drives the launcher's configuration windows through their private controls and checks both what
 * they show and what ConfigService reads back from the data folder afterwards. Most tests run
 * inside Ui.Run with a Scenario, whose flags leave out the licence, the saved configuration or the
 * catalogue. They also use a Dialogs hook that records messages, answers questions through Answer
 * and runs a handler on a form of a given type when it opens. Handlers are registered before the
 * main form is shown, so a handler can fill, test and save a form before the main form's state is
 * checked. Two tests skip the windows and call the scenario's configuration service directly.
 */
using System.IO;
using System.Text;
using ALVELIO.Informes.Lanzador.Controls;
using ALVELIO.Informes.Lanzador.Models;
using ALVELIO.Informes.Lanzador.Services;
using ALVELIO.Informes.Lanzador.Tests.Support;

namespace ALVELIO.Informes.Lanzador.Tests;

public class ConfigurationTests
{
    [Fact]
    public void FirstRunSavesOnlyTheTestedValuesAsActiveProfileWithTheRememberedPasswordOutsideTheJson() => Ui.Run(() =>
    {
        // Without a saved configuration, showing the main form first opens ConfigurationForm,
        // which the handler below fills in and tests; the checks after it run once that form is
        // done.
        using var scenario = new Scenario(configured: false);
        using var dialogs = new Dialogs();
        dialogs.On<ConfigurationForm>(form =>
        {
            Assert.Contains(Ui.Descendants<Label>(form), label => label.Text == "Primera configuración");
            var erp = Ui.Field<StudioProfilePicker>(form, "_erpBox");
            // The ERP box is fixed to Sage 200 here, and Save stays disabled until a connection
            // test with the current values succeeds.
            Assert.Equal("Sage 200", erp.Text);
            Assert.False(erp.Enabled);
            var save = Ui.Button<StudioButton>(form, "Guardar");
            Assert.False(save.Enabled);

            var password = Ui.Field<TextBox>(form, "_sqlPasswordBox");
            // Login lector with password mala is refused by the database, so Save stays off; with
            // secreto the test connects and Save is enabled.
            Fill(form, "Central", scenario.Database.Settings("lector", "mala"), remember: true);
            Assert.StartsWith("No se puede conectar", TestConnection(form));
            Assert.False(save.Enabled);
            password.Text = "secreto";
            Assert.StartsWith("Conexión correcta con lector", TestConnection(form));
            Assert.True(save.Enabled);
            // Editing the password and then restoring the tested value still counts as a change:
            // Save turns off and the form asks for a new test.
            password.Text = "otra";
            password.Text = "secreto";
            Assert.False(save.Enabled);
            Assert.Equal("Hay cambios pendientes. Pruebe de nuevo la conexión antes de guardar.", Ui.Field<Label>(form, "_resultLabel").Text);

            // A value edited while the test runs is not the one tested, so Save refuses it.
            var test = Ui.Button<StudioButton>(form, "Probar conexión");
            test.PerformClick();
            password.Text = "mala";
            // The connection test runs in the background, so the edit lands before it ends;
            // WaitUntil waits for the button to come back before Save is clicked.
            Ui.WaitUntil(() => test.Enabled);
            save.PerformClick();
            Assert.Equal("Hay cambios pendientes. Pruebe de nuevo la conexión antes de guardar.", Ui.Field<Label>(form, "_resultLabel").Text);
            password.Text = "secreto";

            // A fresh successful test with secreto lets Save go through, which ends the first run.
            TestConnection(form);
            save.PerformClick();
        });
        var main = scenario.ShowMainForm();

        Assert.Empty(dialogs.Messages);
        // The remembered password must appear neither in informes.json nor as UTF-8 text in the
        // one .credential file found anywhere under the data folder.
        var json = File.ReadAllText(Path.Combine(scenario.Config.DataDirectory, "informes.json"));
        Assert.DoesNotContain("secreto", json);
        var credential = Assert.Single(Directory.GetFiles(scenario.Config.DataDirectory, "*.credential", SearchOption.AllDirectories));
        Assert.DoesNotContain("secreto", Encoding.UTF8.GetString(File.ReadAllBytes(credential)));
        // A new ConfigService over the same folder still gets secreto back, so the remembered
        // password is kept outside the JSON. The tested profile is the only profile and also the
        // active one.
        var saved = new ConfigService(scenario.Config.DataDirectory).LoadConfiguration();
        var profile = Assert.Single(saved.Perfiles);
        Assert.Equal(profile, saved.PerfilActivo);
        Assert.Equal(("Central", ErpProduct.Sage200, "lector", true, "secreto"),
            (profile.Nombre, profile.Erp, profile.Conexion.UsuarioSql, profile.Conexion.RecordarContrasenaSql, profile.Conexion.ContrasenaSql));
        // The main form then lists the four catalogue reports under the new profile.
        Assert.StartsWith("4 informes disponibles · Central", Ui.Field<Label>(main, "_statusLabel").Text);
    });

    [Fact]
    public void CancellingTheFirstRunLeavesTheBrowserEmpty() => Ui.Run(() =>
    {
        // Cancelling saves nothing: no local configuration exists afterwards, the browser shows 0
        // informes and the header picker holds no profile.
        using var scenario = new Scenario(configured: false);
        using var dialogs = new Dialogs();
        dialogs.On<ConfigurationForm>(form => Ui.Button<StudioButton>(form, "Cancelar").PerformClick());
        var main = scenario.ShowMainForm();

        Assert.Empty(dialogs.Messages);
        Assert.False(scenario.Config.HasLocalConfiguration);
        Assert.Equal("0 informes", Ui.Field<Label>(main, "_resultsLabel").Text);
        Assert.Equal(0, Ui.Field<StudioProfilePicker>(main, "_profileBox").Items.Count);
    });

    [Fact]
    public void ProfileManagerCreatesEditsActivatesAndDeletesProfilesOfTheLicensedErpSavingEachAtOnce() => Ui.Run(() =>
    {
        // A Sage 50 profile, Tienda, is written straight to the file. The manager's grid shows
        // only Central, yet every save below keeps Tienda in the file and in its place.
        using var scenario = new Scenario();
        var config = scenario.Config.LoadConfiguration();
        config.Perfiles.Add(new ConnectionProfile { Nombre = "Tienda", Erp = ErpProduct.Sage50, Conexion = scenario.Database.Settings() });
        scenario.Config.SaveConfiguration(config);
        using var dialogs = new Dialogs();
        var main = scenario.ShowMainForm();
        LauncherConfig Saved() => new ConfigService(scenario.Config.DataDirectory).LoadConfiguration();

        dialogs.On<ProfileManagerForm>(manager =>
        {
            // Answer Yes confirms any question the manager asks; here only the delete question
            // appears.
            dialogs.Answer = _ => DialogResult.Yes;
            var grid = Ui.Field<DataGridView>(manager, "_grid");
            Assert.Equal(["Central"], Names(grid));

            dialogs.On<ConfigurationForm>(form =>
            {
                Fill(form, "Almacén", scenario.Database.Settings());
                TestConnection(form);
                Ui.Button<StudioButton>(form, "Guardar").PerformClick();
            });
            // Nuevo saves Almacén at once, appended after Tienda, and makes it the active profile.
            Ui.Button<StudioButton>(manager, "Nuevo").PerformClick();
            Assert.Equal(["Almacén", "Central"], Names(grid));
            Assert.Equal(["Central", "Tienda", "Almacén"], Saved().Perfiles.Select(profile => profile.Nombre));
            Assert.Equal("Almacén", Saved().PerfilActivo!.Nombre);

            Select(grid, "Central");
            dialogs.On<ConfigurationForm>(form =>
            {
                Assert.Equal("Central", Ui.Field<TextBox>(form, "_profileNameBox").Text);
                Fill(form, "Oficina", scenario.Database.Settings());
                TestConnection(form);
                Ui.Button<StudioButton>(form, "Guardar").PerformClick();
            });
            // Editar renames Central to Oficina in place, at the first position, and leaves
            // Almacén active.
            Ui.Button<StudioButton>(manager, "Editar").PerformClick();
            Assert.Equal(["Oficina", "Tienda", "Almacén"], Saved().Perfiles.Select(profile => profile.Nombre));
            Assert.Equal("Almacén", Saved().PerfilActivo!.Nombre);

            Select(grid, "Oficina");
            // Usar perfil saves the selected row as the active profile at once.
            Ui.Button<StudioButton>(manager, "Usar perfil").PerformClick();
            Assert.Equal("Oficina", Saved().PerfilActivo!.Nombre);

            // Deleting the active Oficina, after its confirmation, hands the active profile to
            // Almacén. It does not go to Tienda, which comes first in the file but is a Sage 50
            // profile.
            Ui.Button<StudioButton>(manager, "Eliminar").PerformClick();
            Assert.Equal(["Eliminar perfil: ¿Quieres eliminar el perfil 'Oficina'?\n\nNo se modificará ninguna base de datos."], dialogs.Messages);
            Assert.Equal(["Tienda", "Almacén"], Saved().Perfiles.Select(profile => profile.Nombre));
            Assert.Equal("Almacén", Saved().PerfilActivo!.Nombre);
            Assert.Equal(["Almacén"], Names(grid));
            Ui.Button<StudioButton>(manager, "Cerrar").PerformClick();
        });
        ProfilesMenuItem(main).PerformClick();

        // No other message appeared after the manager closed, and the main form reloaded with
        // Almacén.
        Assert.Single(dialogs.Messages);
        Assert.Equal("Almacén", Saved().PerfilActivo!.Nombre);
        Assert.StartsWith("4 informes disponibles · Almacén", Ui.Field<Label>(main, "_statusLabel").Text);
    });

    [Fact]
    public void DeletingTheLastProfileIsRefused() => Ui.Run(() =>
    {
        using var scenario = new Scenario();
        using var dialogs = new Dialogs();
        var main = scenario.ShowMainForm();
        dialogs.On<ProfileManagerForm>(manager =>
        {
            // Although Answer would confirm, the only message is the refusal, so no confirmation
            // is asked for the last Sage 200 profile and the file keeps Central.
            dialogs.Answer = _ => DialogResult.Yes;
            Select(Ui.Field<DataGridView>(manager, "_grid"), "Central");
            Ui.Button<StudioButton>(manager, "Eliminar").PerformClick();
            Assert.Equal(["No se puede eliminar: Debe existir al menos un perfil de conexión."], dialogs.Messages);
            Ui.Button<StudioButton>(manager, "Cerrar").PerformClick();
        });
        ProfilesMenuItem(main).PerformClick();

        Assert.Equal("Central", Assert.Single(scenario.Config.LoadConfiguration().Perfiles).Nombre);
    });

    [Fact]
    public void HeaderProfilePickerSwitchesAndSavesTheActiveProfileAndReloadsTheBrowser() => Ui.Run(() =>
    {
        using var scenario = new Scenario();
        var config = scenario.Config.LoadConfiguration();
        config.Perfiles.Add(new ConnectionProfile { Nombre = "Norte", Erp = ErpProduct.Sage200, Conexion = scenario.Database.Settings("lector") });
        scenario.Config.SaveConfiguration(config);
        using var dialogs = new Dialogs();
        var main = scenario.ShowMainForm();
        var picker = Ui.Field<StudioProfilePicker>(main, "_profileBox");
        Assert.Equal("Central · Sage 200", picker.Text);

        // Choosing Norte in the header picker saves it as active without any message. It also
        // reloads the browser and hands the main form Norte's connection settings, with login
        // lector.
        picker.SelectedIndex = 1;

        Assert.Empty(dialogs.Messages);
        Assert.Equal("Norte · Sage 200", picker.Text);
        Assert.Equal("Norte", new ConfigService(scenario.Config.DataDirectory).LoadConfiguration().PerfilActivo!.Nombre);
        Assert.StartsWith("4 informes disponibles · Norte", Ui.Field<Label>(main, "_statusLabel").Text);
        Assert.Equal("lector", Ui.Field<DatabaseSettings>(main, "_databaseSettings").UsuarioSql);
    });

    [Fact]
    public void AppearanceRecoloursOpenWindowsAndIsRememberedAtTheNextStart() => Ui.Run(() =>
    {
        // StudioTheme keeps its mode in static state, so the test starts from Dark and the finally
        // block restores Dark for the tests that follow.
        StudioTheme.SetMode(AppearanceMode.Dark);
        try
        {
            using var scenario = new Scenario();
            using var dialogs = new Dialogs();
            var main = scenario.ShowMainForm();
            // The manager is shown as a separate open window, to check that a theme change reaches
            // windows other than the main form.
            var manager = new ProfileManagerForm(scenario.Config, scenario.Config.LoadConfiguration(), ErpProduct.Sage200);
            manager.Show();
            var darkCanvas = StudioTheme.Canvas;
            Assert.Equal(darkCanvas, main.BackColor);

            Ui.Field<ToolStripMenuItem>(main, "_lightAppearanceItem").PerformClick();

            var lightCanvas = StudioTheme.Canvas;
            Assert.NotEqual(darkCanvas, lightCanvas);
            Assert.Equal((lightCanvas, lightCanvas), (main.BackColor, manager.BackColor));
            Assert.True(Ui.Field<ToolStripMenuItem>(main, "_lightAppearanceItem").Checked);
            main.Dispose();

            // Disposing the main form and resetting the mode to Dark imitates a new start; the
            // next main form loads the saved Light preference and applies it.
            StudioTheme.SetMode(AppearanceMode.Dark);
            var next = scenario.ShowMainForm();
            Assert.Equal((AppearanceMode.Light, lightCanvas), (StudioTheme.Mode, next.BackColor));
            // Switching back to Dark from the new form recolours the still-open manager and saves
            // Dark as the preference.
            Ui.Field<ToolStripMenuItem>(next, "_darkAppearanceItem").PerformClick();
            Assert.Equal((darkCanvas, darkCanvas), (next.BackColor, manager.BackColor));
            Assert.Equal(AppearanceMode.Dark, new AppearancePreferencesService(scenario.Config.DataDirectory).Load());
            Assert.Empty(dialogs.Messages);
        }
        finally { StudioTheme.SetMode(AppearanceMode.Dark); }
    });

    [Fact]
    public void LoadingNormalisesLegacyFilesMissingIdsAndAnUnknownActiveProfile()
    {
        using var scenario = new Scenario(licensed: false, configured: false, catalog: false);
        LauncherConfig Load(string json)
        {
            Directory.CreateDirectory(scenario.Config.DataDirectory);
            File.WriteAllText(Path.Combine(scenario.Config.DataDirectory, "informes.json"), json);
            return scenario.Config.LoadConfiguration();
        }

        // A legacy single-profile file, with its keys in mixed case, becomes one profile with a
        // generated Id, and that profile is the active one.
        var legacy = Load("""{ "Erp": "Sage200", "conexion": { "SERVIDOR": "srv", "baseDatos": "SAGE" } }""");
        var single = Assert.Single(legacy.Perfiles);
        Assert.Equal((ErpProduct.Sage200, "srv", "SAGE"), (single.Erp, single.Conexion.Servidor, single.Conexion.BaseDatos));
        Assert.False(string.IsNullOrWhiteSpace(single.Id));
        Assert.Same(single, legacy.PerfilActivo);

        // Profiles without ids get distinct generated ones, and with no active id the first
        // profile, A, becomes active.
        var withoutIds = Load("""{ "perfiles": [ { "nombre": "A", "erp": "Sage200" }, { "nombre": "B", "erp": "Sage50" } ] }""");
        Assert.All(withoutIds.Perfiles, profile => Assert.False(string.IsNullOrWhiteSpace(profile.Id)));
        Assert.NotEqual(withoutIds.Perfiles[0].Id, withoutIds.Perfiles[1].Id);
        Assert.Equal("A", withoutIds.PerfilActivo!.Nombre);

        var unknownActive = Load("""
            { "erp": "Sage200", "perfilActivoId": "nadie", "perfiles": [
              { "id": "p1", "nombre": "A", "erp": "Sage50", "conexion": { "servidor": "s50" } },
              { "id": "p2", "nombre": "B", "erp": "Sage200" } ] }
            """);
        // An unknown active id falls back to the first profile, p1. The top-level Erp and Conexion
        // then follow that profile (Sage50, s50), not the file's own erp Sage200.
        Assert.Equal(("p1", ErpProduct.Sage50, "s50"), (unknownActive.PerfilActivoId, unknownActive.Erp, unknownActive.Conexion.Servidor));
    }

    [Fact]
    public void InstalledCatalogueThatNoLongerValidatesForTheProfileIsShownAsAnError() => Ui.Run(() =>
    {
        using var scenario = new Scenario(configured: false);
        var settings = scenario.Database.Settings();
        // Allowing only dbo.Familias makes the installed CLIENTEDEMO catalogue fail to load. The
        // main form shows that InvalidDataException's message after its prefix and lists no
        // report.
        settings.TablasPermitidas = ["dbo.Familias"];
        scenario.Configure(settings);
        using var dialogs = new Dialogs();
        var main = scenario.ShowMainForm();

        var error = Assert.Throws<InvalidDataException>(() => scenario.Config.Load(CatalogAccessMode.Licensed, "CLIENTEDEMO"));
        Assert.Equal(["No se puede cargar la configuración: " + error.Message], dialogs.Messages);
        Assert.Equal("0 informes", Ui.Field<Label>(main, "_resultsLabel").Text);
    });

    [Fact]
    public void SessionPasswordIsFoundAgainByTheSameServiceButNotPersisted()
    {
        using var scenario = new Scenario(licensed: false, catalog: false);
        var settings = scenario.Database.Settings("lector");
        scenario.Configure(settings);
        scenario.Config.SaveSqlCredential(settings, persist: true);
        var credentials = Path.GetDirectoryName(Assert.Single(Directory.GetFiles(scenario.Config.DataDirectory, "*.credential", SearchOption.AllDirectories)))!;

        // Saving with persist false keeps the new password in this ConfigService and empties the
        // credential folder. A new ConfigService over the same folder therefore gets an empty
        // password.
        settings.ContrasenaSql = "nueva";
        scenario.Config.SaveSqlCredential(settings, persist: false);

        Assert.Equal("nueva", scenario.Config.LoadConfiguration().PerfilActivo!.Conexion.ContrasenaSql);
        Assert.Empty(Directory.GetFiles(credentials));
        Assert.Equal(string.Empty, new ConfigService(scenario.Config.DataDirectory).LoadConfiguration().PerfilActivo!.Conexion.ContrasenaSql);
    }

    private static void Fill(ConfigurationForm form, string name, DatabaseSettings settings, bool remember = false)
    {
        Ui.Field<TextBox>(form, "_profileNameBox").Text = name;
        Ui.Field<TextBox>(form, "_serverBox").Text = settings.Servidor;
        Ui.Field<TextBox>(form, "_databaseBox").Text = settings.BaseDatos;
        // Index 0 of the authentication picker is Windows authentication, and index 1 is SQL
        // Server authentication.
        Ui.Field<StudioProfilePicker>(form, "_authenticationBox").SelectedIndex = settings.AutenticacionWindows ? 0 : 1;
        Ui.Field<TextBox>(form, "_sqlUserBox").Text = settings.UsuarioSql;
        Ui.Field<TextBox>(form, "_sqlPasswordBox").Text = settings.ContrasenaSql;
        Ui.Field<CheckBox>(form, "_rememberSqlPasswordBox").Checked = remember;
    }

    /// <summary>Clicks "Probar conexión" and returns the result once the button is enabled again.</summary>
    private static string TestConnection(ConfigurationForm form)
    {
        var button = Ui.Button<StudioButton>(form, "Probar conexión");
        button.PerformClick();
        Ui.WaitUntil(() => button.Enabled);
        return Ui.Field<Label>(form, "_resultLabel").Text;
    }

    /// <summary>
    /// Single throws if the settings menu has no item, or more than one, with this text.
    /// </summary>
    private static ToolStripMenuItem ProfilesMenuItem(MainForm main) =>
        Ui.Field<ContextMenuStrip>(main, "_settingsMenu").Items.OfType<ToolStripMenuItem>().Single(item => item.Text == "Perfiles y conexión");

    /// <summary>
    /// Column 1 of the grid holds the profile name.
    /// </summary>
    private static string[] Names(DataGridView grid) =>
        grid.Rows.Cast<DataGridViewRow>().Select(row => (string)row.Cells[1].Value).ToArray();

    private static void Select(DataGridView grid, string name)
    {
        // Clearing first leaves only the named row selected; Single throws if no row, or more than
        // one, carries that name.
        grid.ClearSelection();
        grid.Rows.Cast<DataGridViewRow>().Single(row => (string)row.Cells[1].Value == name).Selected = true;
    }
}
