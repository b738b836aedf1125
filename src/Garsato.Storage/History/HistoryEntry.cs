/*
 * Immutable flat record of one history item, labelled by Kind.
 */
using System;
using Dapper;

namespace Garsato.Storage.History;

/// <summary>
/// Targets is a single string, not a list; RowsAffected may be null.
/// </summary>
public sealed record HistoryEntry(
	string Kind,
	string Id,
	string WorkspacePath,
	DateTimeOffset StartedAt,
	DateTimeOffset? FinishedAt,
	string Status,
	string Message,
	string ReportPath,
	string OsUser,
	long? RowsAffected,
	string Targets
);
