/*
 * Represents one table under a database node and turns the open profile's classification and the
 * database's run state into a badge, tooltip and stage. The database node calls Refresh when the
 * profile changes and UpdateBadge when run state is re-read. Refresh also resets the branch so the
 * columns are rebuilt with the current rules. Children are the columns, or a single placeholder
 * for a cleared table.
 */
using System.Globalization;
using Garsato.Core.Profiles;
using Garsato.Core.Schema;

namespace Garsato.Desktop.ViewModels.Explorer;

/// <summary>
/// A table: leaf of the tree. Its badge is the classification of the open profile.
/// </summary>
public sealed class TableNodeViewModel : TreeNodeViewModel
{
    /// <summary>
    /// A table with no columns is created unexpandable, so it never loads children.
    /// </summary>
    public TableNodeViewModel(DatabaseNodeViewModel database, TableInfo table)
        : base(table.Name.ToString(), canExpand: table.Columns.Count > 0)
    {
        DatabaseNode = database;
        Table = table;
        Detail = table.RowCountEstimate.ToString("N0", CultureInfo.InvariantCulture) + " rows";
        // Computed at construction, the badge reflects the profile and run state current when the
        // database node builds its children.
        UpdateBadge();
    }

    public DatabaseNodeViewModel DatabaseNode { get; }
    public TableInfo Table { get; }

    public TableClassification Classification
        => DatabaseNode.Document?.ClassOf(Table.Name) ?? TableClassification.Unclassified;

    public void Refresh()
    {
        UpdateBadge();
        Reset();  // The column rules may have changed: rebuild the branch lazily.
    }

    /// <summary>
    /// Sets the badge: a caption (already what the user decided) and an honest hover
    /// reason, so a decision is never advertised as a result.
    /// </summary>
    public void UpdateBadge()
    {
        var classification = Classification;
        // An Anonymized table with no changed column, or with no entry in the profile at all,
        // counts as having no decisions and gets no badge, like an unchanged one.
        var hasNoDecisions = classification == TableClassification.Anonymized
            && DatabaseNode.Document?.Profile.FindTable(Table.Name)
                ?.Columns.Any(c => c.IsChanged) != true;
        if (classification.IsUnchanged() || hasNoDecisions)
        {
            Badge = null;
            BadgeTip = null;
            BadgeStage = BadgeStage.None;
            return;
        }

        var label = ClassificationLabels.ToLabel(classification);
        var hash = DatabaseNode.ProfileHash;
        // Done is checked before Verified, so a table done by the run of the current profile shows
        // Done even if that profile was also verified. IsTableDone is false whenever no profile is
        // open.
        if (DatabaseNode.IsTableDone(Table.Name.ToString()))
        {
            // Any classification other than Cleared is captioned Anonymized here.
            Badge = classification == TableClassification.Cleared ? "Cleared" : "Anonymized";
            BadgeTip = $"{label} – done by the last run";
            BadgeStage = BadgeStage.Done;
        }
        else if (hash is not null && DatabaseNode.RunState.VerifiedProfileHash == hash)
        {
            // An edit that changes the serialized profile changes its hash, which drops the table
            // from Verified back to Selected.
            Badge = "Verified";
            BadgeTip = $"{label} – verified by a dry run, not run yet";
            BadgeStage = BadgeStage.Verified;
        }
        else
        {
            Badge = "Selected";
            BadgeTip = $"{label} – selected, run a dry run to verify";
            BadgeStage = BadgeStage.None;
        }
    }

    protected override bool SelfMatches(string text, TableClassification? classification)
    {
        if (!NameMatches(text))
        {
            return false;
        }
        // With no classification filter, the name alone decides. The Unchanged filter uses
        // IsUnchanged rather than equality, and any other filter needs an exact match.
        return classification is null
            ? true
            : classification == TableClassification.Unchanged
                ? Classification.IsUnchanged()
                : classification == Classification;
    }

    protected override Task<IReadOnlyList<TreeNodeViewModel>> LoadChildrenAsync()
    {
        var profile = DatabaseNode.Document?.Profile.FindTable(Table.Name);
        // A cleared table lists no columns, only a placeholder.
        if (Classification == TableClassification.Cleared)
        {
            IReadOnlyList<TreeNodeViewModel> cleared =
                [new PlaceholderNodeViewModel("Cleared – all rows are deleted")];
            return Task.FromResult(cleared);
        }

        // Each column gets its rule from the profile's table entry, or null when there is no
        // profile, entry or rule.
        IReadOnlyList<TreeNodeViewModel> nodes = Table.Columns
            .Select(c => new ColumnNodeViewModel(this, c, profile?.FindColumn(c.Name)))
            .ToArray();
        return Task.FromResult(nodes);
    }
}
