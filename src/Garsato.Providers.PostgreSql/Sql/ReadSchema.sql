-- The user tables of the current database, in five result sets read in this order: tables,
-- columns, unique keys, foreign keys, triggers. System schemas are left out.

-- Tables (ordinary and partitioned). A table never vacuumed or analyzed has reltuples -1; its
-- estimate is then the live rows the statistics collector counted.
SELECT c.oid::bigint AS "ObjectId", n.nspname::text AS "SchemaName", c.relname::text AS "TableName",
       (CASE WHEN c.reltuples < 0 THEN pg_stat_get_live_tuples(c.oid) ELSE c.reltuples END)::bigint AS "RowCountEstimate"
FROM pg_class c
JOIN pg_namespace n ON n.oid = c.relnamespace
WHERE c.relkind IN ('r', 'p') AND NOT c.relispartition
  AND n.nspname NOT IN ('pg_catalog', 'information_schema') AND n.nspname NOT LIKE 'pg\_%';

-- Columns, with the type as format_type names it ("character varying", "integer" …).
SELECT a.attrelid::bigint AS "ObjectId", a.attname::text AS "Name", a.attnum::int AS "Ordinal",
       format_type(a.atttypid, NULL) AS "DataType",
       CASE WHEN a.atttypid IN ('varchar'::regtype, 'bpchar'::regtype) AND a.atttypmod > 4
            THEN a.atttypmod - 4 END AS "CharacterLength",
       CASE WHEN a.atttypid = 'numeric'::regtype AND a.atttypmod > 4
            THEN ((a.atttypmod - 4) >> 16) & 65535 END AS "NumericPrecision",
       CASE WHEN a.atttypid = 'numeric'::regtype AND a.atttypmod > 4
            THEN (a.atttypmod - 4) & 65535 END AS "NumericScale",
       NOT a.attnotnull AS "IsNullable",
       a.attidentity <> '' AS "IsIdentity",
       a.attgenerated <> '' AS "IsComputed"
FROM pg_attribute a
JOIN pg_class c ON c.oid = a.attrelid
JOIN pg_namespace n ON n.oid = c.relnamespace
WHERE c.relkind IN ('r', 'p') AND NOT c.relispartition AND a.attnum > 0 AND NOT a.attisdropped
  AND n.nspname NOT IN ('pg_catalog', 'information_schema') AND n.nspname NOT LIKE 'pg\_%';

-- Primary keys, unique constraints and unique indexes, one row per key column.
SELECT i.indrelid::bigint AS "ObjectId", COALESCE(con.conname, ic.relname)::text AS "Name",
       i.indisprimary AS "IsPrimaryKey", con.oid IS NOT NULL AS "IsUniqueConstraint",
       a.attname::text AS "ColumnName", k.ord::int AS "KeyOrdinal"
FROM pg_index i
JOIN pg_class ic ON ic.oid = i.indexrelid
JOIN pg_class c ON c.oid = i.indrelid
JOIN pg_namespace n ON n.oid = c.relnamespace
LEFT JOIN pg_constraint con ON con.conindid = i.indexrelid AND con.contype IN ('p', 'u')
CROSS JOIN LATERAL unnest(i.indkey::int2[]) WITH ORDINALITY AS k(attnum, ord)
JOIN pg_attribute a ON a.attrelid = i.indrelid AND a.attnum = k.attnum
WHERE i.indisunique AND i.indpred IS NULL AND k.ord <= i.indnkeyatts
  AND n.nspname NOT IN ('pg_catalog', 'information_schema') AND n.nspname NOT LIKE 'pg\_%';

-- Foreign keys, one row per column pair.
SELECT con.oid::bigint AS "ForeignKeyId", con.conname::text AS "Name",
       fn.nspname::text AS "FromSchema", fc.relname::text AS "FromTable", fa.attname::text AS "FromColumn",
       tn.nspname::text AS "ToSchema", tc.relname::text AS "ToTable", ta.attname::text AS "ToColumn",
       k.ord::int AS "Ordinal"
FROM pg_constraint con
JOIN pg_class fc ON fc.oid = con.conrelid
JOIN pg_namespace fn ON fn.oid = fc.relnamespace
JOIN pg_class tc ON tc.oid = con.confrelid
JOIN pg_namespace tn ON tn.oid = tc.relnamespace
CROSS JOIN LATERAL unnest(con.conkey, con.confkey) WITH ORDINALITY AS k(fromnum, tonum, ord)
JOIN pg_attribute fa ON fa.attrelid = con.conrelid AND fa.attnum = k.fromnum
JOIN pg_attribute ta ON ta.attrelid = con.confrelid AND ta.attnum = k.tonum
WHERE con.contype = 'f' AND NOT fc.relispartition
  AND fn.nspname NOT IN ('pg_catalog', 'information_schema') AND fn.nspname NOT LIKE 'pg\_%';

-- User triggers; internal ones (those that enforce foreign keys) are left out.
SELECT t.tgrelid::bigint AS "ObjectId", t.tgname::text AS "Name", t.tgenabled = 'D' AS "IsDisabled"
FROM pg_trigger t
WHERE NOT t.tgisinternal;
