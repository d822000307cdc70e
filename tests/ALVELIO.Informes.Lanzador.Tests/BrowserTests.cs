/*
 * Checks the main form's report browser and the grouping behind it. The first test drives the
 * form's private controls: category headings and cards, the search box and result count, the list
 * and card layouts, which outlast the form, and opening reports, which is refused outside the
 * licensed catalogue. The second test calls ReportBrowserPresentation.Group on hand-built
 * definitions and compares a flattened text of clients, categories and reports.
 */
using ALVELIO.Informes.Lanzador.Controls;
using ALVELIO.Informes.Lanzador.Models;
using ALVELIO.Informes.Lanzador.Services;
using ALVELIO.Informes.Lanzador.Tests.Support;

namespace ALVELIO.Informes.Lanzador.Tests;

public class BrowserTests
{
    [Fact]
    public void BrowserGroupsFiltersSwitchesLayoutAndOpensOnlyLicensedReports() => Ui.Run(() =>
    {
        using var scenario = new Scenario();
        using var dialogs = new Dialogs();
        var form = scenario.ShowMainForm();
        var panel = Ui.Field<FlowLayoutPanel>(form, "_cardsPanel");
        var results = Ui.Field<Label>(form, "_resultsLabel");
        var search = Ui.Field<TextBox>(form, "_searchBox");

        // Headings read category · customer code, and cards follow in heading order; the list
        // layout makes each card 40 pixels high.
        Assert.Equal(["Maestros · CLIENTEDEMO", "Ventas · CLIENTEDEMO"], Ui.Descendants<StudioCategoryHeading>(panel).Select(heading => heading.AccessibleName));
        Assert.Equal(["Artículos", "Ventas por cliente", "Ventas y existencias", "Gráfico de ventas"], Cards(panel).Select(card => card.AccessibleName));
        Assert.All(Cards(panel), card => Assert.Equal(40, card.Height));

        // Searching ventas keeps three of the four reports and drops the Maestros heading; with no
        // search the count reads only "4 informes".
        search.Text = "ventas";
        Assert.Equal("3 de 4 informes", results.Text);
        Assert.Equal(["Ventas · CLIENTEDEMO"], Ui.Descendants<StudioCategoryHeading>(panel).Select(heading => heading.AccessibleName));
        Assert.Equal(3, Cards(panel).Count());
        search.Text = "inexistente";
        Assert.Equal("0 de 4 informes", results.Text);
        Assert.Contains(Ui.Descendants<Label>(panel), label => label.Text == "No hay informes que coincidan con la búsqueda.");
        Assert.Empty(Cards(panel));
        search.Text = string.Empty;
        Assert.Equal("4 informes", results.Text);

        // Tarjetas makes the cards 150 pixels high, and a newly shown main form keeps that layout.
        Ui.Button<StudioButton>(form, "Tarjetas").PerformClick();
        Assert.All(Cards(panel), card => Assert.Equal(150, card.Height));
        form.Close();
        form = scenario.ShowMainForm();
        panel = Ui.Field<FlowLayoutPanel>(form, "_cardsPanel");
        Assert.Equal(4, Cards(panel).Count());
        Assert.All(Cards(panel), card => Assert.Equal(150, card.Height));
        Ui.Button<StudioButton>(form, "Lista").PerformClick();
        Assert.All(Cards(panel), card => Assert.Equal(40, card.Height));

        // Ui.Call invokes the card's OnClick with a left click, which opens the viewer as a form
        // owned by the main form; the test then waits for its status text while the rows load.
        Ui.Call(Cards(panel).First(), "OnClick", new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
        var viewer = Assert.Single(form.OwnedForms.OfType<ReportViewerForm>());
        Assert.Equal("ALVELIO · Artículos", viewer.Text);
        Ui.WaitUntil(() => Ui.Field<Label>(viewer, "_statusLabel").Text == "5 registros");

        // Two reports are opened: one taken from the scenario instead of the form's list, and one
        // listed report moved to customer code OTROCLIENTE. Each gives the licence refusal, and no
        // second viewer opens.
        var outsider = scenario.Report("articulos");
        var listed = Ui.Field<List<ReportDefinition>>(form, "_reports").Single(report => report.Id == "ventas-cliente");
        listed.CustomerCatalogCode = "OTROCLIENTE";
        Ui.Call(form, "OpenReport", outsider);
        Ui.Call(form, "OpenReport", listed);
        Assert.Equal(Enumerable.Repeat("No se puede abrir el informe: El informe no pertenece al catálogo autorizado por la licencia actual.", 2), dialogs.Messages);
        Assert.Single(form.OwnedForms.OfType<ReportViewerForm>());
    });

    [Fact]
    public void GroupingHidesInactiveReportsAndMatchesTheCatalogCodeOnlyWhole()
    {
        static ReportDefinition Report(string name, string category, int order, string code, ReportCatalogKind kind = ReportCatalogKind.Customer, bool active = true) =>
            new() { Nombre = name, Categoria = category, OrdenCategoria = order, CustomerCatalogCode = code, CatalogKind = kind, Activo = active };
        var reports = new[]
        {
            Report("Stock", "Almacén", 2, "ACME"),
            Report("Ventas diarias", "Ventas", 1, "ACME"),
            Report("Retirado", "Ventas", 1, "ACME", active: false),
            Report("Copia", "Luki · Ventas", 1, "F12DESARROLLO"),
            Report("Mensual", "Ventas", 1, "LUCKY"),
            Report("Borrador", "Pruebas", 1, "F12DESARROLLO"),
            Report("Saldos", "Tesorería", 1, "ZX9", ReportCatalogKind.General)
        };
        string Shape(string search) => string.Join(" / ", ReportBrowserPresentation.Group(reports, search)
            .Select(client => client.Name + ": " + string.Join(", ", client.Categories.Select(category => category.Name + "=" + string.Join("+", category.Reports.Select(report => report.Nombre))))));

        // Inactive Retirado is left out, categories follow OrdenCategoria (Ventas 1 before Almacén
        // 2), and the General catalogue's report goes under Generales, last.
        Assert.Equal("Desarrollo: Pruebas=Borrador / Lucky: Ventas=Copia+Mensual / ACME: Ventas=Ventas diarias, Almacén=Stock / Generales: Tesorería=Saldos", Shape(""));
        // The search is trimmed and case-insensitive and finds a catalogue code only whole: zx9
        // finds Saldos, while ZX finds nothing. An inactive report stays hidden even by name, and
        // almac matches the category Almacén.
        Assert.Equal("Generales: Tesorería=Saldos", Shape(" zx9 "));
        Assert.Equal("", Shape("ZX"));
        Assert.Equal("", Shape("Retirado"));
        Assert.Equal("ACME: Almacén=Stock", Shape("almac"));
    }

    private static IEnumerable<ReportCard> Cards(Control panel) => Ui.Descendants<ReportCard>(panel);
}
