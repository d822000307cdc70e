namespace ALVELIO.Informes.Lanzador.Controls;

/// <summary>
/// One choice of a maintenance filter: the value bound to the query and the text shown.
/// </summary>
public sealed record MaintenanceOption(string Value, string Text)
{
    public override string ToString() => Text;
}
