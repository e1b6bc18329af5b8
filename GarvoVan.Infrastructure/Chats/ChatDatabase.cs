using Microsoft.Data.Sqlite;
using GarvoVan.Domain.Chats;

namespace GarvoVan.Infrastructure.Chats;

/// <summary>
/// Opens a fresh connection for every call and keeps none open, so one instance can be shared or
/// resolved per request.
/// </summary>
public sealed class ChatDatabase
{
    private readonly string _connectionString;

    public ChatDatabase(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        _connectionString = new SqliteConnectionStringBuilder { DataSource = path, ForeignKeys = true, DefaultTimeout = 10 }.ToString();
    }

    /// <summary>
    /// Creates the tables if they are missing. Deleting a chat deletes its exchanges.
    /// </summary>
    public void Initialize() => Execute(c =>
    {
        using var cmd = Command(c, null, """
            CREATE TABLE IF NOT EXISTS chats(
                id TEXT PRIMARY KEY, title TEXT NOT NULL, use_documents INTEGER NOT NULL,
                archived INTEGER NOT NULL DEFAULT 0, version INTEGER NOT NULL DEFAULT 0,
                model_type INTEGER NOT NULL, created_at TEXT NOT NULL, updated_at TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS exchanges(
                id TEXT NOT NULL, chat_id TEXT NOT NULL REFERENCES chats(id) ON DELETE CASCADE,
                sequence INTEGER NOT NULL, content TEXT NOT NULL, status TEXT NOT NULL, response TEXT,
                sources_json TEXT NOT NULL DEFAULT '[]', error TEXT, created_at TEXT NOT NULL,
                PRIMARY KEY(chat_id, id), UNIQUE(chat_id, sequence));
            """);
        return cmd.ExecuteNonQuery();
    });

    /// <summary>
    /// Storage failures surface as ChatError.StorageUnavailable; ChatExceptions pass unchanged.
    /// </summary>
    public T Execute<T>(Func<SqliteConnection, T> action)
    {
        try
        {
            using var connection = new SqliteConnection(_connectionString);
            connection.Open();
            return action(connection);
        }
        catch (SqliteException error)
        {
            throw new ChatException(ChatError.StorageUnavailable, "Хранилище чатов недоступно. Повторите попытку позже.", error);
        }
    }

    /// <summary>
    /// Binds each value by name; null is stored as SQL NULL.
    /// </summary>
    public static SqliteCommand Command(SqliteConnection connection, SqliteTransaction? transaction, string sql, params (string Name, object? Value)[] parameters)
    {
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command;
    }
}
