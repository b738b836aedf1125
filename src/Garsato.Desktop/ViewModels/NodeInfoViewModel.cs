/*
 * Joins the schema's facts about one column with the rule the open profile gives it, as labelled
 * text lines.
 */
using Garsato.Desktop.ViewModels.Explorer;

namespace Garsato.Desktop.ViewModels;

/// <summary>A read-only page of labelled lines, such as a column's information.</summary>
public sealed record NodeInfoViewModel(string Title, IReadOnlyList<NodeInfoLine> Lines)
{
    /// <summary>What the schema and the profile say about one column.</summary>
    public static NodeInfoViewModel For(ColumnNodeViewModel node)
    {
        var column = node.Column;
        // A null at any step, such as no open document or the table or column being absent from
        // the profile, leaves rule null, which shows as unchanged and not encrypted.
        var rule = node.TableNode.DatabaseNode.Document?.Profile.FindTable(node.TableNode.Table.Name)?.FindColumn(column.Name);
        // OfType drops the nulls, so only the flags that are set get joined; with none set, the
        // empty string shows as a dash.
        var keys = string.Join(", ", new[]
        {
            column.IsPrimaryKey ? "primary key" : null,
            column.IsForeignKey ? "foreign key" : null,
            column.IsUnique ? "unique" : null,
            column.IsIdentity ? "identity" : null,
            column.IsComputed ? "computed" : null,
        }.OfType<string>());

        return new NodeInfoViewModel(node.TableNode.Name + "." + column.Name,
        [
            new("Type", column.TypeText),
            new("Nullable", column.IsNullable ? "yes" : "no"),
            new("Keys", keys.Length == 0 ? "–" : keys),
            new("Rule", rule?.IsChanged == true ? RuleCatalog.Summarize(rule.Rule!) is var summary && summary != "–"
                ? $"{rule.Rule!.Type} · {summary}" : rule.Rule!.Type.ToString() : "unchanged"),
            new("Encrypted", rule?.Encryption is { } encryption ? $"{encryption.Mode}, key setting '{encryption.Key}'" : "no"),
            new("Always Encrypted", column.AlwaysEncrypted is { } ae ? $"{ae.EncryptionType} ({ae.ColumnKey})" : "no"),
        ]);
    }
}
