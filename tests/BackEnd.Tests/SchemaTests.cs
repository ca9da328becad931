/*
 * Checks that the migrations fully reverse and apply again. It counts the tables and seeded rows,
 * migrates down to before the first migration, confirms no tables are left, then migrates back up
 * and repeats the count. The scope's context is the same app's context, so this runs against the
 * factory's own database.
 */
using Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.Extensions.DependencyInjection;

namespace BackEnd.Tests;

public class SchemaTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _factory;

    public SchemaTests(ApiFactory factory) => _factory = factory;

    [Fact]
    public async Task MigratesDownToEmptyAndUpAgainWithSeeds()
    {
        using var scope = _factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        var migrator = db.GetService<IMigrator>();

        // The start has already migrated up: 21 tables and ServiceTimelines.
        await AssertSchemaAsync(db);

        // Migration.InitialDatabase targets the state before any migration, so every migration is
        // reverted.
        await migrator.MigrateAsync(Migration.InitialDatabase);
        Assert.Equal(0, await CountTablesAsync(db));

        await migrator.MigrateAsync();
        await AssertSchemaAsync(db);
    }

    private static async Task AssertSchemaAsync(AppDbContext db)
    {
        Assert.Equal(22, await CountTablesAsync(db));
        Assert.Equal(new[] { "Admin", "SuperAdmin", "Technician" }, await db.Roles.Select(x => x.Name!).OrderBy(x => x).ToListAsync());
        // Seed data must come back with the schema: status id 4 is named "Closed".
        Assert.Equal("Closed", (await db.M_ServiceStatuses.SingleAsync(x => x.Id == 4)).Name);
    }

    private static async Task<int> CountTablesAsync(AppDbContext db)
        => (await db.Database.SqlQuery<int>($"SELECT COUNT(*) AS `Value` FROM information_schema.tables WHERE table_schema = DATABASE() AND table_name <> '__EFMigrationsHistory'").ToListAsync()).Single();
}
