using ALVELIO.Informes.Lanzador.Tests.Support;
namespace ALVELIO.Informes.Lanzador.Tests;
public class Smoke
{
    [Fact]
    public void Opens() => Ui.Run(() =>
    {
        using var scenario = new Scenario();
        using var dialogs = new Dialogs();
        var form = scenario.ShowMainForm();
        var status = Ui.Field<Label>(form, "_statusLabel").Text;
        var results = Ui.Field<Label>(form, "_resultsLabel").Text;
        Assert.True(dialogs.Messages.Count == 0, string.Join("\n", dialogs.Messages));
        Assert.Contains("4 informes disponibles", status);
        Assert.Equal("4 informes", results);
    });
}
