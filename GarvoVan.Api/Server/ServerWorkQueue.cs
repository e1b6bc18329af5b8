/*
 * Admits requests to endpoints marked ServerWork through two limiters in turn. The first is a
 * per-account concurrency limit with no queue; the second is a global concurrency limit with a
 * bounded first-in-first-out queue and a maximum wait. Both live in one Limits object, which each
 * request snapshots under the gate. The admissions counter lets TryConfigure swap limits only
 * while no request is inside. Rejections answer 429 with Retry-After 5, and a request that had to
 * queue has its session checked again before running.
 */
using System.Security.Claims;
using System.Threading.RateLimiting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Microsoft.AspNetCore.Http.Timeouts;
using Microsoft.AspNetCore.Mvc;

namespace GarvoVan.Api.Server;

/// <summary>Bounds concurrent server work globally and per account.</summary>
internal sealed class ServerWorkQueue (
    IConfiguration configuration,
    IHostEnvironment environment,
    IOptionsMonitorCache<RequestTimeoutOptions> timeoutCache) : IDisposable
{
    readonly string settingsPath = Path.Combine (ServerSecurity.DataPath (environment, configuration), "queue-settings.json");
    readonly object gate = new ();
    Limits current = new (ServerQueueSettings.Load (Path.Combine (ServerSecurity.DataPath (environment, configuration), "queue-settings.json"), configuration));
    /// <summary>
    /// Counts requests between their snapshot in Invoke and their finally block; while nonzero,
    /// reconfiguration is refused.
    /// </summary>
    int admissions;
    internal ServerQueueStatus Status ()
    {
        lock (gate)
            return current.Status ();
    }

    internal ServerQueueStatus? TryConfigure (ServerQueueSettings settings)
    {
        lock (gate) {
            // Equal settings return the current status even while requests are in flight.
            // Otherwise null tells the caller nothing changed.
            if (current.Settings == settings)
                return current.Status ();
            if (admissions != 0)
                return null;
            // Saving comes before the swap, so if it throws, the old limits stay in force.
            settings.Save (settingsPath);
            var old = current;
            current = new Limits (settings);
            // Drops the cached default RequestTimeoutOptions so the options monitor builds them
            // again on next use.
            timeoutCache.TryRemove (Options.DefaultName);
            // No admitted request can remain while holding the gate.
            old.Dispose ();
            return current.Status ();
        }
    }

    public async Task Invoke (HttpContext context, RequestDelegate next)
    {
        var tracked = context.GetEndpoint ()?.Metadata.GetMetadata<ServerWorkAttribute> () is not null;
        if (!tracked) {
            await next (context);
            return;
        }
        var account = context.User.FindFirstValue (ClaimTypes.NameIdentifier);
        if (account is null) {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return;
        }
        Limits limits;
        // The snapshot keeps a request on the Limits it started with, and the counter keeps
        // TryConfigure from disposing them underneath it.
        lock (gate) {
            ++admissions;
            limits = current;
        }
        try {
            await Admit (context, next, account, limits);
        } finally {
            lock (gate)
                --admissions;
        }
    }

    static async Task Admit (
        HttpContext context,
        RequestDelegate next,
        string account,
        Limits limits)
    {
        // Each account id gets its own limiter with MaxPerUser permits and no queue. With
        // MaxPerUser 1, a second concurrent request from the same account gets 429 at once instead
        // of taking a global queue slot.
        using var accountLease = limits.Accounts.AttemptAcquire (account);
        if (!accountLease.IsAcquired) {
            await Busy (context);
            return;
        }
        using var wait = CancellationTokenSource.CreateLinkedTokenSource (context.RequestAborted);
        // Waiting ends at MaxWaitSeconds or when the client aborts, whichever comes first.
        wait.CancelAfter (TimeSpan.FromSeconds (limits.Settings.MaxWaitSeconds));
        RateLimitLease lease;
        var queued = false;
        try {
            var waiting = limits.Global.AcquireAsync (cancellationToken: wait.Token);
            // An acquire that didn't finish synchronously means the request sat in the queue.
            queued = !waiting.IsCompletedSuccessfully;
            lease = await waiting;
        } catch (OperationCanceledException) when (wait.IsCancellationRequested) {
            // A timeout answers 429; after a client abort nothing is written.
            if (!context.RequestAborted.IsCancellationRequested)
                await Busy (context);
            return;
        }
        using (lease) {
            if (!lease.IsAcquired) {
                await Busy (context);
                return;
            }
            // The session may have ended while queued, so it is checked again before the work
            // runs.
            if (queued && !ServerSecurity.SessionIsActive (context.User, context)) {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            await next (context);
        }
    }

    static Task Busy (HttpContext context)
    {
        context.Response.Headers.RetryAfter = "5";
        return Results.Problem (
            "Сервер занят. Повторите запрос позже.",
            statusCode: StatusCodes.Status429TooManyRequests,
            title: "ServerBusy").ExecuteAsync (context);
    }

    public void Dispose ()
    {
        lock (gate)
            current.Dispose ();
    }

    private sealed class Limits(ServerQueueSettings settings) : IDisposable
    {
        internal ServerQueueSettings Settings {
            get;
        } = settings;
        // Strict FIFO per replica.
        internal ConcurrencyLimiter Global { get; } = new (new () {
            PermitLimit = settings.MaxParallel,
            QueueLimit = settings.MaxWaiting,
            QueueProcessingOrder = QueueProcessingOrder.OldestFirst });
        internal PartitionedRateLimiter<string> Accounts { get; } = PartitionedRateLimiter.Create<string, string> (id =>
            RateLimitPartition.GetConcurrencyLimiter (id, _ => new () {
                PermitLimit = settings.MaxPerUser,
                QueueLimit = 0 }));
        internal ServerQueueStatus Status ()
        {
            var statistics = Global.GetStatistics ();
            // Running work is permits in use: MaxParallel 4 with 1 available gives 3, reported
            // together with the current queue length.
            return new (Settings, Settings.MaxParallel - statistics.CurrentAvailablePermits, statistics.CurrentQueuedCount);
        }
        public void Dispose ()
        {
            Accounts.Dispose ();
            Global.Dispose ();
        }
    }
}
