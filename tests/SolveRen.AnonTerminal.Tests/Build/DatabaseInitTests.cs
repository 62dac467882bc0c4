using Dapper;
using SolveRen.AnonTerminal.Core.Configuration;
using SolveRen.AnonTerminal.Data.Local;

namespace SolveRen.AnonTerminal.Tests.Build;

public class DatabaseInitTests
{
    [Fact]
    public async Task FreshDatabaseHasItsMigrationsApplied()
    {
        var path = Path.Combine(Path.GetTempPath(), $"anons-{Guid.NewGuid():N}.db");
        var db = new SqliteDatabase(new DatabaseSettings { SqlitePath = path });
        await db.InitializeAsync();
        await db.InitializeAsync(); // ikinci başlatma migration'ları tekrar uygulamaz

        await using var conn = db.CreateConnection();
        var applied = (await conn.QueryAsync<string>("SELECT MigrationId FROM __MigrationHistory")).ToList();
        Assert.NotEmpty(applied);
        Assert.Equal(applied.Count, applied.Distinct().Count());
    }
}
