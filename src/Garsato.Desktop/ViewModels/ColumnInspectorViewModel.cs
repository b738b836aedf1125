/*
 * Backs the side panel for one column of a table. It loads the column's encryption settings and
 * quasi-identifier marking from the row and the profile document, then writes later edits back
 * through the row and ColumnEditing.Update. Key, salt and fixed IV values go into settings under
 * the key name, with ".salt" and ".iv" suffixes, and a status line reports which of them are
 * stored. Commands remember the rule for the column name, apply or clear it across tables with
 * that name, and fill a masked preview.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garsato.Core.Profiles;
using Garsato.Core.Risk;
using Garsato.Desktop.Services;
using Garsato.Desktop.ViewModels.Explorer;
using Garsato.Storage.Settings;

namespace Garsato.Desktop.ViewModels;

/// <summary>Side panel for one column: encryption settings, a masked preview, and shortcuts.</summary>
public sealed partial class ColumnInspectorViewModel : ObservableObject
{
    private readonly TableNodeViewModel _table;
    private readonly ProfileDocument _document;
    private readonly IFileDialogs _dialogs;
    /// <summary>
    /// True only while the constructor assigns the initial values; SaveEncryption and
    /// OnQuasiIdentifierChanged check it so loading writes nothing back.
    /// </summary>
    private readonly bool _loading;

    public ColumnInspectorViewModel(ColumnRuleRowViewModel row, TableNodeViewModel table,
        ProfileDocument document, IFileDialogs dialogs)
    {
        Row = row;
        _table = table;
        _document = document;
        _dialogs = dialogs;

        // Must be set before the assignments below, because each one runs its generated change
        // handler. Without it, setting IsEncrypted first would save an encryption built from the
        // still-default mode, IV and format.
        _loading = true;
        var encryption = row.Encryption;
        IsEncrypted = encryption != null;
        // With no stored encryption, the default key name comes from database and column,
        // lowercased: database "Shop" and column "Email" give "shop-email-key". OnKeyNameChanged
        // does not check _loading, so this assignment also starts a key status refresh.
        KeyName = encryption?.Key ?? (table.DatabaseNode.Name + "-" + row.Name + "-key").ToLowerInvariant();
        Mode = encryption?.Mode ?? default;
        Iv = encryption?.Iv ?? default;
        CipherEncoding = encryption?.Encoding ?? default;
        Plaintext = encryption?.Plaintext ?? default;
        KeyFormat = encryption?.KeyFormat ?? default;
        Salted = encryption?.Salted ?? false;

        var hint = QuasiIdentifiers.Hint(row.Name);
        QuasiIdentifierChoices =
        [
            new QuasiIdentifierChoice(null, hint == null ? "Auto – not recognized as one" : $"Auto – looks like a {hint}"),
            new QuasiIdentifierChoice(true, "Yes – count it in the residual-risk check"),
            new QuasiIdentifierChoice(false, "No – ignore it"),
        ];
        // This is null when the table or column has no profile entry or no explicit marking. Null
        // matches the Auto choice, so First always finds one of the three values.
        var marked = document.Profile.FindTable(table.Table.Name)?.FindColumn(row.Name)?.QuasiIdentifier;
        QuasiIdentifier = QuasiIdentifierChoices.First(c => c.Value == marked);
        _loading = false;

        // Both counts are computed once here. SameNameCount is never updated; ClearCount is reset
        // by the apply and clear commands.
        SameNameCount = document.TablesWithColumn(row.Name, table.Table.Name).Count;
        ClearCount = document.TablesChangingColumn(row.Name).Count;
        // The remembered-rule properties and the note depend on the row's IsChecked, IsLocked and
        // CurrentRule, so any row change raises them again.
        row.PropertyChanged += (_, _) =>
        {
            OnRememberChanged();
            OnPropertyChanged(nameof(QuasiIdentifierNote));
        };

        // Started without awaiting; failures from the settings store are not observed here.
        _ = RefreshKeyStatusAsync();
    }

    public ColumnRuleRowViewModel Row { get; }
    public IReadOnlyList<QuasiIdentifierChoice> QuasiIdentifierChoices { get; }

    // --- remembered rules (profile name rules) ---
    private RuleDefinition? RememberedRule => _document.Profile.FindColumnNameRule(Row.Name)?.Rule;
    public bool CanRemember => Row.IsChecked && !Row.IsLocked;
    public string RememberText => $"Remember for new '{Row.Name}' columns";

    public bool IsRemembered
    {
        get => RememberedRule != null;
        set
        {
            if (value != IsRemembered)
            {
                // Turning it on stores the row's current rule under the column name. Turning it
                // off, or turning it on while CanRemember is false, passes null instead of a rule.
                _document.Update(p => p.WithColumnNameRule(Row.Name, value && CanRemember ? Row.CurrentRule : null));
                OnRememberChanged();
            }
        }
    }

    /// <summary>
    /// True only when a rule is remembered and it compares unequal to the row's current rule.
    /// </summary>
    public bool RememberedDiffers => CanRemember && RememberedRule is { } r && r != Row.CurrentRule;

    public string RememberedText
    {
        get
        {
            var rule = RememberedRule;
            if (rule == null) return "";
            var suffix = RememberedDiffers ? ", not the rule set here" : "";
            // The text reads, for example, "New 'email' columns get X, not the rule set here."
            // when the remembered rule type X differs from the rule on this row.
            return $"New '{Row.Name}' columns get {rule.Type}{suffix}.";
        }
    }

    [RelayCommand]
    private void RememberThisRule()
    {
        // Unlike the IsRemembered setter, which acts only when the flag flips, this always
        // overwrites, so it can replace a remembered rule that differs.
        if (!CanRemember) return;
        _document.Update(p => p.WithColumnNameRule(Row.Name, Row.CurrentRule));
        OnRememberChanged();
    }

    /// <summary>
    /// None of these are backing-field properties, so each change that can affect them has to raise
    /// them by hand.
    /// </summary>
    private void OnRememberChanged()
    {
        OnPropertyChanged(nameof(CanRemember));
        OnPropertyChanged(nameof(IsRemembered));
        OnPropertyChanged(nameof(RememberedDiffers));
        OnPropertyChanged(nameof(RememberedText));
    }

    // --- apply to all with this name ---
    public int SameNameCount { get; }
    public bool CanApplyToAll => SameNameCount > 0 && Row.CanToggle;
    public string ApplyToAllText => $"Apply to {Tables(SameNameCount)} with '{Row.Name}'";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanClear), nameof(ClearText))]
    public partial int ClearCount { get; private set; }
    /// <summary>
    /// SameNameCount must also be above zero, so Clear stays disabled when no other table has the
    /// column, even if this table has a rule.
    /// </summary>
    public bool CanClear => SameNameCount > 0 && ClearCount > 0;
    public string ClearText => $"Clear '{Row.Name}' in all tables ({ClearCount})";

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(QuasiIdentifierNote))]
    private QuasiIdentifierChoice quasiIdentifier = null!;

    /// <summary>
    /// A Value of null stores the Auto choice; true and false store an explicit marking.
    /// </summary>
    partial void OnQuasiIdentifierChanged(QuasiIdentifierChoice value)
    {
        if (!_loading)
            ColumnEditing.Update(_document, _table.Table, Row.Name, c => c with { QuasiIdentifier = value.Value });
    }

    public string QuasiIdentifierNote
    {
        get
        {
            // An explicit Yes or No wins. Auto counts the column only when QuasiIdentifiers.Hint
            // recognises the name.
            var quasiIdentifier = QuasiIdentifier.Value ?? QuasiIdentifiers.Hint(Row.Name) != null;
            if (!quasiIdentifier)
                return "Not part of the residual-risk check.";
            // A rule that IsMeasured rejects means the column is listed but not counted.
            if (!QuasiIdentifiers.IsMeasured(Row.CurrentRule))
                return "Its rule replaces the values, so the residual-risk check lists it but does not count it.";
            return "After the run, the compliance report counts how many rows share this value together with the table's other quasi-identifiers.";
        }
    }

    public string Title => _table.Name + "." + Row.Name;

    public IReadOnlyList<AesMode> Modes { get; } = Enum.GetValues<AesMode>();
    public IReadOnlyList<IvPlacement> IvPlacements { get; } = Enum.GetValues<IvPlacement>();
    public IReadOnlyList<CipherEncoding> Encodings { get; } = Enum.GetValues<CipherEncoding>();
    public IReadOnlyList<PlaintextFormat> PlaintextFormats { get; } = Enum.GetValues<PlaintextFormat>();
    public IReadOnlyList<KeyFormat> KeyFormats { get; } = Enum.GetValues<KeyFormat>();

    public ObservableCollection<PreviewColumn> Preview { get; } = [];

    // --- encryption settings ---
    [ObservableProperty] private bool isEncrypted;
    [ObservableProperty] private string keyName = "";
    [ObservableProperty] private string saltValue = "";
    [ObservableProperty] private string keyValue = "";
    [ObservableProperty] private string fixedIvValue = "";
    [ObservableProperty] private string? keyStatus;
    [ObservableProperty] private string? statusText;
    [ObservableProperty] private bool isBusy;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(UsesIv), nameof(UsesFixedIv))]
    private AesMode mode;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(UsesFixedIv))]
    private IvPlacement iv;

    [ObservableProperty] private CipherEncoding cipherEncoding;
    [ObservableProperty] private PlaintextFormat plaintext;
    [ObservableProperty] private bool salted;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(KeyPlaceholder))]
    private KeyFormat keyFormat;

    /// <summary>
    /// ECB takes no IV, so the IV options are hidden. A fixed IV value is asked for only when the
    /// mode uses an IV and the placement is Fixed.
    /// </summary>
    public bool UsesIv => Mode != AesMode.Ecb;
    public bool UsesFixedIv => UsesIv && Iv == IvPlacement.Fixed;
    public string KeyPlaceholder => KeyFormat == KeyFormat.Base64
        ? "AES key (Base64) – stored in OS secure storage"
        : "AES key (text, 16/24/32 characters) – stored in OS secure storage";

    partial void OnIsEncryptedChanged(bool value) => SaveEncryption();
    /// <summary>
    /// The key name, mode, IV placement and salt decide what the status line reports, so these
    /// handlers also refresh it.
    /// </summary>
    partial void OnKeyNameChanged(string value) { SaveEncryption(); _ = RefreshKeyStatusAsync(); }
    partial void OnModeChanged(AesMode value) { SaveEncryption(); _ = RefreshKeyStatusAsync(); }
    partial void OnIvChanged(IvPlacement value) { SaveEncryption(); _ = RefreshKeyStatusAsync(); }
    partial void OnCipherEncodingChanged(CipherEncoding value) => SaveEncryption();
    partial void OnPlaintextChanged(PlaintextFormat value) => SaveEncryption();
    partial void OnKeyFormatChanged(KeyFormat value) => SaveEncryption();
    partial void OnSaltedChanged(bool value) { SaveEncryption(); _ = RefreshKeyStatusAsync(); }

    /// <summary>
    /// The row and the document are both updated, so the grid and the profile stay in step. If
    /// encryption is off or the key name is blank, null is written and the column's encryption is
    /// removed; the key name is trimmed.
    /// </summary>
    private void SaveEncryption()
    {
        if (_loading) return;

        ColumnEncryption? encryption = IsEncrypted && !string.IsNullOrWhiteSpace(KeyName)
            ? new ColumnEncryption(KeyName.Trim())
            {
                Mode = Mode, Iv = Iv, Encoding = CipherEncoding, Plaintext = Plaintext,
                KeyFormat = KeyFormat, Salted = Salted,
            }
            : null;

        Row.Encryption = encryption;
        ColumnEditing.Update(_document, _table.Table, Row.Name, c => c with { Encryption = encryption });
    }

    /// <summary>Without an OS secret store the key cannot be kept; the status line says so.</summary>
    [RelayCommand]
    private async Task SaveKeyAsync()
    {
        try
        {
            await StoreKeyAsync();
        }
        catch (Garsato.Storage.Secrets.SecretStoreUnavailableException ex)
        {
            // Only this exception is turned into status text; any other exception propagates from
            // the command.
            StatusText = ex.Message;
        }
    }

    private async Task StoreKeyAsync()
    {
        // Each part is checked and stored in turn, and an early return keeps the parts stored
        // before it. For example, a valid key is stored, then a bad fixed IV stops the method
        // before the status refresh. Stored inputs are blanked, so the values do not stay in the
        // view model.
        if (string.IsNullOrWhiteSpace(KeyName))
        {
            StatusText = "Enter a key name first.";
            return;
        }

        // An empty key field skips key storage, so the command can store just a salt or a fixed IV
        // for a key that already exists.
        if (KeyValue.Length > 0)
        {
            // Base64 keys are checked by decoded length, so a 32-byte key is 44 Base64 characters.
            // Text keys are checked by UTF-8 byte count, so each non-ASCII character can count as
            // more than one byte.
            if (KeyFormat == KeyFormat.Base64)
            {
                if (!IsBase64OfLength(KeyValue, 16, 24, 32))
                {
                    StatusText = "The key must be Base64 of 16, 24 or 32 bytes (AES-128/192/256).";
                    return;
                }
            }
            else if (System.Text.Encoding.UTF8.GetByteCount(KeyValue) is not (16 or 24 or 32))
            {
                StatusText = "The text key must be 16, 24 or 32 bytes in UTF-8 (AES-128/192/256).";
                return;
            }

            // Text keys are stored untrimmed because spaces count toward the byte length checked
            // above. Base64 keys are trimmed, as the validator trims them.
            var key = KeyFormat == KeyFormat.Base64 ? KeyValue.Trim() : KeyValue;
            await _table.DatabaseNode.Services.Settings.SetAsync(SettingDefinition.Custom(KeyName.Trim()), key);
            KeyValue = "";
        }

        // The salt is stored only when salting is on and is not validated.
        if (Salted && SaltValue.Length > 0)
        {
            await _table.DatabaseNode.Services.Settings.SetAsync(
                SettingDefinition.Custom(KeyName.Trim() + ".salt"), SaltValue);
            SaltValue = "";
        }

        if (UsesFixedIv && FixedIvValue.Length > 0)
        {
            // GCM uses a 12-byte nonce, the other modes a full block.
            int length = Mode == AesMode.Gcm ? 12 : 16;
            // For example, GCM needs 16 Base64 characters (12 bytes), and CBC needs 24 characters
            // with padding (16 bytes).
            if (!IsBase64OfLength(FixedIvValue, length))
            {
                StatusText = $"The fixed IV must be Base64 of {length} bytes for {Mode}.";
                return;
            }

            await _table.DatabaseNode.Services.Settings.SetAsync(
                SettingDefinition.Custom(KeyName.Trim() + ".iv"), FixedIvValue.Trim());
            FixedIvValue = "";
        }

        // Reached only when no check above failed.
        StatusText = "Stored in secure storage.";
        await RefreshKeyStatusAsync();
    }

    [RelayCommand]
    private async Task ApplyToAllAsync()
    {
        var what = Row.IsChecked
            ? $"the {Row.RuleType} rule (with the options set here)"
            : "\"unchanged\" (no rule)";
        string message =
            $"The '{Row.Name}' column in {Tables(SameNameCount)} will get {what}.\n\n" +
            "• Rules already set on that column in those tables are replaced.\n" +
            "• Tables that were unchanged become Anonymize, so their other columns are listed for review but stay as they are.\n" +
            "• Cleared tables and key, identity or computed columns are skipped.\n" +
            (Row.IsChecked
                ? $"• The rule is remembered: '{Row.Name}' columns that appear later (after a migration, or on another server) get it too.\n\n"
                : $"• A rule remembered for '{Row.Name}' is forgotten.\n\n") +
            "Nothing is written to the database until you run. You can undo it with \"Clear\" in this panel.";

        if (!await _dialogs.ConfirmAsync($"Apply to all '{Row.Name}' columns?", message, "Apply"))
            return;

        // The profile change happens only after confirmation. ClearCount is recomputed because the
        // rule may now be set in more tables.
        int changed = _document.ApplyColumnRuleEverywhere(Row.Name, Row.CurrentRule, _table.Table.Name);
        ClearCount = _document.TablesChangingColumn(Row.Name).Count;
        StatusText = changed == 0
            ? $"No other table has this column."
            : $"Applied {(Row.IsChecked ? Row.RuleType.ToString() : "unchanged")} to '{Row.Name}' in {Tables(changed)}.";
    }

    /// <summary>
    /// Tables(1) gives "1 other table" and Tables(3) gives "3 other tables".
    /// </summary>
    private static string Tables(int count) => count == 1 ? "1 other table" : $"{count} other tables";

    [RelayCommand]
    private async Task ClearAsync()
    {
        string message =
            $"The '{Row.Name}' column will stay unchanged in all {ClearCount} table(s) where it now has a rule, this table included.\n\n" +
            "• Only this column's rule is removed; other columns keep their rules.\n" +
            "• Tables where no other column is changed go back to unchanged (their badge in the tree disappears).\n" +
            "• Cleared tables (all rows deleted) are not touched.\n" +
            $"• '{Row.Name}' columns that appear later no longer get a rule automatically.\n\n" +
            "Nothing is written to the database until you run.";

        if (!await _dialogs.ConfirmAsync($"Clear '{Row.Name}' in all tables?", message, "Clear"))
            return;

        int cleared = _document.ClearColumnRuleEverywhere(Row.Name);
        // Setting it to zero raises CanClear and ClearText through the generated property, which
        // disables the command.
        ClearCount = 0;
        StatusText = $"'{Row.Name}' stays unchanged in {cleared} table(s).";
    }

    [RelayCommand]
    private async Task PreviewAsync()
    {
        var tableProfile = _document.Profile.FindTable(_table.Table.Name);
        // Without a profile entry for the table, nothing is previewed and the status is left as it
        // was.
        if (tableProfile == null) return;

        IsBusy = true;
        StatusText = "Reading sample rows…";
        // The preview is cleared before reading, so a failure leaves it empty rather than showing
        // stale rows.
        Preview.Clear();
        try
        {
            foreach (var item in await PreviewService.PreviewAsync(_table, tableProfile, Row.Name))
                Preview.Add(item);
            StatusText = Preview.Count == 0
                ? "Check the column to preview its rule."
                : "First rows, masked with the current rule. Person-linked values use the workspace's person map in the dry run.";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            StatusText = "Preview failed: " + ex.Message;
        }
        finally
        {
            // Runs on every path, so the busy state never sticks after a failure.
            IsBusy = false;
        }
    }

    private async Task RefreshKeyStatusAsync()
    {
        if (string.IsNullOrWhiteSpace(KeyName))
        {
            KeyStatus = null;
            return;
        }

        var settings = _table.DatabaseNode.Services.Settings;
        // A null read counts as not stored. The IV entry is always read but reported only when a
        // fixed IV applies. The salt is read only when salting is on.
        bool hasKey = await settings.GetAsync(SettingDefinition.Custom(KeyName.Trim())) != null;
        bool hasIv = await settings.GetAsync(SettingDefinition.Custom(KeyName.Trim() + ".iv")) != null;
        bool hasSalt = Salted
            && await settings.GetAsync(SettingDefinition.Custom(KeyName.Trim() + ".salt")) != null;

        // For example, with salting on, a fixed IV in use and only the key stored, the result is
        // "A key is stored for 'k'. No fixed IV stored. No salt stored."
        KeyStatus = (hasKey ? $"A key is stored for '{KeyName}'." : $"No key stored for '{KeyName}' yet.")
            + (UsesFixedIv ? hasIv ? " A fixed IV is stored." : " No fixed IV stored." : "")
            + (Salted ? hasSalt ? " A salt is stored." : " No salt stored." : "");
    }

    private static bool IsBase64OfLength(string value, params int[] lengths)
    {
        // Base64 always decodes to fewer bytes than it has characters, so a buffer of value.Length
        // bytes is large enough. Invalid Base64 makes TryFromBase64String return false, and the
        // decoded byte count must equal one of the allowed lengths.
        var buffer = new byte[value.Length];
        return Convert.TryFromBase64String(value.Trim(), buffer, out int written)
            && lengths.Contains(written);
    }
}
