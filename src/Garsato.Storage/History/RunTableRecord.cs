/*
 * Immutable per-table run result; row count and millisecond duration may be null.
 */
using Dapper;

namespace Garsato.Storage.History;

public sealed record RunTableRecord(
	string TableName,
	string Classification,
	long? RowsAffected,
	long? DurationMs,
	string Status
);
