/*
 * The README's example, set up as a host application would: the first argument is the data
 * directory, and the other arguments are added as rows to a default database from configuration
 * and to a named one from a file name. Each database's connection string and rows are printed.
 */
using System.Data.Common;
using Ixvidor.Core;
using Ixvidor.Data.Sqlite;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

ServiceCollection services = new();
services.AddSingleton(new ApplicationPaths(args[0]));
services.AddSingleton<IConfiguration>(new ConfigurationBuilder()
    .AddInMemoryCollection(new Dictionary<string, string?> { ["ConnectionStrings:Default"] = "Data Source=main.db" })
    .Build());
services.AddSqliteDatabase();
services.AddSqliteDatabase("archive", fileName: "archive/archive.db");

await using ServiceProvider provider = services.BuildServiceProvider();
foreach (DbDataSource database in new[] { provider.GetRequiredService<DbDataSource>(), provider.GetRequiredKeyedService<DbDataSource>("archive") })
{
    await database.RunSqliteAsync((connection, _) =>
    {
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "CREATE TABLE IF NOT EXISTS notes (text TEXT NOT NULL)";
        command.ExecuteNonQuery();
        command.CommandText = "INSERT INTO notes (text) VALUES ($text)";
        SqliteParameter text = command.Parameters.Add("$text", SqliteType.Text);
        foreach (string row in args.Skip(1))
        {
            text.Value = row;
            command.ExecuteNonQuery();
        }
    });

    List<string> rows = await database.RunSqliteAsync((connection, _) =>
    {
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "SELECT text FROM notes ORDER BY rowid";
        using SqliteDataReader reader = command.ExecuteReader();
        List<string> texts = [];
        while (reader.Read())
        {
            texts.Add(reader.GetString(0));
        }

        return texts;
    });

    Console.WriteLine(database.ConnectionString);
    rows.ForEach(row => Console.WriteLine($"  {row}"));
}
