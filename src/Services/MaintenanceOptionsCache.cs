/*
 * Caches the option list of each filter, keyed by the filter's parameter name without regard to
 * case. An entry counts as valid only while its signature still matches, and the signature is a
 * JSON rendering of the options query, the value and text fields, and the current values of every
 * report parameter whose name appears in the query. When a value the query depends on changes,
 * TryGet misses, and the caller has to load the options again and call Set.
 */
using System.Text.Json;
using ALVELIO.Informes.Lanzador.Controls;
using ALVELIO.Informes.Lanzador.Models;

namespace ALVELIO.Informes.Lanzador.Services;

internal sealed class MaintenanceOptionsCache
{
	private readonly Dictionary<string, Entry> _entries = new(StringComparer.OrdinalIgnoreCase);

	internal bool TryGet(
		ReportDefinition report,
		ReportFilterDefinition filter,
		IReadOnlyDictionary<string, object?> values,
		out IReadOnlyList<MaintenanceOption> options)
	{
		if (_entries.TryGetValue(filter.Parametro, out Entry? entry)
			&& entry.Signature == Signature(report, filter, values))
		{
			options = entry.Options;
			return true;
		}

		options = Array.Empty<MaintenanceOption>();
		return false;
	}

	internal void Set(
		ReportDefinition report,
		ReportFilterDefinition filter,
		IReadOnlyDictionary<string, object?> values,
		IReadOnlyList<MaintenanceOption> options)
	{
		// Each parameter holds one entry, which Set replaces; ToArray stores a copy of the
		// caller's list.
		_entries[filter.Parametro] = new Entry(
			Signature(report, filter, values), options.ToArray());
	}

	internal void Clear() => _entries.Clear();

	private static string Signature(
		ReportDefinition report,
		ReportFilterDefinition filter,
		IReadOnlyDictionary<string, object?> values)
	{
		string sql = filter.Opciones?.Consulta ?? string.Empty;
		// Dependencies are found by a plain substring match, so a parameter named "@Ej" also
		// matches "@Ejercicio" in the query, and the filter's own parameter counts if its name
		// appears there.
		var dependencies = report.Filtros
			.Where(parameter => sql.Contains(parameter.Parametro, StringComparison.OrdinalIgnoreCase))
			.Select(parameter => new
			{
				parameter.Parametro,
				Value = values.GetValueOrDefault(parameter.Parametro)
			})
			.ToArray();
		return JsonSerializer.Serialize(new
		{
			Sql = sql,
			Value = filter.Opciones?.CampoValor,
			Text = filter.Opciones?.CampoTexto,
			Dependencies = dependencies
		});
	}

	private sealed record Entry(
		string Signature,
		IReadOnlyList<MaintenanceOption> Options);
}
