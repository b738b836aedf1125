namespace Garsato.Core.Schema;

/// <summary>A trigger on a table: its name and whether it is disabled.</summary>
public sealed record TriggerInfo(string Name, bool IsDisabled);
