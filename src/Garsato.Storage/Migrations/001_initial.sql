-- The app database: registered servers, settings, the index of opened workspaces and profiles,
-- schema snapshots and the run history.

CREATE TABLE Server (
    Id TEXT NOT NULL PRIMARY KEY,
    Name TEXT NOT NULL COLLATE NOCASE UNIQUE,
    Provider TEXT NOT NULL,
    Host TEXT NOT NULL,
    Port INTEGER NULL,
    DefaultDatabase TEXT NULL,
    AuthType TEXT NOT NULL,
    UserName TEXT NULL,
    EnvironmentLabel TEXT NOT NULL,
    SecretRef TEXT NULL,
    TrustServerCertificate INTEGER NOT NULL DEFAULT 0,
    CreatedAt TEXT NOT NULL,
    UpdatedAt TEXT NOT NULL
);

CREATE TABLE Setting (
    Key TEXT NOT NULL PRIMARY KEY,
    Value TEXT NOT NULL
);

CREATE TABLE WorkspaceIndex (
    Id TEXT NOT NULL PRIMARY KEY,
    Name TEXT NOT NULL,
    FilePath TEXT NOT NULL UNIQUE,
    WorkspaceHash TEXT NULL,
    LastOpenedAt TEXT NULL,
    LastDryRunAt TEXT NULL,
    LastRunAt TEXT NULL
);

CREATE TABLE ProfileIndex (
    Id TEXT NOT NULL PRIMARY KEY,
    WorkspaceId TEXT NULL REFERENCES WorkspaceIndex (Id) ON DELETE SET NULL,
    Name TEXT NOT NULL,
    FilePath TEXT NOT NULL UNIQUE,
    ServerName TEXT NOT NULL,
    DatabaseName TEXT NOT NULL,
    ProfileHash TEXT NULL,
    LastOpenedAt TEXT NULL
);

CREATE TABLE SchemaSnapshot (
    Id TEXT NOT NULL PRIMARY KEY,
    ServerId TEXT NOT NULL,
    DatabaseName TEXT NOT NULL,
    ScannedAt TEXT NOT NULL,
    SchemaJson TEXT NOT NULL,
    SchemaHash TEXT NOT NULL
);

CREATE TABLE DryRun (
    Id TEXT NOT NULL PRIMARY KEY,
    WorkspacePath TEXT NOT NULL,
    WorkspaceHash TEXT NULL,
    StartedAt TEXT NOT NULL,
    FinishedAt TEXT NULL,
    Status TEXT NOT NULL,
    Summary TEXT NULL,
    ReportPath TEXT NULL
);

CREATE TABLE DryRunDatabase (
    DryRunId TEXT NOT NULL REFERENCES DryRun (Id) ON DELETE CASCADE,
    ServerId TEXT NULL,
    DatabaseName TEXT NOT NULL,
    ProfilePath TEXT NULL,
    ProfileHash TEXT NULL,
    SchemaHash TEXT NULL,
    Status TEXT NOT NULL
);

CREATE TABLE Run (
    Id TEXT NOT NULL PRIMARY KEY,
    DryRunId TEXT NULL REFERENCES DryRun (Id),
    WorkspacePath TEXT NOT NULL,
    WorkspaceHash TEXT NULL,
    AppVersion TEXT NULL,
    MachineName TEXT NULL,
    OsUser TEXT NULL,
    KeyMode TEXT NULL,
    StartedAt TEXT NOT NULL,
    FinishedAt TEXT NULL,
    Status TEXT NOT NULL,
    ErrorMessage TEXT NULL,
    ReportPath TEXT NULL
);

CREATE TABLE RunDatabase (
    Id TEXT NOT NULL PRIMARY KEY,
    RunId TEXT NOT NULL REFERENCES Run (Id) ON DELETE CASCADE,
    ServerId TEXT NULL,
    DatabaseName TEXT NOT NULL,
    ProfilePath TEXT NULL,
    ExecutionOrder INTEGER NOT NULL,
    StartedAt TEXT NULL,
    FinishedAt TEXT NULL,
    Status TEXT NOT NULL,
    RowsAffected INTEGER NULL
);

CREATE TABLE RunTable (
    RunDatabaseId TEXT NOT NULL REFERENCES RunDatabase (Id) ON DELETE CASCADE,
    TableName TEXT NOT NULL,
    Classification TEXT NULL,
    RowsAffected INTEGER NULL,
    DurationMs INTEGER NULL,
    Status TEXT NOT NULL
);
