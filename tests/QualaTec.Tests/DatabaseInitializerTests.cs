/*
 * Checks that the database initializer both creates a new SQLite file and upgrades an older one to
 * the current schema. A temporary file is created, downgraded by hand and initialized again. It is
 * then written and read through fresh contexts from the factory.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using QualaTec.Core.Options;
using QualaTec.Infrastructure.Db;
using QualaTec.Infrastructure.Db.Entities;
using QualaTec.Infrastructure.Db.Services;

namespace QualaTec.Tests;

public sealed class DatabaseInitializerTests
{
    [Fact]
    public async Task CreatesNewFileAndUpgradesItAgain()
    {
        var path = Path.Combine(Path.GetTempPath(), $"qualatec-{Guid.NewGuid():N}.db");
        // Pooling=False means no pooled connection keeps the file open, so it can be deleted at
        // the end.
        var services = new ServiceCollection()
            .Configure<DatabaseOptions>(o => o.ConnectionString = $"Data Source={path};Pooling=False")
            .AddQualaTecDatabase()
            .BuildServiceProvider();
        var initializer = services.GetRequiredService<DatabaseInitializer>();
        var factory = services.GetRequiredService<IDbContextFactory<QualaTecDbContext>>();

        await initializer.EnsureCreatedAsync();
        await using (var db = await factory.CreateDbContextAsync())
        {
            // An older file: no saved_accounts table and no users.OfficeCity column yet.
            await db.Database.ExecuteSqlRawAsync("DROP TABLE saved_accounts; ALTER TABLE users DROP COLUMN OfficeCity;");
        }

        // The second run must restore the dropped table and column, otherwise the insert of
        // OfficeCity below fails.
        await initializer.EnsureCreatedAsync();
        await using (var db = await factory.CreateDbContextAsync())
        {
            db.Users.Add(new UserEntity { Id = 777001, Email = "op@torrirel.ru", OfficeCity = "Хабаровск", IsTraining = true });
            await db.SaveChangesAsync();
        }

        await using (var db = await factory.CreateDbContextAsync())
        {
            // A separate context reads the row back, so the values come from the file and not from
            // a change tracker.
            var user = await db.Users.SingleAsync();
            Assert.Equal(777001, user.Id);
            Assert.Equal("Хабаровск", user.OfficeCity);
            // The restored saved_accounts table and the drafts table exist and start empty.
            Assert.Equal(0, await db.SavedAccounts.CountAsync());
            Assert.Equal(0, await db.CreateOrderDrafts.CountAsync());
        }

        File.Delete(path);
    }
}
