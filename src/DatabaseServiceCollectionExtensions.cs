/*
 * Registers an application database as a singleton DbDataSource built by the caller's factory on
 * first resolve. With no name it is the default DbDataSource; with a name it is a keyed
 * DbDataSource under that name, so a default and named databases stand side by side.
 */
using System.Data.Common;
using Microsoft.Extensions.DependencyInjection;

namespace Ixvidor.Data;

/// <summary>
/// Registers databases in Ixvidor dependency-injection containers.
/// </summary>
public static class DatabaseServiceCollectionExtensions
{
    /// <summary>
    /// Registers a database data source created by <paramref name="factory"/> when it is first resolved.
    /// </summary>
    /// <param name="services">The service collection to update.</param>
    /// <param name="factory">Creates the data source.</param>
    /// <param name="name">The database name when this database is not the default; it becomes the service key.</param>
    /// <returns>The same service collection.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="services"/> or <paramref name="factory"/> is <see langword="null"/>.</exception>
    public static IServiceCollection AddDatabase(
        this IServiceCollection services,
        Func<IServiceProvider, DbDataSource> factory,
        string? name)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(factory);

        return name is null
            ? services.AddSingleton(factory)
            : services.AddKeyedSingleton<DbDataSource>(name, (provider, _) => factory(provider));
    }
}
