-- Every database on the instance with its size, state and options.
SELECT d.name AS Name,
       CAST(SUM(CAST(mf.size AS bigint)) * 8 / 1024.0 AS decimal(18, 1)) AS SizeMb,
       d.state_desc AS State,
       d.create_date AS CreatedAt,
       d.recovery_model_desc AS RecoveryModel,
       d.is_read_only AS IsReadOnly,
       d.user_access_desc AS UserAccess,
       d.is_cdc_enabled AS IsCdcEnabled,
       CAST(CASE WHEN d.is_published = 1 OR d.is_subscribed = 1 OR d.is_merge_published = 1 THEN 1 ELSE 0 END AS bit) AS IsReplicated
FROM sys.databases AS d
LEFT JOIN sys.master_files AS mf ON mf.database_id = d.database_id
GROUP BY d.name, d.state_desc, d.create_date, d.recovery_model_desc, d.is_read_only, d.user_access_desc,
         d.is_cdc_enabled, d.is_published, d.is_subscribed, d.is_merge_published
ORDER BY d.name;
