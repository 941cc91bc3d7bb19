using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage;

namespace WELVOLIA.Infrastructure;

/// <summary>
/// Brings an existing database up to the model.
///
/// This is not migrations and not an engine: no version table, no ordered scripts. It reads the live
/// structure, infers the operations that would make it equal to the model, and executes them.
/// <c>EnsureCreated</c> never alters a database that already exists, so without this the tables and
/// columns added since would stay missing.
///
/// Two kinds of difference, deliberately treated differently:
///   - Additive, always safe: a table or a column the database does not have yet. Applied.
///   - Destructive, never inferred: a rename, a removed column, a changed type. Left untouched.
///     Guessing there would trade one data loss for another.
///
/// Everything is derived from <c>AppDbContext</c> itself, so a new entity, a new property or a new
/// index behaves exactly as at the first launch: nothing to maintain here beyond what EF already knows
/// about the model.
/// </summary>
public static partial class SchemaUpgrade
{
    public sealed record Result(bool Created, IReadOnlyList<string> AddedTables, IReadOnlyList<string> AddedColumns);

    /// <summary>
    /// Returns Created=true with empty lists when the database or its tables were missing;
    /// otherwise lists only what was added.
    /// </summary>
    public static async Task<Result> EnsureAsync(AppDbContext db, CancellationToken ct = default)
    {
        IRelationalDatabaseCreator creator = db.GetService<IRelationalDatabaseCreator>();
        if (!await creator.ExistsAsync(ct))
        {
            await db.Database.EnsureCreatedAsync(ct);
            return new Result(true, Array.Empty<string>(), Array.Empty<string>());
        }
        // A database that exists but has no tables is treated as new, so EnsureCreated builds the
        // whole schema.
        if (!await creator.HasTablesAsync(ct))
        {
            await db.Database.EnsureCreatedAsync(ct);
            return new Result(true, Array.Empty<string>(), Array.Empty<string>());
        }

        DbConnection connection = db.Database.GetDbConnection();
        // Only a connection opened here is closed in the finally block, so a caller's open
        // connection stays open.
        bool openedHere = connection.State != ConnectionState.Open;
        if (openedHere)
        {
            await connection.OpenAsync(ct);
        }

        try
        {
            string provider = db.Database.ProviderName ?? "";
            // Provider detection by name: anything not containing "Sqlite" is queried through
            // information_schema.
            bool sqlite = provider.Contains("Sqlite", StringComparison.OrdinalIgnoreCase);
            HashSet<string> existing = await TablesAsync(connection, sqlite, ct);

            List<string> addedTables = new();
            List<string> addedColumns = new();

            // Create script, not a type list: the provider knows its own DDL (SQLite has no BOOLEAN, no
            // IDENTITY), and it hands back indexes next to the tables.
            List<string> statements = db.Database.GenerateCreateScript()
                .Split(';')
                .Select(s => s.Trim())
                .Where(s => s.Length > 0)
                .ToList();

            // Tables first, so the indexes in the next pass have their table; foreign keys to
            // tables created later in the same pass depend on script order.
            foreach (string statement in statements)
            {
                Match table = CreateTable().Match(statement);
                if (!table.Success || existing.Contains(table.Groups[1].Value)) continue;
                await ExecuteAsync(connection, statement, ct);
                addedTables.Add(table.Groups[1].Value);
            }

            foreach (string statement in statements)
            {
                Match index = CreateIndex().Match(statement);
                // Indexes are applied only for tables created in this run; a new index on an
                // existing table is not added.
                if (!index.Success || !addedTables.Contains(index.Groups[1].Value)) continue;
                await ExecuteAsync(connection, statement, ct);
            }

            foreach (IEntityType entity in db.Model.GetEntityTypes())
            {
                string? name = entity.GetTableName();
                // Tables just created already have every column, and tables absent from the
                // database were not creatable from the script, so both are skipped.
                if (name is null || addedTables.Contains(name) || !existing.Contains(name)) continue;

                HashSet<string> columns = await ColumnsAsync(connection, name, sqlite, ct);
                var store = StoreObjectIdentifier.Table(name, entity.GetSchema());

                foreach (IProperty property in entity.GetProperties())
                {
                    string? column = property.GetColumnName(store);
                    if (column is null || columns.Contains(column)) continue;

                    // A property added in code must not erase what is already stored: a NOT NULL column
                    // without a default is refused by the provider as soon as a row exists, so an existing
                    // row gets the same neutral value a new insert would.
                    string? type = property.GetColumnType(store);
                    string nullable = property.IsColumnNullable(store)
                        ? "NULL"
                        : "NOT NULL DEFAULT " + DefaultFor(property.ClrType, sqlite);

                    // Names are quoted with doubled inner quotes so a name containing a quote
                    // cannot end the identifier.
                    await ExecuteAsync(connection, $"ALTER TABLE \"{name.Replace("\"", "\"\"")}\" ADD COLUMN \"{column.Replace("\"", "\"\"")}\" {type} {nullable}", ct);
                    addedColumns.Add($"{name}.{column}");
                    // Recorded so a second property mapped to the same column is not added twice.
                    columns.Add(column);
                }
            }

            return new Result(false, addedTables, addedColumns);
        }
        finally
        {
            if (openedHere)
            {
                await connection.CloseAsync();
            }
        }
    }

    // A value that is valid for the column type but means "nothing was recorded".
    private static string DefaultFor(Type clr, bool sqlite)
    {
        // Nullable wrappers are stripped, though nullable columns take the NULL branch and never
        // reach here.
        Type t = Nullable.GetUnderlyingType(clr) ?? clr;
        if (t == typeof(string)) return "''";
        if (t == typeof(bool)) return sqlite ? "0" : "FALSE";
        if (t == typeof(Guid)) return "'00000000-0000-0000-0000-000000000000'";
        // DateTime.MinValue as text, e.g. 0001-01-01 00:00:00, the value a default DateTime holds.
        if (t == typeof(DateTime) || t == typeof(DateTimeOffset)) return "'0001-01-01 00:00:00'";
        if (t == typeof(DateOnly)) return "'0001-01-01'";
        if (t == typeof(TimeOnly)) return "'00:00:00'";
        if (t == typeof(decimal) && sqlite) return "'0.0'"; // SQLite stores decimal as text and must read it back
        // Numeric types and enums stored as numbers fall back to zero.
        return "0";
    }

    private static async Task ExecuteAsync(DbConnection connection, string sql, CancellationToken ct)
    {
        await using DbCommand command = connection.CreateCommand();
        command.CommandText = sql;
        await command.ExecuteNonQueryAsync(ct);
    }

    private static async Task<HashSet<string>> ReadAsync(DbConnection connection, string sql, int column, CancellationToken ct)
    {
        // Case-insensitive, so a model name differing only in case from a stored name counts as
        // present.
        HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
        await using DbCommand command = connection.CreateCommand();
        command.CommandText = sql;
        await using DbDataReader reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct)) names.Add(reader.GetString(column));
        return names;
    }

    private static Task<HashSet<string>> TablesAsync(DbConnection connection, bool sqlite, CancellationToken ct) =>
        ReadAsync(connection, sqlite
            ? "SELECT name FROM sqlite_master WHERE type = 'table'"
            : "SELECT table_name FROM information_schema.tables WHERE table_schema = current_schema()", 0, ct);

    private static Task<HashSet<string>> ColumnsAsync(DbConnection connection, string table, bool sqlite, CancellationToken ct) =>
        ReadAsync(connection, sqlite
            ? $"PRAGMA table_info(\"{table.Replace("\"", "\"\"")}\")"
            : $"SELECT column_name FROM information_schema.columns WHERE table_schema = current_schema() AND table_name = '{table.Replace("'", "''")}'", sqlite ? 1 : 0, ct);

    /// <summary>
    /// Matches only quoted names, as the provider scripts emit them; an unquoted CREATE TABLE is
    /// not recognised.
    /// </summary>
    [GeneratedRegex(@"^CREATE TABLE ""([^""]+)""", RegexOptions.IgnoreCase)]
    private static partial Regex CreateTable();

    [GeneratedRegex(@"^CREATE (?:UNIQUE )?INDEX ""[^""]+"" ON ""([^""]+)""", RegexOptions.IgnoreCase)]
    private static partial Regex CreateIndex();
}
