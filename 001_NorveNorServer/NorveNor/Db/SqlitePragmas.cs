using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace NorveNor.Db;

/// <summary>
/// Connection settings shared by the segment and cache databases.
/// </summary>
public static class SqlitePragmas
{
    /// <summary>Points a context at the SQLite file at <paramref name="dbPath"/>.</summary>
    /// <param name="builder">Options builder of the context.</param>
    /// <param name="dbPath">Database file path.</param>
    public static void Configure(DbContextOptionsBuilder builder, string dbPath)
    {
        var connection = new SqliteConnectionStringBuilder
        {
            DataSource = dbPath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            DefaultTimeout = 30,
        };
        builder.UseSqlite(connection.ToString());
    }
}
