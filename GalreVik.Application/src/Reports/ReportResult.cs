/*
 * Describes a report as typed columns plus preformatted rows, and builds a totals row by adding up
 * the numeric cells of the columns flagged for summing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalreVik.Application.Reports;

/// <summary>Columna del informe. Key es la clave de la traducción (cabecera); Kind fija el estilo/formato en el Excel.</summary>
public sealed record ReportColumn(
    string Key,
    ColumnKind Kind,
    bool Sum = false);

/// <summary>Resultado genérico de un informe: cabeceras, filas ya formateadas y la información compartida (fechas) para la cabecera común del Excel/PDF.</summary>
public sealed class ReportResult
{
    public string TitleKey { get; init; } = "";
    public DateOnly From { get; init; }
    public DateOnly To { get; init; }
    public List<ReportColumn> Columns { get; } = new();
    public List<object?[]> Rows { get; } = new();

    /// <summary>Índices en Rows (no en Columns) de las dos columnas que alimentan el gráfico.</summary>
    public (int CountIndex, int RateIndex)? Chart { get; init; }

    /// <summary>Fila de totales para Excel y PDF: las columnas con Sum suman sus valores numéricos; el resto queda vacío.</summary>
    public object?[] Totals()
    {
        // Unsummed columns keep null, so the totals row lines up with Columns.
        var total = new object?[Columns.Count];
        for (int i = 0; i < Columns.Count; i++)
            if (Columns[i].Sum)
                total[i] = Rows.Sum(r => r[i] switch { decimal d => d, int n => n, _ => 0m });
        return total;
    }

    /// <summary>
    /// True only when at least one column has Sum set.
    /// </summary>
    public bool HasTotals => Columns.Any(c => c.Sum);
}
