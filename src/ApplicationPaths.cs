/*
 * The folders an application keeps its files in. The host creates one and registers it as a
 * singleton; AddSqliteDatabase resolves relative SQLite file names against its data directory.
 */
namespace Ixvidor.Core;

/// <summary>
/// Describes where the application keeps its files.
/// </summary>
/// <param name="dataDirectory">The application's data directory; a relative path is made full against the current directory.</param>
public sealed class ApplicationPaths(string dataDirectory)
{
    /// <summary>
    /// Gets the full path of the application's data directory.
    /// </summary>
    public string DataDirectory { get; } = Path.GetFullPath(dataDirectory);
}
