using System.Reflection;
using System.Text.Json;
using GarvoVan.Api;
using GarvoVan.Api.Server;
using GarvoVan.Licensing;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Logging;
using Xunit;

namespace GarvoVan.Tests;

/// <summary>
/// The users and license commands and the licence refusal at start. The console is swapped only
/// here, one test at a time, and restored after each command.
/// </summary>
public sealed class ServerCommandsTests : IDisposable
{
    readonly string data = Directory.CreateTempSubdirectory("garvovan-cli-").FullName;

    public void Dispose() => Directory.Delete(data, true);

    /// <summary>Runs one command with the given standard input; passwords are read as lines.</summary>
    (int? Code, string Out, string Error) Run(string input, params string[] args)
    {
        var (oldIn, oldOut, oldError) = (Console.In, Console.Out, Console.Error);
        StringWriter output = new(), error = new();
        try
        {
            Console.SetIn(new StringReader(input));
            Console.SetOut(output);
            Console.SetError(error);
            var code = Program.RunServerCommand(args, data);
            return (code, output.ToString(), error.ToString());
        }
        finally
        {
            Console.SetIn(oldIn);
            Console.SetOut(oldOut);
            Console.SetError(oldError);
        }
    }

    [InputFact]
    public void UsersCommandsManageAccounts()
    {
        Assert.Equal(0, Run("admin-password-1\n", "users", "add", "boss", "--admin").Code);
        Assert.Equal(0, Run("member-password-1\n", "users", "add", "ann").Code);
        Assert.Equal(0, Run("member-password-2\n", "users", "reset-password", "ann").Code);
        Assert.Equal(0, Run("", "users", "disable", "ann").Code);
        var list = Run("", "users", "list");
        Assert.Equal("ann\tучастник\tотключена\nboss\tадминистратор\tвключена\n", list.Out.ReplaceLineEndings("\n"));
        Assert.Equal(0, Run("", "users", "enable", "ann").Code);
        var accounts = new ServerAccounts(data);
        Assert.Null(accounts.Login("ann", "member-password-1"));
        Assert.NotNull(accounts.Login("ann", "member-password-2"));
    }

    [InputTheory]
    [InlineData("users add b!", "long-enough-pass\n", 1)]
    [InlineData("users add bob", "short\n", 1)]
    [InlineData("users add ANN", "long-enough-pass\n", 1)]
    [InlineData("users disable nobody", "", 1)]
    [InlineData("users remove ann", "", 2)]
    public void UsersCommandsRefuseWithoutWriting(string command, string input, int code)
    {
        Run("member-password-1\n", "users", "add", "ann");
        var result = Run(input, command.Split(' '));
        Assert.Equal(code, result.Code);
        Assert.NotEmpty(result.Error);
        var account = Assert.Single(new ServerAccounts(data).List());
        Assert.Equal(("ann", true), (account.Username, account.Enabled));
    }

    [Fact]
    public async Task LicenseActivateReportsUnavailableServiceAndRefusal()
    {
        // Nothing listens yet on the loopback address of the embedded profile.
        var unavailable = Run("", "license", "activate", "SOME-KEY");
        Assert.Equal(1, unavailable.Code);
        Assert.Contains("Сервис активации недоступен", unavailable.Error);

        // With no endpoints every request gets 404, as from the activation stand-in.
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        await using var service = builder.Build();
        service.Urls.Add("http://127.0.0.1:5199");
        await service.StartAsync();
        var refused = Run("", "license", "activate", "SOME-KEY");
        Assert.Equal(1, refused.Code);
        Assert.Contains("ключ не найден", refused.Error);
        Assert.False(File.Exists(Path.Combine(data, "server-activation.json")));
    }

    [Fact]
    public void ServerModeRefusesToStartWithoutValidReceipt()
    {
        var server = Path.Combine(data, "server");
        var settings = new Dictionary<string, string?>
        {
            ["Server:Enabled"] = "true",
            ["Server:DataPath"] = server,
            ["Server:PublicOrigin"] = "http://127.0.0.1:5000",
        };
        void Refused() => Assert.Contains("license activate", Assert.Throws<InvalidOperationException>(() =>
            Program.Build(new WebApplicationOptions { ContentRootPath = data }, settings)).Message);
        Refused();

        // A receipt for this device and release whose signature is not the service's.
        var device = (string)typeof(ServerLicense)
            .GetMethod("Device", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null)!;
        Directory.CreateDirectory(server);
        File.WriteAllText(Path.Combine(server, "server-activation.json"), JsonSerializer.Serialize(
            new Receipt("server", device, long.MaxValue, Convert.ToBase64String(new byte[64]))));
        Refused();
    }
}

/// <summary>
/// The users commands read passwords as lines only when standard input is redirected (as under CI);
/// on a terminal they read keys, which Console.SetIn cannot give, so these tests are skipped there.
/// </summary>
public sealed class InputFactAttribute : FactAttribute
{
    public InputFactAttribute() { if (!Console.IsInputRedirected) Skip = TerminalInput; }

    internal const string TerminalInput = "Standard input is a terminal; run with < /dev/null.";
}

public sealed class InputTheoryAttribute : TheoryAttribute
{
    public InputTheoryAttribute() { if (!Console.IsInputRedirected) Skip = InputFactAttribute.TerminalInput; }
}
