-- The last backup of the database @name, its last restore, and when the backup it was restored
-- from was taken.
SELECT (SELECT MAX(b.backup_finish_date) FROM msdb.dbo.backupset AS b WHERE b.database_name = @name) AS LastBackupAt,
       r.restore_date AS LastRestoreAt,
       bs.backup_finish_date AS RestoredFromBackupAt
FROM (SELECT 1 AS One) AS x
OUTER APPLY (SELECT TOP (1) rh.restore_date, rh.backup_set_id
             FROM msdb.dbo.restorehistory AS rh
             WHERE rh.destination_database_name = @name
             ORDER BY rh.restore_date DESC) AS r
LEFT JOIN msdb.dbo.backupset AS bs ON bs.backup_set_id = r.backup_set_id;
