using Garsato.Core.Profiles;
using Garsato.Core.Schema;

namespace Garsato.Engine.Planning;

/// <summary>One unit of work executed against a table.</summary>
public abstract record PlanStep(TableInfo Table);

/// <summary>Clear one table with the given method.</summary>
public sealed record ClearStep(TableInfo Table, ClearMethod Method) : PlanStep(Table);

/// <summary>Anonymize a table that has a profile entry.</summary>
public sealed record AnonymizeStep(
    TableInfo Table,
    TableProfile TableProfile,
    IReadOnlyList<ColumnPlan> Columns,
    PersonLink? Person) : PlanStep(Table);
