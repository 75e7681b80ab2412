/*
 * Extension methods run caller code against a SQLite connection on a thread-pool worker via
 * Task.Run. The generic overload creates a connection from the data source and requires it to be a
 * SqliteConnection. It then opens the connection, checks cancellation and hands the connection and
 * token to the operation, disposing the connection when the operation returns or throws. The
 * Action overload wraps its delegate into a value-returning one and reuses that path, so both
 * overloads share the same checks and connection lifetime.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace Ixvidor.Data.Sqlite;

/// <summary>
/// Provides SQLite-specific operations for the shared database connection abstraction.
/// </summary>
public static class SqliteDataSourceExtensions
{
    /// <summary>
    /// Opens a SQLite connection on a worker thread and runs the supplied operation.
    /// </summary>
    /// <typeparam name="TResult">The value returned by the operation.</typeparam>
    /// <param name="database">The database data source.</param>
    /// <param name="operation">The SQLite operation to execute.</param>
    /// <param name="cancellationToken">The cancellation token to observe.</param>
    /// <returns>A task that produces the operation result.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="database"/> or <paramref name="operation"/> is <see langword="null"/>.</exception>
    /// <exception cref="InvalidOperationException"><paramref name="database"/> is not backed by Microsoft.Data.Sqlite.</exception>
    public static Task<TResult> RunSqliteAsync<TResult>(
        this DbDataSource database,
        Func<SqliteConnection, CancellationToken, TResult> operation,
        CancellationToken cancellationToken = default)
    {
        // Checked before Task.Run so null arguments throw to the caller synchronously rather than
        // faulting the returned task.
        ArgumentNullException.ThrowIfNull(database);
        ArgumentNullException.ThrowIfNull(operation);

        // Passing the token to Task.Run means a token already cancelled before the worker starts
        // yields a cancelled task without creating a connection.
        return Task.Run(() =>
        {
            using DbConnection connection = database.CreateConnection();
            // The using declaration disposes the connection even when this type check throws.
            if (connection is not SqliteConnection sqlite)
            {
                throw new InvalidOperationException("RunSqliteAsync requires a SQLite data source.");
            }

            sqlite.Open();
            // Checked after Open, which may take time, so a cancellation arriving meanwhile stops
            // before the operation runs.
            cancellationToken.ThrowIfCancellationRequested();
            return operation(sqlite, cancellationToken);
        }, cancellationToken);
    }

    /// <summary>
    /// Opens a SQLite connection on a worker thread and runs the supplied operation.
    /// </summary>
    /// <param name="database">The database data source.</param>
    /// <param name="operation">The SQLite operation to execute.</param>
    /// <param name="cancellationToken">The cancellation token to observe.</param>
    /// <returns>A task that completes when the operation finishes.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="database"/> or <paramref name="operation"/> is <see langword="null"/>.</exception>
    /// <exception cref="InvalidOperationException"><paramref name="database"/> is not backed by Microsoft.Data.Sqlite.</exception>
    public static Task RunSqliteAsync(
        this DbDataSource database,
        Action<SqliteConnection, CancellationToken> operation,
        CancellationToken cancellationToken = default)
    {
        // Only the operation is checked here; a null database is rejected by the generic overload
        // this delegates to.
        ArgumentNullException.ThrowIfNull(operation);

        return RunSqliteAsync(
            database,
            (connection, token) =>
            {
                operation(connection, token);
                // The value is discarded; it only lets the Action fit the Func overload.
                return true;
            },
            cancellationToken);
    }
}
