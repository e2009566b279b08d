-- Makes the sample database read by the Sqlite plugin:
--   sqlite3 configs/configurations/Sqlite/sample.db < configs/configurations/Sqlite/sample.sql
CREATE TABLE IF NOT EXISTS Measurements (
  Id INTEGER PRIMARY KEY AUTOINCREMENT,
  Machine TEXT NOT NULL,
  Temperature REAL,
  Status TEXT NOT NULL DEFAULT 'ok',
  CreatedAt TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP
);
INSERT INTO Measurements (Machine, Temperature) VALUES ('press1', 21.5), ('press2', 23.0);
