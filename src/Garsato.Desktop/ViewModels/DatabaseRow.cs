/*
 * Builds one display row for a database grid from a database node and its optional anonymization
 * activity. The constructor computes every text column once: the arrival date, the anonymization
 * status from Describe, the recovery model label and the warning list. The Columns region then
 * only reads those fields or the node. As a result, later changes to the node's Database or
 * activity do not reach the stored columns until a new row is built. Name, Size, HasProfile and
 * Opacity still read the node on each access.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using Garsato.Desktop.ViewModels.Explorer;
using Garsato.Providers.Abstractions;
using Garsato.Storage.History;

namespace Garsato.Desktop.ViewModels;

public sealed record DatabaseRow
{
    #region State

    private readonly DatabaseNodeViewModel node;
    private readonly string restored;
    private readonly string restoredTip;
    private readonly AnonymizationStatus status;
    private readonly string anonymization;
    private readonly string anonymizationTip;
    private readonly string recovery;
    private readonly string? recoveryTip;
    private readonly string warnings;

    #endregion

    #region Construction

    public DatabaseRow(DatabaseNodeViewModel node, DatabaseActivity? activity)
    {
        this.node = node;
        var info = node.Database;
        // Arrival is the later of restore and creation time, so a restore on 5 June of a copy
        // created on 1 June counts as arriving on 5 June.
        var arrivedAt = Max(info.LastRestoreAt, info.CreatedAt);
        restored = Date(arrivedAt);
        restoredTip = info.LastRestoreAt is { } restore
            ? $"Restored {DateAndTime(restore)}"
            : info.CreatedAt is { } created
                ? $"Created {DateAndTime(created)} (no restore history visible)"
                : "Not known for this engine or login";

        // Arrival time is passed in so that a run or dry run older than the data currently in the
        // copy is not trusted.
        var (anonymizationStatus, shortText, full) = Describe(activity, arrivedAt);
        status = anonymizationStatus;
        anonymization = shortText;
        anonymizationTip = full;

        recovery = info.RecoveryModel switch
        {
            "BULK_LOGGED" => "Bulk-logged",
            null => "—",
            var model => Title(model),
        };
        recoveryTip = info.RecoveryModel == "FULL"
            ? "Full recovery logs every changed row; consider SIMPLE on a test copy to keep the log small."
            : null;

        // The order is fixed: access state, the node's blocked reason, CDC, then replication. They
        // are joined with "; ", and the result is an empty string when nothing applies.
        var warnings = new List<string>();
        if (BlockingState(info) is { } blocking)
        {
            warnings.Add(blocking);
        }
        if (node.BlockedReason is { } blocked)
        {
            warnings.Add(blocked);
        }
        if (info.IsCdcEnabled)
        {
            warnings.Add("CDC enabled – change tables keep original values");
        }
        if (info.IsReplicated)
        {
            warnings.Add("Published for replication – changes reach subscribers");
        }
        this.warnings = string.Join("; ", warnings);
    }

    #endregion

    #region Columns

    public DatabaseNodeViewModel Node => node;

    public string Name => Node.Name;

    /// <summary>
    /// Uses the current culture's grouping, so 1234 shows as "1,234 MB" in en-US. An unknown size
    /// shows as blank.
    /// </summary>
    public string Size => Node.Database.SizeMb is { } size ? $"{size.ToString("N0", CultureInfo.CurrentCulture)} MB" : "";

    public string Restored => restored;

    public string RestoredTip => restoredTip;

    public AnonymizationStatus Status => status;

    public string Anonymization => anonymization;

    public string AnonymizationTip => anonymizationTip;

    public bool IsAnonymized => Status == AnonymizationStatus.Anonymized;

    public bool IsVerified => Status == AnonymizationStatus.Verified;

    public bool NeedsAttention => Status == AnonymizationStatus.Attention;

    public string Recovery => recovery;

    public string? RecoveryTip => recoveryTip;

    public bool HasProfile => Node.Badge == "Profile";

    public string Warnings => warnings;

    /// <summary>
    /// Null rather than an empty string when there are no warnings, so no empty tooltip is shown.
    /// </summary>
    public string? WarningsTip => Warnings.Length > 0 ? Warnings : null;

    public double Opacity => Node.Opacity;

    #endregion

    #region Helpers

    /// <summary>
    /// Anonymization column: a recorded run decides the status;
    /// otherwise the latest dry run of this copy, unless the data arrived afterwards.
    /// </summary>
    private static (AnonymizationStatus, string, string) Describe(DatabaseActivity? activity, DateTimeOffset? arrivedAt)
    {
        if (activity?.LastRunStatus is { } outcome)
        {
            var at = activity.LastRunAt;
            // Any recorded outcome other than exactly "Succeeded" needs attention, so "Failed"
            // becomes "Last run failed".
            if (outcome != "Succeeded")
            {
                var what = outcome.ToLowerInvariant();
                return (
                    AnonymizationStatus.Attention,
                    $"Last run {what}",
                    $"Latest run {what} {DateAndTime(at)}");
            }
            // The run counts only if the copy has not been restored or re-created since. This
            // check is skipped when either time is unknown.
            if (arrivedAt is { } arrived && at is { } ranAt && arrived > ranAt)
            {
                return (
                    AnonymizationStatus.Attention,
                    "Restored after run",
                    $"Anonymized {DateAndTime(at)}, but restored or re-created {DateAndTime(arrivedAt)}; it may hold real data again."
                );
            }
            return (
                AnonymizationStatus.Anonymized,
                $"Anonymized {Date(at)}",
                $"Last run succeeded {DateAndTime(at)}"
            );
        }
        // If arrivedAt is null, the lifted comparison is false, so a dry run still counts as
        // verified when the arrival time is unknown.
        if (activity?.LastVerifiedAt is DateTimeOffset verifiedAt && !(arrivedAt > verifiedAt))
        {
            return (
                AnonymizationStatus.Verified,
                "Verified",
                $"Dry run succeeded {DateAndTime(verifiedAt)}; not run yet"
            );
        }
        return (
            AnonymizationStatus.NotAnonymized,
            "Not anonymized",
            "No successful run of this copy; treat it as holding real data."
        );
    }

    private static string? BlockingState(DatabaseInfo database)
    {
        // Any state other than ONLINE, in any letter case, takes priority over read-only and
        // user-access checks. For example, "RECOVERY_PENDING" becomes "Recovery pending".
        if (!string.Equals(database.State, "ONLINE", System.StringComparison.OrdinalIgnoreCase))
        {
            return Title(database.State)!;
        }
        if (database.IsReadOnly)
        {
            return "Read-only";
        }
        return database.UserAccess switch
        {
            "SINGLE_USER" => "Single user",
            "RESTRICTED_USER" => "Restricted user access",
            _ => null,
        };
    }

    /// <summary>
    /// When both values are set and equal, or a is earlier, b is returned. A null on either side
    /// yields the other value.
    /// </summary>
    private static DateTimeOffset? Max(DateTimeOffset? a, DateTimeOffset? b) =>
        b is not null && a is not null && a.Value > b.Value ? a : (b ?? a);

    private static string Date(DateTimeOffset? value) => value?.ToLocalTime().ToString("d", CultureInfo.CurrentCulture) ?? "—";

    private static string DateAndTime(DateTimeOffset? value) => value?.ToLocalTime().ToString("g", CultureInfo.CurrentCulture) ?? "—";

    /// <summary>
    /// Upper-cases the first character, lower-cases the rest and turns underscores into spaces. An
    /// empty string is returned unchanged.
    /// </summary>
    private static string Title(string value) => value.Length > 0
        ? char.ToUpperInvariant(value[0]) + value[1..].ToLowerInvariant().Replace('_', ' ')
        : value;

    #endregion
}
