/*
 * Reads up to RowLimit rows of one table through the provider resolved for its server and turns
 * each value into display text for a grid. LoadAsync requests only columns of readable types and
 * puts each returned value back at its schema position. Rows, Status and Error are replaced at the
 * end of each load. After a first successful load, choosing another RowLimit runs LoadCommand
 * again.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garsato.Core;
using Garsato.Desktop.ViewModels.Explorer;
using Garsato.Providers.Abstractions;
using Garsato.Workflow;

namespace Garsato.Desktop.ViewModels;

/// <summary>
/// The open data tab for one table: a capped <c>SELECT</c>, ordered by primary key where there is
/// one, rendered into a data grid. Changing <see cref="RowLimit"/> reloads once the table has been loaded.
/// </summary>
public sealed partial class TableDataViewModel : ObservableObject
{
    /// <summary>
    /// Compared case-insensitively with each column's DataType; matching columns are never
    /// requested and show their type in parentheses.
    /// </summary>
    private static readonly HashSet<string> UnreadableTypes = new(
        ["geography", "geometry", "hierarchyid"], StringComparer.OrdinalIgnoreCase);
    private readonly TableNodeViewModel node;
    private const int MaxTextLength = 200;
    private const int MaxBinaryBytes = 16;

    public TableDataViewModel(TableNodeViewModel node)
    {
        this.node = node;
        List<string> names = [.. node.Table.Columns.Select(c => c.Name)];
        ColumnNames = names.AsReadOnly();
        Rows = [];
        // This moves RowLimit from 0 to 100 and calls OnRowLimitChanged, but IsLoaded is still
        // false, so nothing is read.
        RowLimit = RowLimits[0];
    }

    public IReadOnlyList<string> ColumnNames { get; }

    [ObservableProperty]
    public partial IReadOnlyList<string[]> Rows { get; private set; }

    [ObservableProperty]
    public partial int RowLimit { get; set; }

    public static IReadOnlyList<int> RowLimits { get; } = [100, 500, 1000];

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(LoadCommand))]
    public partial bool IsLoading { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    public partial string? Error { get; private set; }

    public bool HasError => Error != null;

    [ObservableProperty]
    public partial string? Status { get; private set; }

    public bool IsLoaded { get; private set; }

    [RelayCommand(CanExecute = nameof(CanLoad))]
    private async Task LoadAsync()
    {
        // This keeps LoadCommand disabled until the finally block, so a second load cannot start
        // during this one.
        IsLoading = true;
        Error = null;
        Status = "Loading…";
        try
        {
            try
            {
                Core.Schema.TableInfo table = node.Table;
                // Types this app maps to nothing readable travel as a placeholder, not NULL.
                int[] positions = [.. Enumerable.Range(0, table.Columns.Count).Where(i =>
                    !UnreadableTypes.Contains(table.Columns[i].DataType))];
                // positions maps provider column i to grid column positions[i]: for Id int, Shape
                // geometry, Name nvarchar it is [0, 2], and only Id and Name are requested.
                List<string> readable = [.. positions.Select(i => table.Columns[i].Name)];
                AppServices services = node.DatabaseNode.Services;
                ServerConnection connection = await services.ConnectAsync(node.DatabaseNode.ServerNode.Name)
                    ?? throw new InvalidOperationException("Server not registered.");
                List<string[]> rows = [];
                // When every column is unreadable, no query runs and the status reads 0 rows.
                if (readable.Count > 0)
                {
                    await foreach (object?[] values in services.Providers.Resolve(connection.Server)
                               .ReadRowsAsync(connection, node.DatabaseNode.Name, table.Name, readable,
                               table.PrimaryKey?.Columns ?? [], RowLimit))
                    {
                        // Each row starts with placeholders for unreadable columns and empty text
                        // elsewhere, and the loop below fills the readable slots.
                        string[] row = [.. table.Columns.Select(c => UnreadableTypes.Contains(c.DataType)
                            ? $"({c.DataType})" : "")];
                        for (int i = 0; i < values.Length; i++)
                            row[positions[i]] = Format(values[i]);
                        rows.Add(row);
                    }
                }
                Rows = rows;
                IsLoaded = true;
                // Fewer rows than the limit means the whole table was read. A full page, such as
                // 100 of 100, reads First 100 rows by primary key. when the table has a key.
                Status = rows.Count < RowLimit
                    ? $"{rows.Count.ToString("N0", CultureInfo.CurrentCulture)} rows."
                    : $"First {rows.Count.ToString("N0", CultureInfo.CurrentCulture)} rows"
                        + (table.PrimaryKey is null ? "." : " by primary key.");
            }
            catch (Exception ex)
            {
                // Rows and IsLoaded keep their earlier values, so an older result stays visible
                // beside the error.
                Error = $"Could not read the table: {ex.Message}";
                Status = null;
            }
        }
        finally
        {
            IsLoading = false;
        }
    }

    private bool CanLoad() => !IsLoading;

    /// <summary>
    /// DateTime values are IFormattable, so the date arms must come before the culture-formatted
    /// arm.
    /// </summary>
    private static string Format(object? value) => value switch
    {
        null => "NULL",
        byte[] bytes => FormatBinary(bytes),
        // Dates drop a zero time of day; only the value with a time keeps it.
        DateTime d => d.ToString(d.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd"
            : "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        DateTimeOffset d => d.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture),
        DateOnly d => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        bool b => b ? "true" : "false",
        IFormattable f => f.ToString(null, CultureInfo.CurrentCulture),
        _ => Shorten(value.ToString() ?? ""),
    };

    private static string FormatBinary(byte[] bytes)
    {
        // A 20-byte value shows its first 16 bytes as 32 hex digits, followed by … (20 bytes).
        string hex = "0x" + Convert.ToHexString(bytes, 0, Math.Min(bytes.Length, MaxBinaryBytes));
        return bytes.Length > MaxBinaryBytes
            ? $"{hex}… ({bytes.Length.ToString("N0", CultureInfo.CurrentCulture)} bytes)"
            : hex;
    }

    private static string Shorten(string text)
    {
        // Line breaks become spaces so each cell stays on one line. Text longer than 200
        // characters is then cut and marked with an ellipsis.
        string one = text.ReplaceLineEndings(" ");
        return one.Length > MaxTextLength ? one[..MaxTextLength] + "…" : one;
    }

    partial void OnRowLimitChanged(int value)
    {
        if (IsLoaded)
            LoadCommand.Execute(null);
    }
}
