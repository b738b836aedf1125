using Garsato.Core.Profiles;
using Garsato.Core.Schema;

namespace Garsato.Engine.Classification;

/// <summary>A suggested classification for one table, with the reason it was suggested.</summary>
public sealed record TableSuggestion(
    TableName Table,
    TableClassification? Classification,
    string Reason);
