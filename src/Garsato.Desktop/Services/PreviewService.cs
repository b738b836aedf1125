/*
 * Builds a before-and-after preview of a table's masking rules from its first rows. PreviewAsync
 * takes the profile's changed columns, or only the named one, and loads every setting their rules
 * and encryption refer to. It builds a StepMasker under a freshly generated key, reads up to Rows
 * rows through the server's provider, and masks them. Each column then gets its rule error and,
 * for every row, the original and masked values as text along with the row's allowlist flag.
 */
using Garsato.Core.Anonymization;
using Garsato.Core.Profiles;
using Garsato.Desktop.ViewModels.Explorer;
using Garsato.Engine.Masking;
using Garsato.Engine.Planning;
using Garsato.Providers.Abstractions;
using Garsato.Storage.Settings;
using Garsato.Workflow;

namespace Garsato.Desktop.Services;

public static class PreviewService
{
    public const int Rows = 10;

    public static async Task<IReadOnlyList<PreviewColumn>> PreviewAsync(TableNodeViewModel table, TableProfile tableProfile, string? onlyColumn)
    {
        ArgumentNullException.ThrowIfNull(table);
        ArgumentNullException.ThrowIfNull(tableProfile);

        // A column named in onlyColumn is matched ignoring case and must still be changed; columns
        // absent from the table's schema or without a rule are dropped.
        List<ColumnPlan> columns = tableProfile.Columns
            .Where(c => onlyColumn == null
                ? c.IsChanged
                : string.Equals(c.Column, onlyColumn, StringComparison.OrdinalIgnoreCase) && c.IsChanged)
            .Select(c => (Rule: c.Rule, Encryption: c.Encryption, Info: table.Table.FindColumn(c.Column)))
            .Where(c => c.Info != null && c.Rule != null)
            .Select(c => new ColumnPlan(c.Info!, c.Rule!, c.Encryption))
            .ToList();
        if (columns.Count == 0)
        {
            return Array.Empty<PreviewColumn>();
        }

        AppServices services = table.DatabaseNode.Services;

        // The names come from each rule's value setting, the encryption key, and the fixed IV,
        // which is skipped for ECB since ECB takes no IV. The salt setting counts only when the
        // column is salted; nulls and case-insensitive duplicates are removed below.
        IEnumerable<string?> settingNames = columns.Select(c => c.Rule.ValueFromSetting)
            .Concat(columns.Select(c => c.Encryption?.Key))
            .Concat(columns.Select(c =>
            {
                ColumnEncryption? encryption = c.Encryption;
                if (encryption == null || encryption.Iv != IvPlacement.Fixed || encryption.Mode == AesMode.Ecb)
                {
                    return null;
                }
                return encryption.IvSetting;
            }))
            .Concat(columns.Select(c =>
            {
                ColumnEncryption? encryption = c.Encryption;
                if (encryption == null || !encryption.Salted)
                {
                    return null;
                }
                return encryption.SaltSetting;
            }));

        var settings = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        foreach (string name in settingNames.OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase))
        {
            settings[name] = await services.Settings.GetAsync(KnownSettings.Resolve(name), CancellationToken.None);
        }

        var step = new AnonymizeStep(table.Table, tableProfile, columns, null);
        MaskingKey key = MaskingKey.Generate();
        string? locale = await services.Settings.GetAsync(KnownSettings.DefaultLocale, CancellationToken.None);
        // The masker looks settings up by name only in this dictionary, so every name it needs has
        // to be loaded above; a missing one yields null.
        var masker = new StepMasker(step, key, NameDictionary.ForLocale(locale), null, null, n => settings.GetValueOrDefault(n));

        ServerConnection connection = await services.ConnectAsync(table.DatabaseNode.ServerNode.Name, CancellationToken.None)
            ?? throw new InvalidOperationException("Server not registered.");

        var rows = new List<object[]>();
        // Each row holds the values of masker.ReadColumns in that order, which is why IndexOf is
        // needed to find a column's original value.
        await foreach (object[] row in services.Providers.Resolve(connection.Server).ReadRowsAsync(
            connection, table.DatabaseNode.Name, table.Table.Name, masker.ReadColumns, masker.OrderBy, Rows, CancellationToken.None))
        {
            rows.Add(row);
        }

        MaskedRows masked = masker.Mask(rows);
        var result = new List<PreviewColumn>();
        for (int c = 0; c < columns.Count; c++)
        {
            ColumnPlan plan = columns[c];
            // The counter c indexes the masked errors and new values per plan, while index is the
            // column's position in the read row; column keeps this iteration's value for the
            // lambda.
            int index = masker.IndexOf(plan.Column.Name);
            int column = c;
            result.Add(new PreviewColumn(
                $"{plan.Column.Name} · {plan.Rule.Type}{(plan.Encryption == null ? "" : " · encrypted")}",
                masked.Errors[c].Item2,
                [.. rows.Select((r, i) => new PreviewValue(
                    Describe(masker, column, r[index]),
                    Describe(masker, column, masked.NewValues[i][column]),
                    masked.Allowlisted[i]))]));
        }
        return result;
    }

    /// <summary>
    /// A value the masker cannot decrypt shows as "(cannot decrypt)" instead of failing the whole
    /// preview.
    /// </summary>
    private static string? Describe(StepMasker masker, int column, object? value)
    {
        try
        {
            return masker.Describe(column, value);
        }
        catch (InvalidOperationException)
        {
            return "(cannot decrypt)";
        }
    }
}
