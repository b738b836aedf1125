/*
 * Builds a leaf node for one column whose detail is the type text from DescribeType and whose
 * badge names the rule type only when that rule is changed.
 */
using Garsato.Core.Profiles;
using Garsato.Core.Schema;

namespace Garsato.Desktop.ViewModels.Explorer;

/// <summary>
/// A column: shows its type and the transform of its classification rule, when any.
/// </summary>
public sealed class ColumnNodeViewModel : TreeNodeViewModel
{
    public ColumnNodeViewModel(TableNodeViewModel table, ColumnInfo column, ColumnRule? rule)
        : base(column.Name, canExpand: false)
    {
        TableNode = table;
        Column = column;
        Detail = DescribeType(column);
        // A missing rule or one whose IsChanged is false leaves the badge null.
        Badge = rule?.IsChanged == true ? rule.Rule.Type.ToString() : null;
    }

    public TableNodeViewModel TableNode { get; }
    public ColumnInfo Column { get; }

    protected override Task<IReadOnlyList<TreeNodeViewModel>> LoadChildrenAsync()
        => Task.FromResult<IReadOnlyList<TreeNodeViewModel>>(Array.Empty<TreeNodeViewModel>());

    private static string DescribeType(ColumnInfo c)
    {
        // A null MaxLength falls back to precision and scale, with a missing scale read as 0. For
        // example, precision 10 and scale 2 give "(10,2)", -1 gives "(max)", and 50 gives "(50)",
        // so nvarchar, 50, not nullable reads "nvarchar(50) not null".
        var length = c.MaxLength switch
        {
            null => c.Precision is { } p ? $"({p},{c.Scale.GetValueOrDefault()})" : "",
            -1 => "(max)",
            var n => $"({n})",
        };
        return c.DataType + length + (c.IsNullable ? " null" : " not null");
    }
}
