/*
 * Runs SchemaUpgrade and Seed directly against a fresh SQLite file, without the HTTP host. xUnit
 * creates a new class instance for each test, so each test gets its own temporary file, and
 * Dispose deletes it. NoUser gives the context an ICurrentUser with no user, and its TenantId is
 * settable so it can be pointed at the seeded tenant.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using WELVOLIA.Domain.Entities;
using WELVOLIA.Infrastructure;

namespace WELVOLIA.Tests;

/// <summary>Schema creation, schema upgrade and the demo seed on a fresh SQLite file.</summary>
public class DatabaseTests : IDisposable
{
    sealed class NoUser : ICurrentUser
    {
        public Guid? TenantId { get; set; }
        public Guid? UserId => null;
        public Guid? BranchId => null;
        public string? UserName => null;
        public string? Role => null;
    }

    readonly string _file = Path.Combine(Path.GetTempPath(), $"welvolia-{Guid.NewGuid():N}.db");
    readonly NoUser _user = new();

    /// <summary>
    /// Pooling=false makes the connection close along with the context, so the raw connection below
    /// and File.Delete can work on the same file.
    /// </summary>
    AppDbContext Open() => new(new DbContextOptionsBuilder<AppDbContext>().UseSqlite($"Data Source={_file};Pooling=false").Options, _user);

    public void Dispose() => File.Delete(_file);

    [Fact]
    public async Task Creates_and_seeds_the_demo_clinic()
    {
        await using (var db = Open())
        {
            // Created is true on the empty file.
            Assert.True((await SchemaUpgrade.EnsureAsync(db)).Created);
            await Seed.RunAsync(db, "Demo-Parola1");
        }
        await using var read = Open();
        var tenant = await read.Tenants.SingleAsync();
        // This is set on the shared NoUser before the counts below, so the open context sees the
        // seeded tenant's id.
        _user.TenantId = tenant.Id;
        Assert.Equal(1, await read.Branches.CountAsync());
        Assert.Equal(4, await read.Users.CountAsync());
        Assert.True(await read.Owners.AnyAsync() && await read.Animals.AnyAsync() && await read.Products.AnyAsync() && await read.Invoices.AnyAsync());
        // Payments and expenses reach the cash desk through the context's own tracking.
        Assert.True(await read.CashEntries.AnyAsync(c => c.Kind == "Gider") && await read.CashEntries.AnyAsync(c => c.Kind == "Tahsilat"));
    }

    [Fact]
    public async Task Upgrade_adds_a_missing_table_and_column()
    {
        await using (var db = Open()) await SchemaUpgrade.EnsureAsync(db);
        await using (var raw = new SqliteConnection($"Data Source={_file};Pooling=false"))
        {
            await raw.OpenAsync();
            using var cmd = raw.CreateCommand();
            // Leaves the file missing one table and one column, for the second EnsureAsync to put
            // back.
            cmd.CommandText = "DROP TABLE \"TrustedDevices\"; ALTER TABLE \"Owners\" DROP COLUMN \"Tags\";";
            await cmd.ExecuteNonQueryAsync();
        }
        await using var again = Open();
        var result = await SchemaUpgrade.EnsureAsync(again);
        Assert.False(result.Created);
        Assert.Contains(result.AddedTables, t => t.Contains("TrustedDevices"));
        Assert.Contains(result.AddedColumns, c => c.Contains("Tags"));
        // The restored Tags column is empty for every existing owner.
        Assert.Equal(0, await again.Owners.CountAsync(o => o.Tags != null));
    }
}
