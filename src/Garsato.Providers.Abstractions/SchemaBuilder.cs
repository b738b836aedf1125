/*
 * Collects catalog rows into per-table accumulators and a separate set of foreign keys, then Build
 * sorts everything and produces a DatabaseSchema. AddTable must be called for a table before any
 * column, key, encryption or trigger row for it, or Table throws. Foreign-key rows can arrive in
 * any order because they are only checked against the known tables inside Build. BuildTable
 * derives each column's primary-key, foreign-key and unique flags from the collected key metadata.
 */
using Garsato.Core.Schema;

namespace Garsato.Providers.Abstractions;

/// <summary>
/// Accumulates raw metadata (handed over as plain rows by a provider while it reads the
/// catalog) and assembles the <see cref="DatabaseSchema"/>. Column ordinals,
/// key-column ordinals and foreign-key ordinals are explicit so every adapter produces
/// an identically ordered snapshot regardless of driver row order.
/// </summary>
public sealed class SchemaBuilder
{
	/// <summary>
	/// Mutable per-table accumulator; key names and encrypted column names are matched
	/// case-insensitively, so rows whose names differ only in case merge into one entry.
	/// </summary>
	private sealed class TableState(long rowCountEstimate)
	{
		public long RowCountEstimate { get; } = rowCountEstimate;
		public List<ColumnState> Columns { get; } = [];
		public Dictionary<string, KeyState> Keys { get; } = new(StringComparer.OrdinalIgnoreCase);
		public List<TriggerInfo> Triggers { get; } = [];
		public Dictionary<string, AlwaysEncryptedInfo> AlwaysEncrypted { get; } = new(StringComparer.OrdinalIgnoreCase);
	}

	private sealed record ColumnState(
		string Name, int Ordinal, string DataType, int? MaxLength, byte? Precision, byte? Scale,
		bool IsNullable, bool IsIdentity, bool IsComputed);

	private sealed class KeyState(bool isPrimaryKey, bool isConstraint)
	{
		public bool IsPrimaryKey { get; } = isPrimaryKey;
		public bool IsConstraint { get; } = isConstraint;
		public List<(int Ordinal, string Column)> Columns { get; } = [];
	}

	private sealed class ForeignKeyState(TableName toTable)
	{
		public TableName ToTable { get; } = toTable;
		public List<(int Ordinal, string Column, string ToColumn)> Columns { get; } = [];
	}

	private readonly Dictionary<TableName, TableState> _tables = new();
	/// <summary>
	/// Keyed by source table plus name, so two tables may each own a foreign key with the same
	/// name; the tuple compares the name with the default, case-sensitive string equality.
	/// </summary>
	private readonly Dictionary<(TableName From, string Name), ForeignKeyState> _foreignKeys = new();

	public SchemaBuilder AddTable(TableName table, long rowCountEstimate)
	{
		// A second AddTable for the same table throws instead of replacing the collected state and
		// row estimate.
		if (!_tables.TryAdd(table, new TableState(rowCountEstimate)))
			throw new InvalidOperationException($"Table '{table}' was added twice.");
		return this;
	}

	public SchemaBuilder AddColumn(
		TableName table, string name, int ordinal, string dataType, int? maxLength,
		byte? precision, byte? scale, bool isNullable, bool isIdentity, bool isComputed)
	{
		// Ordinals are stored as given and not checked for duplicates; sorting happens only in
		// BuildTable.
		Table(table).Columns.Add(new ColumnState(
			name, ordinal, dataType, maxLength, precision, scale, isNullable, isIdentity, isComputed));
		return this;
	}

	public SchemaBuilder SetAlwaysEncrypted(TableName table, string column, AlwaysEncryptedInfo info)
	{
		// The last call for a column wins; the column name is not checked against added columns.
		Table(table).AlwaysEncrypted[column] = info;
		return this;
	}

	public SchemaBuilder AddKeyColumn(TableName table, string keyName, bool isPrimaryKey, bool isConstraint, string column, int keyOrdinal)
	{
		var state = Table(table);
		// The primary-key and constraint flags come from the first row seen for a key name; flags
		// on later rows for that name are ignored.
		if (!state.Keys.TryGetValue(keyName, out var key))
		{
			key = new KeyState(isPrimaryKey, isConstraint);
			state.Keys.Add(keyName, key);
		}
		key.Columns.Add((keyOrdinal, column));
		return this;
	}

	/// <summary>
	/// A composite foreign key contributes one row per column pair; <paramref name="ordinal"/>
	/// is the position within the (possibly composite) key.
	/// </summary>
	public SchemaBuilder AddForeignKeyColumn(
		string name, TableName fromTable, string fromColumn, TableName toTable, string toColumn, int ordinal)
	{
		// The target table is taken from the first row of the key; later rows only append column
		// pairs.
		if (!_foreignKeys.TryGetValue((fromTable, name), out var fk))
		{
			fk = new ForeignKeyState(toTable);
			_foreignKeys.Add((fromTable, name), fk);
		}
		fk.Columns.Add((ordinal, fromColumn, toColumn));
		return this;
	}

