-- Migration geçmişi tablosu (RunMigrationsAsync uygulanan migration id'lerini burada tutar)
CREATE TABLE IF NOT EXISTS __MigrationHistory (
    MigrationId TEXT NOT NULL PRIMARY KEY,
    AppliedAt TEXT NOT NULL DEFAULT (strftime('%Y-%m-%dT%H:%M:%f','now','localtime'))
);
