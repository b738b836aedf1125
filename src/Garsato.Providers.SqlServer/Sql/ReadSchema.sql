-- The user tables of the current database, in six result sets read in this order: tables,
-- columns, unique keys, foreign keys, triggers, Always Encrypted columns.
SET NOCOUNT ON;

SELECT t.object_id AS ObjectId, s.name AS SchemaName, t.name AS TableName,
       CAST(COALESCE((SELECT SUM(p.rows) FROM sys.partitions AS p
                      WHERE p.object_id = t.object_id AND p.index_id IN (0, 1)), 0) AS bigint) AS RowCountEstimate
FROM sys.tables AS t
JOIN sys.schemas AS s ON s.schema_id = t.schema_id
WHERE t.is_ms_shipped = 0;

-- Alias types are reported by their base type.
SELECT c.object_id AS ObjectId, c.name AS Name, c.column_id AS Ordinal, COALESCE(bt.name, ty.name) AS DataType,
       c.max_length AS MaxLengthBytes, c.precision AS Precision, c.scale AS Scale,
       c.is_nullable AS IsNullable, c.is_identity AS IsIdentity, c.is_computed AS IsComputed
FROM sys.columns AS c
JOIN sys.tables AS t ON t.object_id = c.object_id
JOIN sys.types AS ty ON ty.user_type_id = c.user_type_id
LEFT JOIN sys.types AS bt ON ty.is_user_defined = 1 AND ty.is_assembly_type = 0 AND bt.user_type_id = ty.system_type_id
WHERE t.is_ms_shipped = 0;

SELECT i.object_id AS ObjectId, i.name AS Name, i.is_primary_key AS IsPrimaryKey,
       i.is_unique_constraint AS IsUniqueConstraint, c.name AS ColumnName, ic.key_ordinal AS KeyOrdinal
FROM sys.indexes AS i
JOIN sys.index_columns AS ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id
JOIN sys.columns AS c ON c.object_id = ic.object_id AND c.column_id = ic.column_id
JOIN sys.tables AS t ON t.object_id = i.object_id
WHERE i.is_unique = 1 AND i.has_filter = 0 AND ic.key_ordinal > 0 AND t.is_ms_shipped = 0;

SELECT fk.object_id AS ForeignKeyId, fk.name AS Name,
       fs.name AS FromSchema, ft.name AS FromTable, fc.name AS FromColumn,
       ts.name AS ToSchema, tt.name AS ToTable, tc.name AS ToColumn,
       fkc.constraint_column_id AS Ordinal
FROM sys.foreign_keys AS fk
JOIN sys.foreign_key_columns AS fkc ON fkc.constraint_object_id = fk.object_id
JOIN sys.tables AS ft ON ft.object_id = fk.parent_object_id
JOIN sys.schemas AS fs ON fs.schema_id = ft.schema_id
JOIN sys.columns AS fc ON fc.object_id = fkc.parent_object_id AND fc.column_id = fkc.parent_column_id
JOIN sys.tables AS tt ON tt.object_id = fk.referenced_object_id
JOIN sys.schemas AS ts ON ts.schema_id = tt.schema_id
JOIN sys.columns AS tc ON tc.object_id = fkc.referenced_object_id AND tc.column_id = fkc.referenced_column_id;

SELECT tr.parent_id AS ObjectId, tr.name AS Name, tr.is_disabled AS IsDisabled
FROM sys.triggers AS tr
WHERE tr.parent_class = 1 AND tr.is_ms_shipped = 0;

SELECT c.object_id AS ObjectId, c.name AS ColumnName, c.encryption_type_desc AS EncryptionType,
       c.encryption_algorithm_name AS Algorithm, cek.name AS ColumnKey, cmk.name AS MasterKey,
       cmk.key_store_provider_name AS KeyStore, cmk.key_path AS KeyPath
FROM sys.columns AS c
JOIN sys.column_encryption_keys AS cek ON cek.column_encryption_key_id = c.column_encryption_key_id
JOIN sys.column_encryption_key_values AS cekv ON cekv.column_encryption_key_id = cek.column_encryption_key_id
JOIN sys.column_master_keys AS cmk ON cmk.column_master_key_id = cekv.column_master_key_id
WHERE c.column_encryption_key_id IS NOT NULL;