	public SchemaBuilder AddTrigger(TableName table, string name, bool isDisabled)
	{
		Table(table).Triggers.Add(new TriggerInfo(name, isDisabled));
		return this;
	}

	public DatabaseSchema Build(string databaseName)
	{
		// Only foreign keys whose both ends are known tables become graph edges.
		var foreignKeys = _foreignKeys
			.Where(kv => _tables.ContainsKey(kv.Key.From) && _tables.ContainsKey(kv.Value.ToTable))
			.Select(kv =>
			{
				// Both column lists come from the one sorted list, so pairs stay aligned: rows (2,
				// B, Y) and (1, A, X) give From [A, B] and To [X, Y].
				var ordered = kv.Value.Columns.OrderBy(c => c.Ordinal).ToList();
				return new ForeignKeyInfo(
					kv.Key.Name, kv.Key.From,
					[.. ordered.Select(c => c.Column)],
					kv.Value.ToTable,
					[.. ordered.Select(c => c.ToColumn)]);
			})
			.OrderBy(fk => fk.FromTable)
			.ThenBy(fk => fk.Name, StringComparer.OrdinalIgnoreCase)
			.ToList();

		// Sorted by TableName so the output order does not depend on the order in which tables
		// were added.
		var tables = _tables
			.OrderBy(kv => kv.Key)
			.Select(kv => BuildTable(kv.Key, kv.Value, foreignKeys))
			.ToList();

		return new DatabaseSchema(databaseName, tables);
	}

	private static TableInfo BuildTable(TableName name, TableState state, List<ForeignKeyInfo> allForeignKeys)
	{
		var keys = state.Keys
			.Select(kv => (
				kv.Key,
				kv.Value.IsPrimaryKey,
				kv.Value.IsConstraint,
				Columns: (IReadOnlyList<string>) [.. kv.Value.Columns.OrderBy(c => c.Ordinal).Select(c => c.Column)]))
			.ToList();

		// If several keys are flagged primary, only the first in enumeration order is kept, and
		// the others appear nowhere else.
		var primaryKey = keys
			.Where(k => k.IsPrimaryKey)
			.Select(k => new PrimaryKeyInfo(k.Key, k.Columns))
			.FirstOrDefault();

		var uniqueConstraints = keys
			.Where(k => !k.IsPrimaryKey)
			.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase)
			.Select(k => new UniqueConstraintInfo(k.Key, k.Columns, k.IsConstraint))
			.ToList();

		// A self-referencing foreign key lands in both lists.
		var outgoing = allForeignKeys.Where(fk => fk.FromTable == name).ToList();
		var incoming = allForeignKeys.Where(fk => fk.ToTable == name).ToList();

		// PK/FK/unique flags are derived from the key metadata rather than tracked per driver.
		var pkColumns = new HashSet<string>(primaryKey?.Columns ?? [], StringComparer.OrdinalIgnoreCase);
		var fkColumns = new HashSet<string>(outgoing.SelectMany(fk => fk.FromColumns), StringComparer.OrdinalIgnoreCase);
		// Includes a single-column primary key as well, since keys are not filtered by kind; a
		// column that only belongs to a composite key is not flagged.
		var singleUnique = new HashSet<string>(
			keys.Where(k => k.Columns.Count == 1).Select(k => k.Columns[0]), StringComparer.OrdinalIgnoreCase);

		// A column with no encryption entry gets a null AlwaysEncrypted value.
		var columns = state.Columns
			.OrderBy(c => c.Ordinal)
			.Select(c => new ColumnInfo(
				c.Name, c.Ordinal, c.DataType, c.MaxLength, c.Precision, c.Scale,
				c.IsNullable,
				pkColumns.Contains(c.Name),
				fkColumns.Contains(c.Name),
				singleUnique.Contains(c.Name),
				c.IsIdentity,
				c.IsComputed)
			{
				AlwaysEncrypted = state.AlwaysEncrypted.GetValueOrDefault(c.Name)
			})
			.ToList();

		var triggers = state.Triggers
			.OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
			.ToList();

		return new TableInfo(name, state.RowCountEstimate, columns, primaryKey, outgoing, incoming, uniqueConstraints, triggers);
	}

	private TableState Table(TableName table)
	{
		// Throws on an unknown table rather than creating state implicitly.
		if (!_tables.TryGetValue(table, out var state))
			throw new InvalidOperationException($"Table '{table}' must be added before its columns, keys or triggers.");
		return state;
	}
}
