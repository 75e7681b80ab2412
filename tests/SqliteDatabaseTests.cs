/*
 * Tests for the SQLite database registration and the RunSqliteAsync helper. Each test builds a
 * container through Build, which registers ApplicationPaths on this instance's temporary directory
 * and an in-memory configuration filled from the test's connection-string pairs, then lets the
 * test add its databases. Assertions read back what each resolved data source ended up with by
 * parsing its connection string through Options. Dispose clears the SQLite pools before deleting
 * the directory, so pooled connections let go of the database files first.
 */
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using Ixvidor.Core;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Ixvidor.Data.Sqlite.Tests;

public sealed class SqliteDatabaseTests : IDisposable
{
    /// <summary>
    /// A random name under the temp path gives each test instance its own data directory; nothing
    /// creates it here, which is why Dispose checks that it exists.
    /// </summary>
    private readonly string directory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        if (Directory.Exists(directory))
        {
            Directory.Delete(directory, true);
        }
    }

    /// <summary>
    /// Each pair becomes the key ConnectionStrings:Name, so ("off", "Data Source=off.db") is stored
    /// under ConnectionStrings:off; register then adds the databases under test to the same
    /// collection.
    /// </summary>
    private ServiceProvider Build(Action<IServiceCollection> register, params (string Name, string Value)[] connectionStrings)
    {
        ServiceCollection services = new();
        services.AddSingleton(new ApplicationPaths(directory));
        services.AddSingleton<IConfiguration>(new ConfigurationBuilder()
            .AddInMemoryCollection(connectionStrings.Select(entry => KeyValuePair.Create<string, string?>($"ConnectionStrings:{entry.Name}", entry.Value)))
            .Build());
        register(services);
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// Parses the connection string on every call, so each assertion sees the string the
    /// registration finally produced.
    /// </summary>
    private static SqliteConnectionStringBuilder Options(DbDataSource database) => new(database.ConnectionString);

    [Fact]
    public void FileNameResolvesUnderDataDirectoryAndAppliesConfigure()
    {
        using ServiceProvider provider = Build(services => services.AddSqliteDatabase(
            fileName: Path.Combine("sub", "app.db"),
            configure: options => options.Cache = SqliteCacheMode.Shared));

        DbDataSource database = provider.GetRequiredService<DbDataSource>();
        using DbConnection connection = database.OpenConnection();

        // The relative file name is expected to be joined onto the data directory, giving the temp
        // directory followed by sub and app.db.
        Assert.Equal(Path.Combine(directory, "sub", "app.db"), Options(database).DataSource);
        Assert.Equal(SqliteCacheMode.Shared, Options(database).Cache);
        // Opening the connection must have created the file, so the sub folder beneath the data
        // directory must exist as well.
        Assert.True(File.Exists(Path.Combine(directory, "sub", "app.db")));
        // A file name made only of whitespace is rejected when registering, before any container
        // or configuration exists.
        Assert.Throws<ArgumentException>(() => new ServiceCollection().AddSqliteDatabase(fileName: " "));
    }

    [Fact]
    public void ForeignKeysDefaultsOnUnlessSettingsTurnThemOff()
    {
        bool? seen = null;
        using ServiceProvider provider = Build(
            services => services
                .AddSqliteDatabase(fileName: "app.db", configure: options => seen = options.ForeignKeys)
                .AddSqliteDatabase("off"),
            ("off", "Data Source=off.db;Foreign Keys=False"));

        Assert.True(Options(provider.GetRequiredService<DbDataSource>()).ForeignKeys);
        // Configure already sees ForeignKeys as true, so the default is applied before the
        // caller's callback.
        Assert.True(seen);
        // An explicit Foreign Keys=False in the configured connection string overrides the
        // default.
        Assert.False(Options(provider.GetRequiredKeyedService<DbDataSource>("off")).ForeignKeys);
    }

    [Fact]
    public void ConnectionStringsGiveDefaultAndNamedDatabases()
    {
        using ServiceProvider provider = Build(
            services => services.AddSqliteDatabase().AddSqliteDatabase("memory").AddSqliteDatabase("mode").AddSqliteDatabase("uri"),
            ("Default", "Data Source=main.db"),
            ("memory", "Data Source=:memory:"),
            ("mode", "Data Source=shared;Mode=Memory"),
            ("uri", "Data Source=file:app.db?cache=shared"));

        // A relative Data Source from configuration is resolved under the data directory, just as
        // a file name is.
        Assert.Equal(Path.Combine(directory, "main.db"), Options(provider.GetRequiredService<DbDataSource>()).DataSource);
        // In-memory names, a Mode=Memory source and a file: URI are expected back unchanged, not
        // turned into paths.
        Assert.Equal(":memory:", Options(provider.GetRequiredKeyedService<DbDataSource>("memory")).DataSource);
        Assert.Equal("shared", Options(provider.GetRequiredKeyedService<DbDataSource>("mode")).DataSource);
        Assert.Equal("file:app.db?cache=shared", Options(provider.GetRequiredKeyedService<DbDataSource>("uri")).DataSource);
    }

    [Fact]
    public void MissingOrInvalidConnectionStringThrowsOnResolve()
    {
        using ServiceProvider provider = Build(
            services => services.AddSqliteDatabase().AddSqliteDatabase("bad"),
            ("bad", "Unknown Setting=1"));

        // Both failures surface only when the data source is resolved; the default one fails
        // because no ConnectionStrings:Default exists.
        Assert.Contains("ConnectionStrings:Default must", Assert.Throws<InvalidOperationException>(() => provider.GetRequiredService<DbDataSource>()).Message);
        Assert.Contains("ConnectionStrings:bad is not", Assert.Throws<InvalidOperationException>(() => provider.GetRequiredKeyedService<DbDataSource>("bad")).Message);
    }

    [Fact]
    public async Task RunSqliteAsyncReturnsTheOperationResult()
    {
        using ServiceProvider provider = Build(services => services.AddSqliteDatabase(fileName: "app.db"));

        long result = await provider.GetRequiredService<DbDataSource>().RunSqliteAsync((connection, _) =>
        {
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = "SELECT 6 * 7";
            // SQLite hands back integer results as a boxed long, so the cast must be to long.
            return (long)command.ExecuteScalar()!;
        });

        Assert.Equal(42, result);
    }

    [Fact]
    public void RunSqliteAsyncRejectsNullArgumentsAtTheCall()
    {
        DbDataSource database = SqliteFactory.Instance.CreateDataSource("Data Source=:memory:");

        // The block bodies discard the task, so these pass only if the exception is thrown
        // synchronously at the call rather than stored in the returned task.
        Assert.Throws<ArgumentNullException>(() => { _ = ((DbDataSource)null!).RunSqliteAsync((_, _) => 1); });
        Assert.Throws<ArgumentNullException>(() => { _ = ((DbDataSource)null!).RunSqliteAsync((_, _) => { }); });
        // The casts pick the function overload and the action overload, so both are checked.
        Assert.Throws<ArgumentNullException>(() => { _ = database.RunSqliteAsync((Func<SqliteConnection, CancellationToken, int>)null!); });
        Assert.Throws<ArgumentNullException>(() => { _ = database.RunSqliteAsync((Action<SqliteConnection, CancellationToken>)null!); });
    }

    [Fact]
    public async Task RunSqliteAsyncRequiresASqliteDataSource()
    {
        // A data source from another provider, never opened, to show RunSqliteAsync rejects it
        // through the returned task.
        DbDataSource database = new OtherFactory().CreateDataSource("other");

        await Assert.ThrowsAsync<InvalidOperationException>(() => database.RunSqliteAsync((_, _) => 1));
    }

    [Fact]
    public async Task RunSqliteAsyncWithCancelledTokenNeverRunsTheOperation()
    {
        using ServiceProvider provider = Build(services => services.AddSqliteDatabase(fileName: "app.db"));
        bool ran = false;

        // The token is already cancelled when passed, so the operation must be skipped.
        Task<bool> task = provider.GetRequiredService<DbDataSource>().RunSqliteAsync((_, _) => ran = true, new CancellationToken(true));

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => task);
        // The task must end cancelled, not faulted.
        Assert.True(task.IsCanceled);
        Assert.False(ran);
    }

    [Fact]
    public async Task RunSqliteAsyncWithActionRunsItOnAnOpenConnection()
    {
        using ServiceProvider provider = Build(services => services.AddSqliteDatabase(fileName: "app.db"));
        ConnectionState? state = null;

        await provider.GetRequiredService<DbDataSource>().RunSqliteAsync((connection, _) => { state = connection.State; });

        Assert.Equal(ConnectionState.Open, state);
    }

    /// <summary>
    /// The smallest provider factory that can produce a data source; only connection creation is
    /// overridden.
    /// </summary>
    private sealed class OtherFactory : DbProviderFactory
    {
        public override DbConnection CreateConnection() => new OtherConnection();
    }

    /// <summary>
    /// A stub connection that never opens anything: State is always Closed and commands or
    /// transactions throw NotSupportedException.
    /// </summary>
    private sealed class OtherConnection : DbConnection
    {
        [AllowNull]
        public override string ConnectionString { get; set; } = "";
        public override string Database => "";
        public override string DataSource => "";
        public override string ServerVersion => "";
        public override ConnectionState State => ConnectionState.Closed;
        public override void ChangeDatabase(string databaseName) { }
        public override void Close() { }
        public override void Open() { }
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => throw new NotSupportedException();
        protected override DbCommand CreateDbCommand() => throw new NotSupportedException();
    }
}
