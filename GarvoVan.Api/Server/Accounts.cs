/*
 * Keeps accounts, administrator flags and login sessions in a SQLite database under a root
 * directory, hashing passwords with ASP.NET Core Identity's PasswordHasher. The constructor
 * creates the directory and schema. Login checks the password, counts failures toward a temporary
 * lock, and stores an eight-hour session row; IsActive rechecks that row against the account's
 * current state, and Logout deletes it. Add creates accounts, and two entry points share Change to
 * reset, enable or disable them. Each method opens its own connection; the only shared state is
 * the connection string, the hasher and a dummy hash.
 */
using System.Security.Cryptography;
using Microsoft.AspNetCore.Identity;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;

namespace GarvoVan.Api.Server;

internal sealed record ServerSession(
    string Id,
    string Username,
    string SessionId,
    DateTimeOffset Expires,
    bool IsAdmin);

internal sealed record ServerAccount(
    string Id,
    string Username,
    bool Enabled,
    bool IsAdmin);

internal sealed class ServerAccounts
{
    /// <summary>
    /// LockSeconds is both the failure window and the lock length: eight failures, each within 300
    /// seconds of the previous one, lock the account for 300 seconds.
    /// </summary>
    const int LockSeconds = 300, FailureLimit = 8;
    /// <summary>
    /// The column order here is what ReadAccount reads; the last column is true when a matching
    /// administrators row exists.
    /// </summary>
    const string AccountQuery = """
        SELECT id, username, enabled, administrators.account_id IS NOT NULL
        FROM accounts LEFT JOIN administrators ON administrators.account_id=accounts.id
        """;
    readonly string connectionString;
    readonly PasswordHasher<string> passwords = new(
        Options.Create(new PasswordHasherOptions { IterationCount = 210000 }));
    /// <summary>
    /// Hash of a random password, created once per instance; Login verifies against it when the
    /// username is unknown, so a lookup miss still costs a full verification.
    /// </summary>
    readonly string dummyHash;

    public ServerAccounts(string root)
    {
        // On Unix the directory is created readable, writable and searchable by its owner only.
        if (OperatingSystem.IsWindows()) Directory.CreateDirectory(root);
        else Directory.CreateDirectory(root, UnixFileMode.UserRead |
            UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // ForeignKeys enables SQLite foreign key enforcement on each connection, which the
        // administrators cascade and the sessions reference rely on; DefaultTimeout is in seconds.
        connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = Path.Combine(root, "accounts.db"),
            ForeignKeys = true,
            DefaultTimeout = 10
        }.ToString();
        using var connection = Open();
        using var command = connection.CreateCommand();
        // COLLATE NOCASE makes usernames unique without regard to case, so "Bob" and "bob"
        // conflict in Add, and the username=$name lookups in Login and Change match either
        // spelling. All times are Unix seconds.
        command.CommandText = """
            PRAGMA journal_mode=WAL;
            CREATE TABLE IF NOT EXISTS accounts (
                id TEXT PRIMARY KEY, username TEXT NOT NULL UNIQUE COLLATE NOCASE, hash TEXT NOT NULL,
                enabled INTEGER NOT NULL DEFAULT 1, failures INTEGER NOT NULL DEFAULT 0,
                last_failure INTEGER NOT NULL DEFAULT 0, locked_until INTEGER NOT NULL DEFAULT 0);
            CREATE TABLE IF NOT EXISTS administrators (
                account_id TEXT PRIMARY KEY NOT NULL REFERENCES accounts(id) ON DELETE CASCADE);
            CREATE TABLE IF NOT EXISTS sessions (
                id TEXT PRIMARY KEY, account_id TEXT NOT NULL REFERENCES accounts(id), expires INTEGER NOT NULL);
            CREATE INDEX IF NOT EXISTS session_account ON sessions(account_id);
            CREATE INDEX IF NOT EXISTS session_expiry ON sessions(expires);
            """;
        command.ExecuteNonQuery();
        dummyHash = passwords.HashPassword(
            string.Empty, Guid.NewGuid().ToString("N"));
    }

    /// <summary>
    /// The list pattern rejects null and names shorter than two characters: "ab" passes, while "a"
    /// and "a b" fail.
    /// </summary>
    public static bool ValidUsername(string? name) => name is [_, _, ..] candidate
        && candidate.Length <= 64
        && candidate.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_');

    /// <summary>
    /// Null is rejected; length must be 12 to 128 characters.
    /// </summary>
    public static bool ValidNewPassword(string? password) =>
        password is [_, ..] && password.Length is >= 12 and <= 128;

