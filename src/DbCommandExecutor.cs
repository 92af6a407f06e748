namespace Agilent.B1500.Library.Schema {
using System;
using Microsoft.Data.Sqlite;

/// <summary>
/// Runs SQL on one profile database, opened for reading and writing over Microsoft.Data.Sqlite.
/// </summary>
public class DbCommandExecutor : IDisposable {
    private readonly SqliteConnection connection;

    private DbCommandExecutor(SqliteConnection connection) {
        this.connection = connection;
    }

    /// Opens an existing database file; a missing file is not created. The connection is not
    /// pooled, so Dispose releases the file.
    public static DbCommandExecutor Open(string dbPath) {
        SqliteConnectionStringBuilder builder = new SqliteConnectionStringBuilder();
        builder.DataSource = dbPath;
        builder.Mode = SqliteOpenMode.ReadWrite;
        builder.Pooling = false;

        SqliteConnection connection = new SqliteConnection(builder.ToString());
        connection.Open();
        return new DbCommandExecutor(connection);
    }

    /// Runs the given SQL and returns a reader over its rows.
    public DbDataReader ExecuteQuery(string sql) {
        SqliteCommand command = this.connection.CreateCommand();
        command.CommandText = sql;
        return new DbDataReader(command, command.ExecuteReader());
    }

    public void Dispose() {
        this.connection.Dispose();
    }
}
}
