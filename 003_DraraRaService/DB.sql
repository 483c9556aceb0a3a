-- Local database of the service ({appData}/.config/db.sqlite). Run on every start: each statement
-- must be safe to repeat. FileUploads.OriginFileSize is added by migration 1; DeleteFileQueue is
-- created by Services/JanitorDbService, VersionInfo by FluentMigrator.
CREATE TABLE IF NOT EXISTS Settings (
    UserId UNIQUEIDENTIFIER NOT NULL,
    [Key] TEXT NOT NULL,
    Value TEXT
);

CREATE TABLE IF NOT EXISTS FileUploads (
    Id UNIQUEIDENTIFIER PRIMARY KEY,
    UserId TEXT,
    FileName TEXT,
    StartedOn DATETIME,
    CompletedOn DATETIME,
    Status TEXT,
    Description TEXT,
    PercentDone INTEGER,
    FileSize BIGINT
);

CREATE TABLE IF NOT EXISTS MaterialDownloads (
    Id UNIQUEIDENTIFIER PRIMARY KEY,
    UserId TEXT,
    Company TEXT,
    HeaderId TEXT,
    FolderId TEXT,
    FolderName TEXT,
    HeaderNumber TEXT,
    HeaderName TEXT,
    ModifiedDate DATETIME,
    Status TEXT,
    BrowzwearCompatible BOOLEAN,
    IsU3m BOOLEAN
);

CREATE TABLE IF NOT EXISTS Tags (
    Id UNIQUEIDENTIFIER PRIMARY KEY,
    UserId TEXT,
    MaterialId UNIQUEIDENTIFIER,
    Company TEXT,
    TagId TEXT,
    TagName TEXT
);

CREATE TABLE IF NOT EXISTS ServerUploads (
    Id UNIQUEIDENTIFIER PRIMARY KEY,
    FileName TEXT,
    UploadUrl TEXT,
    UserId TEXT
);
