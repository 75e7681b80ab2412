/*
 * Registers a SQLite DbDataSource through AddDatabase, building its settings from an explicit file
 * name or from the ConnectionStrings entry for the name. Inside the factory, settings pass through
 * a fixed order: read or create them, default Foreign Keys to on, apply the caller's configure
 * callback, then resolve the file path under the application data directory. ReadOptions turns
 * missing or unparsable connection strings into InvalidOperationException. PreparePath rewrites
 * only plain file paths.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Ixvidor.Core;

namespace Ixvidor.Data.Sqlite;

/// <summary>
/// Registers SQLite databases in Ixvidor dependency-injection containers.
/// </summary>
public static class SqliteServiceCollectionExtensions
{
    /// <summary>
    /// Registers a SQLite data source using the given file name or the connection string from <c>ConnectionStrings:&lt;name&gt;</c>.
    /// </summary>
    /// <param name="services">The service collection to update.</param>
    /// <param name="name">The configured database name when this database is not the default.</param>
    /// <param name="fileName">The SQLite file name, relative to the application data directory. Supply this value or add the connection string to <c>ConnectionStrings:&lt;name&gt;</c>.</param>
    /// <param name="configure">How to customize SQLite settings.</param>
    /// <returns>The same service collection.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="services"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentException"><paramref name="fileName"/> is empty or only whitespace.</exception>
    /// <exception cref="InvalidOperationException">The connection string for <paramref name="name"/> is missing or is not valid SQLite settings.</exception>
    public static IServiceCollection AddSqliteDatabase(
        this IServiceCollection services,
        string? name = null,
        string? fileName = null,
        Action<SqliteConnectionStringBuilder>? configure = null)
    {
        ArgumentNullException.ThrowIfNull(services);

        // A null file name selects configuration, while a supplied one must contain non-whitespace
        // text.
        if (fileName is not null)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(fileName);
        }

        return services.AddDatabase((provider) =>
        {
            // With no name, the lookup uses ConnectionStrings:Default, while AddDatabase still
            // receives the null name.
            SqliteConnectionStringBuilder options = fileName is null
                ? ReadOptions(provider.GetRequiredService<IConfiguration>(), name ?? "Default")
                : new SqliteConnectionStringBuilder { DataSource = fileName };

            // Only settings that leave Foreign Keys unset get the default, so an explicit Foreign
            // Keys=False in the connection string is kept.
            if (options.ForeignKeys is null)
            {
                options.ForeignKeys = true;
            }

            // Runs after the default so callers can override it, and before PreparePath so a
            // DataSource or Mode they set is resolved too.
            configure?.Invoke(options);
            PreparePath(options, provider.GetRequiredService<ApplicationPaths>());

            SQLitePCL.Batteries_V2.Init();

            return SqliteFactory.Instance.CreateDataSource(options.ConnectionString);
        }, name);
    }

    private static SqliteConnectionStringBuilder ReadOptions(IConfiguration configuration, string name)
    {
        string? text = configuration.GetConnectionString(name);
        if (string.IsNullOrWhiteSpace(text))
        {
            throw new InvalidOperationException($"ConnectionStrings:{name} must be configured for the SQLite database.");
        }

        try
        {
            return new SqliteConnectionStringBuilder(text);
        }
        catch (Exception exception) when (exception is ArgumentException or FormatException)
        {
            // Only parse errors are translated here; other exceptions from the builder propagate
            // unchanged.
            throw new InvalidOperationException(
                $"ConnectionStrings:{name} is not a valid SQLite connection string.");
        }
    }

    private static void PreparePath(SqliteConnectionStringBuilder options, ApplicationPaths paths)
    {
        string source = options.DataSource;

        // Empty sources, in-memory databases and file: URIs are passed through without any path
        // handling.
        if (source.Length == 0
            || source == ":memory:"
            || options.Mode == SqliteOpenMode.Memory
            || source.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // A relative path resolves against the data directory, so app.db with data directory
        // /srv/data becomes /srv/data/app.db; an absolute path stays unchanged.
        options.DataSource = Path.GetFullPath(source, paths.DataDirectory);

        // ReadWriteCreate, the builder's default mode, may create the database file, so its parent
        // directory is created first; other modes leave the directory alone.
        if (options.Mode == SqliteOpenMode.ReadWriteCreate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(options.DataSource)!);
        }
    }
}
