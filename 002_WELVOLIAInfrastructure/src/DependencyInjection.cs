/*
 * Registers AppDbContext on PostgreSQL or SQLite from configuration, with split queries on both. A
 * missing Database:Provider, or any value but "Postgres" in any letter case, selects SQLite.
 * DataFolder supplies and creates the default SQLite file location.
 */
using System;
using System.IO;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Npgsql.EntityFrameworkCore.PostgreSQL;

namespace WELVOLIA.Infrastructure;

public static class DependencyInjection
{
    public static IServiceCollection AddInfrastructure(
        this IServiceCollection services, IConfiguration configuration)
    {
        string provider = configuration["Database:Provider"] ?? "Sqlite";
        string? connection = configuration["Database:ConnectionString"];

        // With scoped options this lambda runs for each scope resolving the context, so a missing
        // Postgres connection string throws there, not at registration.
        services.AddDbContext<AppDbContext>(options =>
        {
            if (provider.Equals("Postgres", StringComparison.OrdinalIgnoreCase))
            {
                if (string.IsNullOrWhiteSpace(connection))
                {
                    throw new InvalidOperationException("Database:ConnectionString is required for Postgres.");
                }

                // The program's dates are UTC without a kind (day.ToDateTime(...) - Istanbul); Npgsql takes
                // them as before its timestamptz rules only with the legacy behaviour.
                AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
                options.UseNpgsql(connection, o => o.UseQuerySplittingBehavior(QuerySplittingBehavior.SplitQuery));
            }
            else
            {
                // A configured connection string is used as is; only without one is DataFolder
                // called, creating the folder.
                string path = connection ?? $"Data Source={Path.Combine(DataFolder(configuration), "welvolia.db")}";
                options.UseSqlite(path, o => o.UseQuerySplittingBehavior(QuerySplittingBehavior.SplitQuery));
            }
        }, contextLifetime: ServiceLifetime.Scoped, optionsLifetime: ServiceLifetime.Scoped);

        return services;
    }

    public static string DataFolder(IConfiguration configuration)
    {
        string folder = configuration["Database:DataFolder"]
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WELVOLIA");
        // Creating an existing directory does nothing, so repeated calls are harmless.
        Directory.CreateDirectory(folder);
        return folder;
    }
}
