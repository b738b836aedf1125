/*
 * Edits the person source, batch size, trigger flag and text references of one profile, and writes
 * each change back through ProfileDocument.Update. The constructor copies the profile into the
 * bindable properties and rows. After that, a change to any watched property, an edit to any row,
 * or a row removal calls Save. Save rebuilds all three profile parts from the current values.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garsato.Core.Profiles;
using Garsato.Core.Schema;
using Garsato.Desktop.Services;

namespace Garsato.Desktop.ViewModels;

/// <summary>
/// The profile's persons and references: the person set with its anchor table and business key,
/// the text references, and the batch size and trigger handling of a run. Every edit is kept in
/// the profile file.
/// </summary>
public sealed partial class ProfilePersonsViewModel : ObservableObject
{
    private readonly ProfileDocument _document;
    /// <summary>
    /// Set only while the constructor runs, so that filling the properties from the profile does
    /// not trigger Save and write the profile straight back.
    /// </summary>
    private readonly bool _loading;

    public ProfilePersonsViewModel(ProfileDocument document, WorkspaceDocument? workspace)
    {
        _document = document;
        _loading = true;
        var profile = document.Profile;
        var source = profile.PersonSource;
        HasPersons = source is not null;
        // A new person set takes the name of the workspace's first one, so profiles of one
        // workspace share it.
        PersonSetName = source?.PersonSet ?? workspace?.Workspace?.PersonSets.FirstOrDefault()?.Name ?? "Persons";
        PersonTable = source?.AnchorTable.ToString();
        PersonKeyColumn = source?.KeyColumn;
        // Formatted in the invariant culture so that Save's invariant parse reads the text back.
        BatchSize = profile.Settings.BatchSize.ToString(CultureInfo.InvariantCulture);
        DisableTriggers = profile.Settings.DisableTriggers;
        foreach (var reference in profile.TextReferences)
        {
            // Columns are shown as one comma-separated text, which Save splits again; going
            // through Add hooks the row's edits.
            Add(new TextReferenceRow { Table = reference.Table, Columns = string.Join(", ", reference.Columns), MapsFrom = reference.MapsFrom });
        }
        _loading = false;
    }

    public string Title => "Persons & references · " + _document.FileName;

    public string PersonKeyLabel => "The person set that rows here belong to, and the column holding each person's key.";

    public IReadOnlyList<string> PersonTables => [.. _document.Schema.Tables.Select(t => t.Name.ToString())];

    /// <summary>
    /// Recomputed on every read, and empty when no table is chosen or the chosen name is not in the
    /// schema; PersonTable's change notification refreshes it.
    /// </summary>
    public IReadOnlyList<string> PersonKeyColumns =>
        PersonTable is not null && _document.Schema.FindTable(TableName.Parse(PersonTable)) is { } table
            ? [.. table.Columns.Select(c => c.Name)]
            : [];

    public ObservableCollection<TextReferenceRow> TextReferences { get; } = [];

    [ObservableProperty] public partial bool HasPersons { get; set; }

    [ObservableProperty] public partial string PersonSetName { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(PersonKeyColumns))]
    public partial string? PersonTable { get; set; }

    [ObservableProperty] public partial string? PersonKeyColumn { get; set; }

    [ObservableProperty] public partial string BatchSize { get; set; }

    [ObservableProperty] public partial bool DisableTriggers { get; set; }

    [RelayCommand]
    private void AddTextReference()
    {
        Add(new TextReferenceRow());
    }

    [RelayCommand]
    private void RemoveTextReference(TextReferenceRow? row)
    {
        // Saves only when the row really was in the list.
        if (row is not null && TextReferences.Remove(row))
        {
            Save();
        }
    }

    private void Add(TextReferenceRow row)
    {
        // Subscribing here means any later edit to one of the row's fields saves the profile.
        row.PropertyChanged += OnRowChanged;
        TextReferences.Add(row);
    }

    private void OnRowChanged(object? sender, PropertyChangedEventArgs e) => Save();

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // Only these six properties save; derived notifications such as PersonKeyColumns do not.
        if (e.PropertyName is nameof(HasPersons) or nameof(PersonSetName) or nameof(PersonTable)
            or nameof(PersonKeyColumn) or nameof(BatchSize) or nameof(DisableTriggers))
        {
            Save();
        }
    }

    /// <summary>Writes what is complete; a half-filled person source or reference is left out until it is whole.</summary>
    private void Save()
    {
        if (_loading)
        {
            return;
        }

        // HasPersons and all three values are needed, otherwise null is written, which removes the
        // source; for example, a chosen table with no key column clears it.
        PersonSource? source = HasPersons && !string.IsNullOrWhiteSpace(PersonSetName) && PersonTable is not null
            && !string.IsNullOrWhiteSpace(PersonKeyColumn)
            ? new PersonSource(PersonSetName.Trim(), TableName.Parse(PersonTable), PersonKeyColumn)
            : null;
        // NumberStyles.None accepts plain digits only, so "1,000", "-5" and " 50" fail; a failed
        // or zero value keeps the old batch size, while the trigger flag is still written.
        var settings = int.TryParse(BatchSize, NumberStyles.None, CultureInfo.InvariantCulture, out var batch) && batch > 0
            ? _document.Profile.Settings with { BatchSize = batch, DisableTriggers = DisableTriggers }
            : _document.Profile.Settings with { DisableTriggers = DisableTriggers };
        // Rows missing any field are skipped; for example, Columns " A, ,B " becomes [A, B],
        // because empty entries are removed and the rest are trimmed.
        List<TextReference> references = [.. TextReferences
            .Where(r => !string.IsNullOrWhiteSpace(r.Table) && !string.IsNullOrWhiteSpace(r.Columns) && !string.IsNullOrWhiteSpace(r.MapsFrom))
            .Select(r => new TextReference(r.Table.Trim(),
                [.. r.Columns.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)], r.MapsFrom.Trim()))];

        // The three parts are always replaced together, from the whole current state.
        _document.Update(p => p with { PersonSource = source, Settings = settings, TextReferences = references });
    }
}
