/*
 * Registers administrator endpoints on an existing route group: list accounts, create one, reset a
 * password, and enable or disable an account. Each endpoint passes its work to ServerAccounts.
 * Successful changes are logged with the acting administrator's NameIdentifier claim. The JSON
 * request bodies refuse any property they do not declare.
 */
using System.Security.Claims;
using System.Text.Json.Serialization;

namespace GarvoVan.Api.Server;

/// <summary>
/// Administrative operations over server accounts.
/// </summary>
internal static class ServerAdminUsers
{
    /// <summary>Maps the account administration operations onto an existing admin route group.</summary>
    internal static void MapAdminUsers(this RouteGroupBuilder admin)
    {
        admin.MapGet("/users", (ServerAccounts accounts) => Results.Ok(accounts.List()));
        admin.MapPost("/users", Create);
        // The new password is checked before Change runs, so a rejected password returns 400 and
        // leaves the account untouched.
        admin.MapPut("/users/{id}/password", (string id, NewPassword input, ServerAccounts accounts, ClaimsPrincipal actor, ILogger<ServerAccounts> logger) =>
            ServerAccounts.ValidNewPassword(input.Password) ? Change(id, AccountChange.ResetPassword, input.Password, accounts, actor, logger) : Results.BadRequest());
        // Enabled is nullable so that a body without the field returns 400 rather than being read
        // as false and disabling the account.
        admin.MapPut("/users/{id}/enabled", (string id, AccountAccess input, ServerAccounts accounts, ClaimsPrincipal actor, ILogger<ServerAccounts> logger) =>
            input.Enabled is { } enabled ? Change(id, enabled ? AccountChange.Enable : AccountChange.Disable, null, accounts, actor, logger) : Results.BadRequest());
    }

    private static IResult Create(CreateUser input, ServerAccounts accounts, ClaimsPrincipal actor, ILogger<ServerAccounts> logger)
    {
        // Both the username and the password must pass validation before Add is called.
        if (!ServerAccounts.ValidUsername(input.Username) || !ServerAccounts.ValidNewPassword(input.Password))
            return Results.BadRequest();
        var created = accounts.Add(input.Username, input.Password);
        // A null result from Add is answered with 409 Conflict, and nothing is logged.
        if (created is null)
            return Results.Conflict();
        logger.LogInformation("Administrator {ActorId} created server account {AccountId}", actor.FindFirstValue(ClaimTypes.NameIdentifier), created.Id);
        return Results.Json(created, statusCode: StatusCodes.Status201Created);
    }

    private static IResult Change(string id, AccountChange change, string? password, ServerAccounts accounts, ClaimsPrincipal actor, ILogger<ServerAccounts> logger)
    {
        // Only UnknownAccount (404) and ProtectedAdministrator (403) are mapped to errors. Any
        // other outcome is logged and answered with 204.
        var outcome = accounts.ChangeMember(id, change, password);
        if (outcome is AccountChangeResult.UnknownAccount)
            return Results.NotFound();
        if (outcome is AccountChangeResult.ProtectedAdministrator)
            return Results.Forbid();
        logger.LogInformation("Administrator {ActorId} applied {Change} to server account {AccountId}", actor.FindFirstValue(ClaimTypes.NameIdentifier), change, id);
        return Results.NoContent();
    }

    /// <summary>
    /// With Disallow, deserialization fails on any unrecognized property instead of silently
    /// ignoring it.
    /// </summary>
    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    private sealed record CreateUser(string Username, string Password);

    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    private sealed record NewPassword(string Password);

    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    private sealed record AccountAccess(bool? Enabled);
}
