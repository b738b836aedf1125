/*
 * Immutable records nest a dry-run preview: a database section holds table sections, each holding
 * column sections with sample values and an optional note.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.Generic;
using Garsato.Desktop.Services;

namespace Garsato.Desktop.ViewModels;

public sealed record DryRunDatabaseSection(
    string Title,
    IReadOnlyList<DryRunTableSection> Tables);

public sealed record DryRunTableSection(
    string Table,
    string Action,
    string Rows,
    IReadOnlyList<DryRunColumnSection> Columns);

public sealed record DryRunColumnSection(
    string Column,
    string Rule,
    IReadOnlyList<PreviewValue> Samples,
    string? Note = null)
{
    /// <summary>
    /// True whenever Note is non-null, so an empty string still counts as a note.
    /// </summary>
    public bool HasNote => Note is not null;
}
