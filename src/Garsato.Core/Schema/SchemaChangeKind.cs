namespace Garsato.Core.Schema;

/// <summary>The kind of one difference between two schema snapshots.</summary>
public enum SchemaChangeKind
{
    TableAdded,
    TableRemoved,
    ColumnAdded,
    ColumnRemoved,
    ColumnChanged,
}
