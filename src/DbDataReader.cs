/*
 * Wraps a SqliteDataReader together with the SqliteCommand that produced it, so one Dispose
 * releases both, reader first. Read and GetString pass straight through to the inner reader, with
 * ordinals counted from zero.
 */
namespace Agilent.B1500.Library.Schema {
using System;
using Microsoft.Data.Sqlite;

/// <summary>
/// Reads the rows of one query run by DbCommandExecutor.
/// </summary>
public class DbDataReader : IDisposable {
    private readonly SqliteCommand command;
    private readonly SqliteDataReader reader;

    internal DbDataReader(SqliteCommand command, SqliteDataReader reader) {
        this.command = command;
        this.reader = reader;
    }

    public bool Read() {
        return this.reader.Read();
    }

    public string GetString(int ordinal) {
        return this.reader.GetString(ordinal);
    }

    public void Dispose() {
        this.reader.Dispose();
        this.command.Dispose();
    }
}
}
