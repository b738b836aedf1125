-- When the database @name was created.
SELECT d.create_date
FROM sys.databases AS d
WHERE d.name = @name;
