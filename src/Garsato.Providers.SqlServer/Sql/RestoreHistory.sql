-- The latest restore of each database, from msdb's history.
SELECT rh.destination_database_name AS Name, MAX(rh.restore_date) AS LastRestoreAt
FROM msdb.dbo.restorehistory AS rh
GROUP BY rh.destination_database_name;
