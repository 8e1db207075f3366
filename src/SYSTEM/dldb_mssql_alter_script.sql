-- Upgrades the Melvitia database structure to version 2.
-- Run in the database; batches are split by GO lines. Each step runs only on the version it upgrades.
IF (SELECT db_version FROM keyDbVersion) = 1
    CREATE TABLE viewerNotes (
        id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        logger_id INT NOT NULL REFERENCES loggers(id),
        created_at DATETIME NOT NULL DEFAULT GETDATE(),
        note NVARCHAR(1024) NOT NULL
    )
GO
IF (SELECT db_version FROM keyDbVersion) = 1
    UPDATE keyDbVersion SET db_version = 2
GO