    SqliteConnection Open()
    {
        var connection = new SqliteConnection(connectionString);
        connection.Open();
        return connection;
    }

    /// <summary>
    /// Returns null for an unknown, disabled or locked account or a wrong password, and otherwise a
    /// new stored session.
    /// </summary>
    public ServerSession? Login(string username, string password)
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        using var connection = Open();
        using var read = connection.CreateCommand();
        read.CommandText = """
            SELECT id, username, hash, enabled, locked_until, administrators.account_id IS NOT NULL
            FROM accounts LEFT JOIN administrators ON account_id=id WHERE username=$name
            """;
        read.Parameters.AddWithValue("$name", username);
        // These defaults let an unknown name fall through to verification against dummyHash and
        // then be rejected because id stays null.
        string? id = null, hash = dummyHash; bool enabled = false, admin = false;
        using (var values = read.ExecuteReader())
        {
            if (values.Read())
            {
                // The username is replaced by the stored spelling, so the session carries the
                // account's own casing.
                id = values.GetString(0); username = values.GetString(1);
                hash = values.GetString(2);
                // A lock still in force is treated like a disabled account until locked_until has
                // passed.
                enabled = values.GetBoolean(3) && values.GetInt64(4) <= now;
                admin = values.GetBoolean(5);
            }
        }
        // SuccessRehashNeeded also counts as valid; the stored hash is not rewritten here.
        bool valid = passwords.VerifyHashedPassword(username, hash, password)
            != PasswordVerificationResult.Failed;
        // Failures against unknown, disabled or locked accounts are not counted, so attempts
        // during a lock do not extend it.
        if (id is null || !enabled) return null;
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.Parameters.AddWithValue("$id", id);
        // The WHERE clauses below repeat hash, enabled and lock checks, so neither update applies
        // if a reset, disable or lock happened after the read.
        command.Parameters.AddWithValue("$hash", hash);
        command.Parameters.AddWithValue("$now", now);
        if (!valid)
        {
            // SQLite evaluates every SET expression on the old row. Example: failures=7,
            // last_failure=1000, a wrong password at now=1200 gives cutoff 900, so failures
            // becomes 8 and locked_until becomes 1500; at now=1400 the cutoff is 1100, so failures
            // restarts at 1 and locked_until is 0.
            command.CommandText = """
                UPDATE accounts SET failures=CASE WHEN last_failure <= $cutoff THEN 1 ELSE failures+1 END,
                    locked_until=CASE WHEN last_failure > $cutoff AND failures+1 >= $limit THEN $until ELSE 0 END,
                    last_failure=$now WHERE id=$id AND hash=$hash AND enabled=1 AND locked_until<=$now
                """;
            command.Parameters.AddWithValue("$cutoff", now - LockSeconds);
            command.Parameters.AddWithValue("$limit", FailureLimit);
            command.Parameters.AddWithValue("$until", now + LockSeconds);
            command.ExecuteNonQuery(); transaction.Commit(); return null;
        }
        command.CommandText = """
            UPDATE accounts SET failures=0, locked_until=0, last_failure=0 WHERE id=$id AND hash=$hash AND enabled=1 AND locked_until<=$now
            """;
        // Zero rows means the account changed since the read; the uncommitted transaction is then
        // rolled back on disposal and no session is issued.
        if (command.ExecuteNonQuery() != 1) return null;
        // The session id is a random GUID in 32 hex digits; expiry is eight hours ahead.
        var session = new ServerSession(
            id, username, Guid.NewGuid().ToString("N"),
            DateTimeOffset.UtcNow.AddHours(8), admin);
        using var insert = connection.CreateCommand();
        insert.Transaction = transaction;
        // Each successful login also prunes expired sessions of every account, inside the same
        // transaction.
        insert.CommandText = """
            DELETE FROM sessions WHERE expires <= $now;
            INSERT INTO sessions(id, account_id, expires) VALUES($sid, $id, $expires);
            """;
        insert.Parameters.AddWithValue("$sid", session.SessionId);
        insert.Parameters.AddWithValue("$id", id);
        insert.Parameters.AddWithValue("$now", now);
        insert.Parameters.AddWithValue("$expires", session.Expires.ToUnixTimeSeconds());
        insert.ExecuteNonQuery(); transaction.Commit();
        return session;
    }

    /// <summary>
    /// True only when the session exists, belongs to accountId, has not expired, its account is
    /// enabled, and its administrator status still equals isAdmin; a lock does not end a session.
    /// </summary>
    public bool IsActive(string sessionId, string accountId, bool isAdmin)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT 1 FROM sessions s JOIN accounts a ON a.id=s.account_id
            LEFT JOIN administrators adm ON adm.account_id=a.id
            WHERE s.id=$sid AND s.account_id=$account AND s.expires>$now
            AND a.enabled=1 AND (adm.account_id IS NOT NULL)=$admin
            """;
        command.Parameters.AddWithValue("$sid", sessionId);
        command.Parameters.AddWithValue("$account", accountId);
        command.Parameters.AddWithValue("$admin", isAdmin);
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        return command.ExecuteScalar() is not null;
    }

    /// <summary>
    /// An unknown session id deletes nothing and is not an error.
    /// </summary>
    public void Logout(string sessionId)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM sessions WHERE id=$sid";
        command.Parameters.AddWithValue("$sid", sessionId);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns null when the username already exists in any casing; the hash is computed before the
    /// connection opens.
    /// </summary>
    public ServerAccount? Add(string username, string password, bool isAdmin = false)
    {
        string id = Guid.NewGuid().ToString("N");
        string hash = passwords.HashPassword(username, password);
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT INTO accounts(id,username,hash) VALUES($id,$name,$hash) ON CONFLICT(username) DO NOTHING
            """;
        command.Parameters.AddWithValue("$id", id);
        command.Parameters.AddWithValue("$name", username);
        command.Parameters.AddWithValue("$hash", hash);
        if (command.ExecuteNonQuery() != 1) return null;
        if (isAdmin)
        {
            // The command keeps its bound $id, and both inserts share one transaction, so an
            // administrator account is stored with its flag or not at all.
            command.CommandText = "INSERT INTO administrators(account_id) VALUES($id)";
            command.ExecuteNonQuery();
        }
        transaction.Commit();
        // Enabled is true because the schema defaults enabled to 1.
        return new ServerAccount(id, username, true, isAdmin);
    }

    /// <summary>
    /// Members are targeted by id and administrators cannot be changed this way; the console path
    /// below targets by username and may change administrators.
    /// </summary>
    public AccountChangeResult ChangeMember(
        string id, AccountChange change, string? password = null) =>
        Change(id, change, password, false);

    public AccountChangeResult ChangeFromConsole(
        string username, AccountChange change, string password) =>
        Change(username, change, password, true);

    static ServerAccount ReadAccount(SqliteDataReader reader) => new(
        reader.GetString(0), reader.GetString(1), reader.GetBoolean(2), reader.GetBoolean(3));

    AccountChangeResult Change(
        string target, AccountChange change, string? password, bool localCommand)
    {
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = AccountQuery + (localCommand ? " WHERE username=$target" : " WHERE id=$target");
        command.Parameters.AddWithValue("$target", target);
        ServerAccount account;
        using (var reader = command.ExecuteReader())
        {
            // Returning here leaves the transaction uncommitted; nothing has been written.
            if (!reader.Read()) return AccountChangeResult.UnknownAccount;
            account = ReadAccount(reader);
        }
        if (account.IsAdmin && !localCommand) return AccountChangeResult.ProtectedAdministrator;
        command.Parameters.AddWithValue("$id", account.Id);
        // Enable also clears failures and any lock; Disable leaves the counters as they are.
        command.CommandText = change switch
        {
            AccountChange.ResetPassword => "UPDATE accounts SET hash=$hash, failures=0, locked_until=0 WHERE id=$id",
            AccountChange.Enable => "UPDATE accounts SET enabled=1, failures=0, locked_until=0 WHERE id=$id",
            AccountChange.Disable => "UPDATE accounts SET enabled=0 WHERE id=$id",
            _ => throw new ArgumentOutOfRangeException(nameof(change))
        };
        // ResetPassword needs a non-null password from the caller; the other changes ignore it.
        if (change == AccountChange.ResetPassword)
            command.Parameters.AddWithValue("$hash", passwords.HashPassword(account.Username, password!));
        command.ExecuteNonQuery();
        // Resetting or disabling deletes every session of the account, ending existing logins at
        // once; Enable leaves sessions alone.
        if (change is AccountChange.ResetPassword or AccountChange.Disable)
        {
            command.CommandText = "DELETE FROM sessions WHERE account_id=$id";
            command.ExecuteNonQuery();
        }
        transaction.Commit();
        return AccountChangeResult.Updated;
    }

    public IReadOnlyList<ServerAccount> List()
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // Ordering uses the column's NOCASE collation, so names sort without regard to case.
        command.CommandText = AccountQuery + " ORDER BY username";
        using var reader = command.ExecuteReader();
        var accounts = new List<ServerAccount>();
        while (reader.Read()) accounts.Add(ReadAccount(reader));
        return accounts;
    }
}
