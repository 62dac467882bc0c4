using Dapper;
using Microsoft.Data.Sqlite;
using SolveRen.AnonTerminal.Core.Configuration;
using SolveRen.AnonTerminal.Data.TypeConverters;
using Serilog;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace SolveRen.AnonTerminal.Data.Local
{
    /// <summary>
    /// SQLite veritabanı — schema migration'ları embedded kaynaklardan otomatik uygulanır.
    ///
    /// Thread-Safety: her çağrıda yeni bağlantı açılır.
    /// WAL modu aktif — okuma/yazma eş zamanlı çalışabilir.
    /// </summary>
    public class SqliteDatabase : IAsyncDisposable
    {
        private readonly string _connectionString;
        private readonly ILogger _logger = Log.ForContext<SqliteDatabase>();

        public SqliteDatabase(DatabaseSettings settings)
        {
            // A relative SqlitePath resolves against the current directory. Missing parent
            // directories are created first so that opening the file does not fail.
            var fullPath = Path.GetFullPath(settings.SqlitePath);
            var directory = Path.GetDirectoryName(fullPath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                Directory.CreateDirectory(directory);

            _connectionString = $"Data Source={fullPath}";
        }

        /// <summary>Veritabanını başlat: pragma ayarla, migration'ları çalıştır.</summary>
        public async Task InitializeAsync()
        {
            _logger.Information("SQLite veritabanı başlatılıyor...");

            // Dapper type handler'larını kaydet
            DapperTypeHandlerConfig.Configure();

            await using var connection = CreateConnection();
            await connection.OpenAsync();

            // WAL modu (eş zamanlı okuma/yazma)
            await using (var walCmd = connection.CreateCommand())
            {
                // WAL mode is stored in the database file, so setting it once here also covers the
                // fresh connections CreateConnection returns later.
                walCmd.CommandText = "PRAGMA journal_mode=WAL;";
                await walCmd.ExecuteNonQueryAsync();
            }

            // Schema migration'larını uygula
            await RunMigrationsAsync(connection);

            _logger.Information("SQLite veritabanı başarıyla başlatıldı");
        }

        /// <summary>Yeni bir bağlantı oluştur (her işlemde taze bağlantı).</summary>
        public SqliteConnection CreateConnection() => new SqliteConnection(_connectionString);

        /// <summary>Embedded .sql kaynaklarından migration'ları sırayla uygular.</summary>
        private async Task RunMigrationsAsync(SqliteConnection connection)
        {
            // Only embedded resources of this assembly whose names contain "Migrations" and end in
            // ".sql" are picked up.
            var assembly = Assembly.GetExecutingAssembly();
            var resourceNames = assembly.GetManifestResourceNames();

            // Migration dosyalarını ada göre sırala
            var migrationFiles = resourceNames
                .Where(r => r.Contains("Migrations") && r.EndsWith(".sql"))
                .OrderBy(r => r)
                .ToList();

            // Files run in name order, so ids need zero-padded prefixes. With 1_, 2_ and 10_,
            // "10_" sorts before "2_".
            foreach (var resourceName in migrationFiles)
            {
                // Migration ID = dosya adı (uzantısız)
                var migrationId = Path.GetFileNameWithoutExtension(resourceName).Split('.').Last() ?? resourceName;
                // The id is the name segment right after "Migrations", so
                // "App.Migrations.001_Init.sql" gives "001_Init". A dot inside a file name cuts
                // the id at that dot. If there is no such segment, the value computed above (the
                // last segment before ".sql") stays.
                var parts = resourceName.Split('.');
                for (int i = 0; i < parts.Length; i++)
                {
                    if (parts[i] == "Migrations" && i + 1 < parts.Length)
                    {
                        migrationId = parts[i + 1];
                        break;
                    }
                }

                // __MigrationHistory tablosu yoksa veya bu migration uygulanmamışsa çalıştır
                if (await IsMigrationAppliedAsync(connection, migrationId))
                {
                    _logger.Debug("Migration zaten uygulanmış: {MigrationId}", migrationId);
                    continue;
                }

                _logger.Information("Migration uygulanıyor: {MigrationId}", migrationId);

                await using var stream = assembly.GetManifestResourceStream(resourceName);
                // A missing stream is logged and skipped without being recorded, so it is tried
                // again on the next start.
                if (stream == null)
                {
                    _logger.Warning("Migration dosyası okunamadı: {ResourceName}", resourceName);
                    continue;
                }

                using var reader = new StreamReader(stream);
                var sql = await reader.ReadToEndAsync();

                // SQL script'i çalıştır (GO benzeri ayırıcı için ';' kullanılıyor)
                var statements = sql.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                // The script is split at every ';', including one inside a string literal or
                // trigger body. Migrations must use ';' only between statements.
                foreach (var stmt in statements)
                {
                    // Yorum satırlarını temizle
                    var cleanedLines = stmt.Split('\n').Where(line => !line.TrimStart().StartsWith("--"));
                    // Only whole lines starting with "--" are removed. A comment after code on the
                    // same line is passed to SQLite.
                    var cleanedSql = string.Join('\n', cleanedLines).Trim();
                    if (string.IsNullOrWhiteSpace(cleanedSql)) continue;

                    // No transaction wraps a file. If a statement throws, the earlier ones stay
                    // applied and the id is not recorded, so the whole file runs again on the next
                    // start.
                    await using var cmd = connection.CreateCommand();
                    cmd.CommandText = cleanedSql;
                    await cmd.ExecuteNonQueryAsync();
                }

                // Uygulanan migration'ı kaydet
                await RecordMigrationAsync(connection, migrationId);
                _logger.Information("Migration başarıyla uygulandı: {MigrationId}", migrationId);
            }
        }

        private static async Task<bool> IsMigrationAppliedAsync(SqliteConnection connection, string migrationId)
        {
            // Any error, including a missing __MigrationHistory table, counts as not applied.
            // Therefore the first migration must create that table, or RecordMigrationAsync throws
            // and initialization stops.
            try
            {
                await using var cmd = connection.CreateCommand();
                cmd.CommandText = "SELECT COUNT(1) FROM [__MigrationHistory] WHERE [MigrationId] = @id";
                cmd.Parameters.AddWithValue("@id", migrationId);
                var count = await cmd.ExecuteScalarAsync();
                return Convert.ToInt64(count) > 0;
            }
            catch
            {
                // Tablo henüz yok
                return false;
            }
        }

        private static async Task RecordMigrationAsync(SqliteConnection connection, string migrationId)
        {
            await using var cmd = connection.CreateCommand();
            cmd.CommandText = "INSERT INTO [__MigrationHistory] ([MigrationId]) VALUES (@id)";
            cmd.Parameters.AddWithValue("@id", migrationId);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Nothing is held open here, because connections are created per call. Disposal only logs.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            _logger.Debug("SqliteDatabase dispose ediliyor");
            await ValueTask.CompletedTask;
            GC.SuppressFinalize(this);
        }
    }
}
