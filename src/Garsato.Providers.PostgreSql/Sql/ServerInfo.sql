-- The server's version string (number first, then its build), collation, login and whether the
-- login is a superuser.
SELECT current_setting('server_version') AS "Version",
       (SELECT datcollate FROM pg_database WHERE datname = current_database()) AS "Collation",
       current_user::text AS "Login",
       (SELECT rolsuper FROM pg_roles WHERE rolname = current_user) AS "IsAdmin";
