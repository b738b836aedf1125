/*
 * Binds a settings form to one workspace document. The constructor copies the workspace's name,
 * key mode, locale, minimum group size and person sets into observable properties. After that,
 * every edit calls Save, either through a generated property-changed hook or through a row's
 * callback, and Save rebuilds the whole workspace record with `with` and passes it to the
 * document's Update. Person-set rows are separate observable objects that validate themselves into
 * PersonSet values. Key status text is worked out asynchronously from the masking-key environment
 * variable and the secret store.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garsato.Core.Anonymization;
using Garsato.Core.Schema;
using Garsato.Core.Workspaces;
using Garsato.Desktop.Services;
using Garsato.Storage;
using Garsato.Storage.Secrets;

namespace Garsato.Desktop.ViewModels;

/// <summary>Edits the settings of one workspace document. All changes are written back into the document.</summary>
public sealed partial class WorkspaceSettingsViewModel : ObservableObject
{
    private readonly WorkspaceDocument _document;
    private readonly MainWindowViewModel _shell;
    /// <summary>
    /// True only while the constructor assigns properties; the generated change hooks fire then
    /// too, and Save returns early so the document is not rewritten from half-loaded values.
    /// </summary>
    private readonly bool _loading;

    public WorkspaceSettingsViewModel(WorkspaceDocument document, MainWindowViewModel shell)
    {
        _document = document;
        _shell = shell;

        _loading = true;
        Name = document.Workspace.Name;
        KeyMode = document.Workspace.KeyMode;
        Locale = document.Workspace.Locale;
        MinGroupSize = document.Workspace.MinGroupSize;
        // The current size is added to the fixed choices so the picker can show it: a stored 7
        // gives 2, 3, 5, 7, 10, 20, while a stored 5 appears once after Distinct.
        var sizes = new List<int> { 2, 3, 5, 10, 20, MinGroupSize };
        MinGroupSizes = [.. sizes.Distinct().Order()];
        foreach (var set in document.Workspace.PersonSets)
        {
            // Each row gets Save as its change callback, so an edit inside a row rewrites the
            // whole workspace.
            PersonSets.Add(new PersonSetRow(set, Save));
        }
        _loading = false;

        // Not awaited, because a constructor cannot await; KeyStatus is filled in when the lookup
        // finishes.
        _ = RefreshKeyStatusAsync();
    }

    public IReadOnlyList<KeyMode> KeyModes { get; } = Enum.GetValues<KeyMode>();

    public IReadOnlyList<string> Locales { get; } = ["bs", "hr", "sr", "en", "de"];

    public IReadOnlyList<int> MinGroupSizes { get; }

    /// <summary>
    /// Sorted by each profile's Order value and rebuilt on every read.
    /// </summary>
    public IReadOnlyList<string> ProfilePaths =>
        [.. _document.Workspace.Profiles.OrderBy(p => p.Order).Select(p => p.Path)];

    public ObservableCollection<PersonSetRow> PersonSets { get; } = [];

    [ObservableProperty] private string name = "";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(KeyModeText))]
    [NotifyPropertyChangedFor(nameof(IsStored))]
    private KeyMode keyMode;

    [ObservableProperty] private string locale = "";

    [ObservableProperty] private string? keyStatus;

    [ObservableProperty] private int minGroupSize;

    public bool IsStored => KeyMode == KeyMode.Stored;

    public string KeyModeText => KeyMode == KeyMode.Stored
        ? "Pseudonymization: the masking key is kept in secure storage (or GARSATO_MASKING_KEY). The same person gets the same fake identity on every refresh – anyone with the key and the originals could link them, so treat the result as personal data."
        : "Anonymization: a random masking key per run, never stored. The same person gets a different fake identity on every refresh; the result cannot be reversed.";

    partial void OnNameChanged(string value) => Save();

    partial void OnKeyModeChanged(KeyMode value)
    {
        Save();
        // The status depends on the mode: it is cleared for random keys and looked up again for
        // Stored.
        _ = RefreshKeyStatusAsync();
    }

    partial void OnLocaleChanged(string value) => Save();

    partial void OnMinGroupSizeChanged(int value) => Save();

    [RelayCommand]
    private void AddPersonSet()
    {
        // The first set is named "employees" and later ones take the next count, so with two rows
        // the new one is "persons3".
        var name = PersonSets.Count == 0 ? "employees" : $"persons{PersonSets.Count + 1}";
        // Empty when the workspace has no profiles; such a row fails validation in ToPersonSet and
        // is left out of the saved sets until a profile is chosen.
        var profile = ProfilePaths.FirstOrDefault() ?? "";
        PersonSets.Add(new PersonSetRow(
            new PersonSet(name, new IdentitySource(profile, TableName.Parse("dbo.Worker"), "PersonalNumber")),
            Save));
        Save();
    }

    [RelayCommand]
    private void RemovePersonSet(PersonSetRow? row)
    {
        // Remove returns false for a row that is not in the list, and no save happens then.
        if (row is not null && PersonSets.Remove(row))
        {
            Save();
        }
    }

    [RelayCommand]
    private async Task GenerateKeyAsync()
    {
        // Replacing a stored key would give every person a new masked identity, so an existing one is never overwritten.
        var id = _document.IndexId;
        // The secret's key name is built from IndexId, so without one there is nothing to look up
        // or store under.
        if (id is null)
        {
            KeyStatus = "Save the workspace first.";
            return;
        }

        var key = SecretKeys.WorkspaceMaskingKey(id);
        if (await _shell.Services.Secrets.GetAsync(key) is not null)
        {
            KeyStatus = "A masking key is already stored. Replacing it would give every person a new identity, so remove it in secure storage first if that is intended.";
            return;
        }

        try
        {
            // The new key is stored as Base64 text; on success the status is refreshed below.
            await _shell.Services.Secrets.SetAsync(key, MaskingKey.Generate().ToBase64());
        }
        catch (SecretStoreUnavailableException ex)
        {
            // Without an OS secret store the key can only come from GARSATO_MASKING_KEY.
            KeyStatus = ex.Message;
            return;
        }

        await RefreshKeyStatusAsync();
    }

    private void Save()
    {
        if (_loading)
        {
            return;
        }
        // Rows that fail validation return null and OfType drops them, so an invalid row is absent
        // from the document while its Error shows in the form.
        var sets = PersonSets.Select(r => r.ToPersonSet()).OfType<PersonSet>().ToList();
        // A blank name keeps the previous name, and a size of zero or less is saved as 5.
        _document.Update(w => w with
        {
            Name = string.IsNullOrWhiteSpace(Name) ? w.Name : Name.Trim(),
            KeyMode = KeyMode,
            Locale = Locale,
            MinGroupSize = MinGroupSize > 0 ? MinGroupSize : 5,
            PersonSets = sets,
        });
    }

    private async Task RefreshKeyStatusAsync()
    {
        if (!IsStored)
        {
            KeyStatus = null;
            return;
        }
        // A non-empty environment variable takes precedence, so the store is not queried at all.
        if (Environment.GetEnvironmentVariable(EnvironmentVariables.MaskingKey) is { Length: > 0 })
        {
            KeyStatus = "GARSATO_MASKING_KEY is set and is used instead of secure storage.";
            return;
        }
        var id = _document.IndexId;
        // Without an IndexId the key counts as not stored, and the store is not queried.
        var stored = id is not null && await _shell.Services.Secrets.GetAsync(SecretKeys.WorkspaceMaskingKey(id)) is not null;
        KeyStatus = stored
            ? "A masking key is stored in secure storage."
            : "No masking key stored yet. Generate one before the first dry run.";
    }
}

/// <summary>One identity set of a workspace and its column mapping.</summary>
public sealed partial class PersonSetRow : ObservableObject
{
    private readonly Action _changed;
    /// <summary>
    /// Suppresses the change callback while the constructor fills the properties, so loading a row
    /// does not trigger a save.
    /// </summary>
    private readonly bool _loading;

    public PersonSetRow(PersonSet set, Action changed)
    {
        _changed = changed;
        _loading = true;
        Name = set.Name;
        Profile = set.IdentitySource.Profile;
        Table = set.IdentitySource.Table.ToString();
        KeyColumn = set.IdentitySource.KeyColumn;
        // Optional columns show as empty strings in the form and are turned back into null by
        // ToPersonSet.
        GenderColumn = set.IdentitySource.GenderColumn ?? "";
        BirthDateColumn = set.IdentitySource.BirthDateColumn ?? "";
        _loading = false;
    }

    [ObservableProperty] private string name = "";
    private string profile = "";

    /// <summary>The identity source profile. Its combo box loses its items when the view is taken
    /// down and writes null: that is no choice.</summary>
    public string Profile
    {
        get => profile;
        set
        {
            // A null value leaves the profile unchanged and raises no notification, so no save
            // follows. SetProperty also skips notification when the value is equal to the current
            // one.
            if (value is not null)
                SetProperty(ref profile, value);
        }
    }

    [ObservableProperty] private string table = "";
    [ObservableProperty] private string keyColumn = "";
    [ObservableProperty] private string genderColumn = "";
    [ObservableProperty] private string birthDateColumn = "";

    /// <summary>Why the set could not be validated, or <c>null</c>.</summary>
    [ObservableProperty] private string? error;

    /// <summary>The validated set, or <c>null</c> with <c>Error</c> set.</summary>
    public PersonSet? ToPersonSet()
    {
        if (string.IsNullOrWhiteSpace(Name) || string.IsNullOrWhiteSpace(Profile) || string.IsNullOrWhiteSpace(KeyColumn))
        {
            Error = "Name, profile, table and key column are required.";
            return null;
        }
        TableName table;
        try
        {
            // Only FormatException is caught, so which table texts are accepted is decided by
            // TableName.Parse.
            table = TableName.Parse(Table.Trim());
        }
        catch (FormatException)
        {
            Error = "Table must be schema.table, e.g. dbo.Worker.";
            return null;
        }
        // Cleared on success. Error is excluded from the change callback, so setting it here
        // during Save does not start another save.
        Error = null;
        return new PersonSet(Name.Trim(), new IdentitySource(
            Profile,
            table,
            KeyColumn.Trim(),
            string.IsNullOrWhiteSpace(GenderColumn) ? null : GenderColumn.Trim(),
            string.IsNullOrWhiteSpace(BirthDateColumn) ? null : BirthDateColumn.Trim()));
    }

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // ToPersonSet sets Error while Save is running; if Error changes notified the callback,
        // Save would be called again from inside Save.
        if (!_loading && e.PropertyName != nameof(Error))
        {
            _changed();
        }
    }
}
