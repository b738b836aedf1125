-- The instance's version, level, edition and collation, the login and whether it is a sysadmin.
SELECT CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(128)) AS ProductVersion,
       CAST(SERVERPROPERTY('ProductLevel') AS nvarchar(128)) AS ProductLevel,
       CAST(SERVERPROPERTY('Edition') AS nvarchar(128)) AS Edition,
       CAST(SERVERPROPERTY('Collation') AS nvarchar(128)) AS Collation,
       SUSER_SNAME() AS Login,
       CAST(IS_SRVROLEMEMBER('sysadmin') AS bit) AS IsAdmin;
