-- Every database on the server, with its size where this login may connect to it.
SELECT d.datname AS "Name",
       CASE WHEN has_database_privilege(d.oid, 'CONNECT')
            THEN round(pg_database_size(d.oid) / 1048576.0, 1) END AS "SizeMb",
       CASE WHEN d.datallowconn THEN 'ONLINE' ELSE 'OFFLINE' END AS "State"
FROM pg_database d
ORDER BY d.datname;
