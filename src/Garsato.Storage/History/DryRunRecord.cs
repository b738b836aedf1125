/*
 * Immutable record of one workspace dry run, carrying its per-database results in Databases.
 */
using System;
using System.Collections.Generic;
using Dapper;

namespace Garsato.Storage.History;

/// <summary>
/// FinishedAt is nullable, so a record may have no end time.
/// </summary>
public sealed record DryRunRecord(
	string Id,
	string WorkspacePath,
	string WorkspaceHash,
	DateTimeOffset StartedAt,
	DateTimeOffset? FinishedAt,
	string Status,
	string Summary,
	string ReportPath,
	IReadOnlyList<DryRunDatabaseRecord> Databases
);
