-- Melvitia database structure, version 2.
-- Run in the new, empty database; batches are split by GO lines.
CREATE TABLE keyDbIdentification (
    db_guid NVARCHAR(38) NOT NULL PRIMARY KEY
)
GO
CREATE TABLE keyDbVersion (
    db_version INT NOT NULL
)
GO
INSERT INTO keyDbVersion (db_version) VALUES (2)
GO
CREATE TABLE loggers (
    id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    serial_number NVARCHAR(32) NOT NULL UNIQUE,
    name NVARCHAR(128) NULL
)
GO
CREATE TABLE measurements (
    id BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    logger_id INT NOT NULL REFERENCES loggers(id),
    channel INT NOT NULL,
    measured_at DATETIME NOT NULL,
    value FLOAT NULL
)
GO
CREATE INDEX ix_measurements_logger_time ON measurements (logger_id, measured_at)
GO
-- Notes that the DB Viewer's account (reader_extra) may write.
CREATE TABLE viewerNotes (
    id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    logger_id INT NOT NULL REFERENCES loggers(id),
    created_at DATETIME NOT NULL DEFAULT GETDATE(),
    note NVARCHAR(1024) NOT NULL
)
GO
