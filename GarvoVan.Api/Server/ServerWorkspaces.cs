/*
 * Shares one lazily built UserWorkspace per account among that account's concurrent requests,
 * counting leases per entry. When the last lease is released, a built workspace joins an idle
 * list; once more than four are idle, the oldest is removed and disposed. An entry whose workspace
 * was never built is simply dropped. Bookkeeping happens under one lock, while the workspace is
 * built only when a lease first reads Workspace.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Mvc;

namespace GarvoVan.Api.Server;

/// <summary>Maps a verified server account to its isolated storage connections.</summary>
internal sealed class ServerWorkspaces (Func<Guid, UserWorkspace> create) : IDisposable
{
    const int RetainedIdle = 4;
    readonly Dictionary<Guid, Entry> entries = new ();
    readonly LinkedList<Guid> idle = new ();
    readonly object sync = new ();

    internal WorkspaceLease Acquire (ClaimsPrincipal principal)
    {
        // The account id must be a Guid written as 32 digits without hyphens; any other value, or
        // an unauthenticated principal, throws.
        if (principal.Identity?.IsAuthenticated is not true ||
            !Guid.TryParseExact (principal.FindFirstValue (ClaimTypes.NameIdentifier), "N", out var id))
            throw new InvalidOperationException ("A verified server account is required.");

        lock (sync) {
            if (!entries.TryGetValue (id, out var entry))
                entries.Add (id, entry = new (new (() => create (id))));
            // Reacquiring unlinks the entry from the idle list, so it can't be evicted while in
            // use.
            if (entry.Idle is not null) {
                idle.Remove (entry.Idle);
                entry.Idle = null;
            }
            ++entry.Requests;
            return new (entry.Workspace, () => Release (id, entry));
        }
    }

    void Release (Guid id, Entry entry)
    {
        lock (sync) {
            if (--entry.Requests != 0)
                return;
            if (!entry.Workspace.IsValueCreated) {
                entries.Remove (id);
                return;
            }
            entry.Idle = idle.AddLast (id);
            if (idle.Count <= RetainedIdle)
                return;
            // With RetainedIdle 4, a fifth idle entry evicts the oldest one, which has no leases
            // because idle entries are unlinked on acquire.
            if (entries.Remove (idle.First!.Value, out var evicted))
                evicted.Workspace.Value.Dispose ();
            idle.RemoveFirst ();
        }
    }

    public void Dispose ()
    {
        lock (sync) {
            foreach (var entry in entries.Values)
                if (entry.Workspace.IsValueCreated)
                    entry.Workspace.Value.Dispose ();
            entries.Clear ();
            idle.Clear ();
        }
    }

    private sealed class Entry (Lazy<UserWorkspace> workspace)
    {
        internal readonly Lazy<UserWorkspace> Workspace = workspace;
        internal LinkedListNode<Guid>? Idle;
        internal int Requests;
    }
}

internal sealed class WorkspaceLease (Lazy<UserWorkspace> workspace, Action release) : IDisposable
{
    internal UserWorkspace Workspace => workspace.Value;
    public void Dispose () => release ();
}
