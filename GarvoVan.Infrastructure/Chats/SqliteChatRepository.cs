/*
 * Stores chats and their message exchanges in SQLite and guards every change with a per-chat
 * version counter. Reads use Read inside a transaction, and each write first checks the expected
 * version and whether an exchange is pending. Begin opens an attempt by marking an exchange
 * pending and bumping the version. Checkpoint then saves partial output, and Finish closes the
 * attempt. Both only touch the row while the chat still has the version Begin produced. Update,
 * Delete and a second Begin are refused while any exchange is pending.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using System.Text.Json;
using GarvoVan.Domain.Chats;
using GarvoVan.Domain.Documents;
using GarvoVan.Domain.LLMChat.Ollama;

namespace GarvoVan.Infrastructure.Chats;

public sealed class SqliteChatRepository : IChatRepository
{
    private readonly ChatDatabase _db;
    /// <summary>
    /// Guard appended to exchange updates: it matches only the still-pending exchange and only
    /// while the chat's version equals the attempt version, so zero matched rows means the attempt
    /// was finished or superseded.
    /// </summary>
    const string CurrentAttempt = "WHERE chat_id=$chat AND id=$request AND status='pending'\n  AND EXISTS (SELECT 1 FROM chats WHERE id=$chat AND version=$attempt);";

    public SqliteChatRepository(ChatDatabase database) => _db = database;

    /// <summary>
    /// Round-trip "O" format of a UTC time gives fixed-width text with the same offset, so ordering
    /// by these strings, as List does on updated_at, is chronological.
    /// </summary>
    static string Now() => DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// Column indexes must follow the SELECT order shared by List and Read; model_type is stored as
    /// the enum's integer.
    /// </summary>
    static ChatSummary Summary(SqliteDataReader reader) =>
        new(Guid.Parse(reader.GetString(0)),
            reader.GetString(1),
            reader.GetBoolean(2),
            reader.GetBoolean(3),
            reader.GetInt32(4),
            DateTimeOffset.Parse(reader.GetString(5), CultureInfo.InvariantCulture),
            DateTimeOffset.Parse(reader.GetString(6), CultureInfo.InvariantCulture),
            (OllamaModelType)reader.GetInt32(7));

    public IReadOnlyList<ChatSummary> List(bool archived) => _db.Execute(c =>
    {
        // Ties on updated_at are broken by id so the order is stable.
        using var cmd = ChatDatabase.Command(c, null, "SELECT id,title,use_documents,archived,version,created_at,updated_at,model_type FROM chats WHERE archived=$archived ORDER BY updated_at DESC,id;", ("$archived", archived));
        using var r = cmd.ExecuteReader(); List<ChatSummary> items = []; while (r.Read()) items.Add(Summary(r)); return items;
    });

    /// <summary>
    /// Returns null when the chat row is absent; exchanges come back in sequence order, with
    /// sources_json decoded to an empty array when it holds JSON null.
    /// </summary>
    static ChatConversation? Read(SqliteConnection connection, SqliteTransaction? transaction, Guid id)
    {
        ChatSummary chat;
        using (var c = ChatDatabase.Command(connection, transaction, "SELECT id,title,use_documents,archived,version,created_at,updated_at,model_type FROM chats WHERE id=$id;", ("$id", id.ToString())))
        using (var r = c.ExecuteReader()) { if (!r.Read()) return null; chat = Summary(r); }

        List<ChatExchange> items = [];
        using (var c = ChatDatabase.Command(connection, transaction, "SELECT id,content,status,response,sources_json,error,created_at FROM exchanges WHERE chat_id=$id ORDER BY sequence;", ("$id", id.ToString())))
        using (var r = c.ExecuteReader())
            while (r.Read()) items.Add(new(Guid.Parse(r.GetString(0)), r.GetString(1), r.GetString(2), r.IsDBNull(3) ? null : r.GetString(3), JsonSerializer.Deserialize<DocumentSource[]>(r.GetString(4)) ?? [], r.IsDBNull(5) ? null : r.GetString(5), DateTimeOffset.Parse(r.GetString(6), CultureInfo.InvariantCulture)));
        return new(chat, items);
    }

    /// <summary>
    /// Both SELECTs in Read run in one transaction, so the chat row and its exchanges are a
    /// consistent snapshot.
    /// </summary>
    public ChatConversation? Get(Guid id) => _db.Execute(c => { using var t = c.BeginTransaction(true); var chat = Read(c, t, id); t.Commit(); return chat; });

    public ChatConversation Create(bool useDocuments, OllamaModelType modelType) => _db.Execute(c =>
    {
        using var t = c.BeginTransaction(); var id = Guid.NewGuid();
        // version and archived are not given, so they take the table defaults; the chat is read
        // back to return those stored values.
        using (var cmd = ChatDatabase.Command(c, t, "INSERT INTO chats(id,title,use_documents,model_type,created_at,updated_at) VALUES($id,'Новый чат',$mode,$model,$now,$now);", ("$id", id.ToString()), ("$mode", useDocuments), ("$model", (int)modelType), ("$now", Now()))) cmd.ExecuteNonQuery();
        var chat = Read(c, t, id)!; t.Commit(); return chat;
    });

    public ChatConversation Update(Guid id, int expectedVersion, string? title, bool? archived, OllamaModelType? modelType = null) => _db.Execute(c =>
    {
        // A null title, archived or modelType keeps the current value, and the version is bumped
        // even if nothing changed.
        using var t = c.BeginTransaction(); var current = Read(c, t, id) ?? throw NotFound();
        EnsureVersion(current, expectedVersion);
        if (current.Exchanges.Any(e => e.Status == "pending")) throw Conflict("Дождитесь завершения ответа перед изменением чата.");
        // Changing the model of an archived chat is refused, but archiving or unarchiving itself
        // is allowed.
        if (modelType is not null && current.Chat.Archived) throw Conflict("Сначала верните чат из архива.");
        using var cmd = ChatDatabase.Command(c, t, "UPDATE chats SET model_type=$model,title=$title,archived=$archived,version=version+1,updated_at=$now WHERE id=$id;", ("$model", (int)(modelType ?? current.Chat.ModelType)), ("$title", title ?? current.Chat.Title), ("$archived", archived ?? current.Chat.Archived), ("$now", Now()), ("$id", id.ToString()));
        cmd.ExecuteNonQuery(); var chat = Read(c, t, id)!; t.Commit(); return chat;
    });

    public void Delete(Guid id, int expectedVersion) => _db.Execute(c =>
    {
        // A missing chat is a silent no-op; the true only satisfies the value-returning callback
        // and is discarded.
        using var t = c.BeginTransaction(); var current = Read(c, t, id); if (current is not null) { EnsureVersion(current, expectedVersion); if (current.Exchanges.Any(e => e.Status == "pending")) throw Conflict("Дождитесь завершения ответа перед изменением чата."); using var cmd = ChatDatabase.Command(c, t, "DELETE FROM chats WHERE id=$id;", ("$id", id.ToString())); cmd.ExecuteNonQuery(); } t.Commit(); return true;
    });

    public StartedExchange Begin(Guid id, SendChatMessage message) => _db.Execute(c =>
    {
        using var t = c.BeginTransaction(); var current = Read(c, t, id) ?? throw NotFound();
        // RequestId makes sending idempotent: a repeated id with the same content returns the
        // stored state with false instead of adding a second exchange.
        var existing = current.Exchanges.FirstOrDefault(e => e.Id == message.RequestId);
        if (existing is not null)
        {
            if (existing.Content != message.Content) throw Conflict("Этот идентификатор отправки уже использован для другого сообщения.");
            // Only a failed or interrupted exchange sent with Retry goes on; any other repeat
            // commits nothing new. This happens before the version check, so a duplicate with a
            // stale version still succeeds.
            if ((existing.Status is not ("failed" or "interrupted")) || !message.Retry)
            { t.Commit(); return new StartedExchange(current, false); }
            // A retry must target the last exchange, so a failed message in the middle of the
            // history can't be reopened.
            if (current.Exchanges.Last().Id != message.RequestId) throw Conflict("Можно повторить только последний неудачный запрос.");
        }
        else if (message.Retry) throw NotFound();
        EnsureVersion(current, message.ExpectedVersion);
        if (current.Chat.Archived) throw Conflict("Сначала верните чат из архива.");
        if (current.Exchanges.Any(e => e.Status == "pending")) throw Conflict("В этом чате уже готовится ответ.");
        if (existing is null)
        {
            // Sequence is the zero-based position: with three existing exchanges the new one gets
            // 3.
            using var insert = ChatDatabase.Command(c, t, "INSERT INTO exchanges(id,chat_id,sequence,content,status,created_at)\nVALUES($request,$chat,$sequence,$content,'pending',$now);", ("$request", message.RequestId.ToString()), ("$chat", id.ToString()), ("$sequence", current.Exchanges.Count), ("$content", message.Content), ("$now", Now()));
            insert.ExecuteNonQuery();
        }
        else
        {
            // A retry clears the previous response, sources and error so the new attempt starts
            // empty.
            using var retryExchange = ChatDatabase.Command(c, t, "UPDATE exchanges SET status='pending',response=NULL,sources_json='[]',error=NULL WHERE chat_id=$chat AND id=$request;", ("$chat", id.ToString()), ("$request", message.RequestId.ToString()));
            retryExchange.ExecuteNonQuery();
        }
        // Only the first message of an untitled chat sets the title. Line breaks become spaces,
        // and the text is cut to 70 characters: a 100-character message keeps its first 70.
        var title = current.Exchanges.Count == 0 && current.Chat.Title == "Новый чат"
            ? message.Content.Replace('\n', ' ').Replace('\r', ' ')[..Math.Min(message.Content.Length, 70)] : current.Chat.Title;
        // This increment sets the version that Checkpoint and Finish later require as
        // attemptVersion.
        using var attempt = ChatDatabase.Command(c, t, "UPDATE chats SET version=version+1,title=$title,updated_at=$now WHERE id=$id;", ("$title", title), ("$now", Now()), ("$id", id.ToString()));
        attempt.ExecuteNonQuery(); var chat = Read(c, t, id)!; t.Commit(); return new StartedExchange(chat, true);
    });

    public void Checkpoint(Guid chatId, Guid requestId, int attemptVersion, string response, IReadOnlyList<DocumentSource> sources) => _db.Execute(c =>
    {
        // Single statement without a transaction: the response and sources are overwritten, the
        // status stays pending and the chat version is not bumped.
        using var cmd = ChatDatabase.Command(c, null, "UPDATE exchanges SET response=$response,sources_json=$sources " + CurrentAttempt, ("$response", response), ("$sources", JsonSerializer.Serialize(sources)), ("$chat", chatId.ToString()), ("$request", requestId.ToString()), ("$attempt", attemptVersion));
        if (cmd.ExecuteNonQuery() != 1) throw Conflict("Состояние запроса изменилось. Обновите чат.");
        return true;
    });

    public void Finish(Guid chatId, Guid requestId, int attemptVersion, string response, IReadOnlyList<DocumentSource> sources, string? error, bool interrupted = false) => _db.Execute(c =>
    {
        using var t = c.BeginTransaction();
        // interrupted wins over error: interrupted with an error message still stores
        // "interrupted"; otherwise a null error means "completed".
        var status = interrupted ? "interrupted" : error is null ? "completed" : "failed";
        // Same guard as CurrentAttempt: if the attempt is no longer current, the conflict is
        // thrown before the version is bumped.
        using (var cmd = ChatDatabase.Command(c, t, "UPDATE exchanges SET status=$status,response=$response,sources_json=$sources,error=$error WHERE chat_id=$chat AND id=$request AND status='pending'\n  AND EXISTS (SELECT 1 FROM chats WHERE id=$chat AND version=$attempt);", ("$attempt", attemptVersion), ("$status", status), ("$response", response), ("$sources", JsonSerializer.Serialize(sources)), ("$error", error), ("$chat", chatId.ToString()), ("$request", requestId.ToString())))
        { if (cmd.ExecuteNonQuery() != 1) throw Conflict("Состояние запроса изменилось. Обновите чат."); }
        // Bumping the version ends the attempt, so any later Checkpoint or Finish with the old
        // attemptVersion matches no row.
        using var attempt = ChatDatabase.Command(c, t, "UPDATE chats SET version=version+1,updated_at=$now WHERE id=$id;", ("$now", Now()), ("$id", chatId.ToString()));
        attempt.ExecuteNonQuery(); t.Commit(); return true;
    });

    static void EnsureVersion(ChatConversation conversation, int expected)
    {
        // Any mismatch, older or newer, raises a conflict, and nothing is changed.
        if (conversation.Chat.Version != expected) throw Conflict("Чат изменился в другой вкладке. История обновлена; повторите действие.");
    }

    static ChatException Conflict(string message) => new(ChatError.Conflict, message);
    static ChatException NotFound() => new(ChatError.NotFound, "Чат или сообщение не найдены.");
}
