using System.Text;

namespace GarvoVan.Api.Server;

internal static class ServerUserCommands
{
    const string Usage = "Использование: users (add ИМЯ [--admin] | list | reset-password ИМЯ"
        + " | enable ИМЯ | disable ИМЯ) [--Server:DataPath=ПАПКА]";

    /// <summary>
    /// Runs one users subcommand on the server's account store. Returns 0 on success, 1 on a
    /// refusal and 2 on unknown usage; messages go to standard error, results to standard output.
    /// </summary>
    internal static int Run(string[] args, string? serverDataPath)
    {
        var words = args.Where(arg => !IsSetting(arg)).ToArray();
        switch (words)
        {
            case ["users", "list"]:
                foreach (var account in Accounts(args, serverDataPath).List())
                    Console.WriteLine($"{account.Username}\t{(account.IsAdmin ? "администратор" : "участник")}"
                        + $"\t{(account.Enabled ? "включена" : "отключена")}");
                return 0;
            case ["users", "add", var name, .. var flags] when flags is [] or ["--admin"]:
                if (!ServerAccounts.ValidUsername(name))
                    return Refuse("Имя должно быть из 2–64 латинских букв, цифр или символов '-', '.', '_'.");
                if (ReadPassword() is not { } password) return Refuse(PasswordRule);
                if (Accounts(args, serverDataPath).Add(name, password, flags is ["--admin"]) is null)
                    return Refuse($"Имя {name} уже занято.");
                Console.WriteLine(flags is ["--admin"]
                    ? $"Создан администратор {name}." : $"Создана учётная запись {name}.");
                return 0;
            case ["users", var verb and ("reset-password" or "enable" or "disable"), var name]:
                var change = verb switch
                {
                    "reset-password" => AccountChange.ResetPassword,
                    "enable" => AccountChange.Enable,
                    _ => AccountChange.Disable
                };
                var newPassword = change == AccountChange.ResetPassword ? ReadPassword() : "";
                if (newPassword is null) return Refuse(PasswordRule);
                if (Accounts(args, serverDataPath).ChangeFromConsole(name, change, newPassword)
                    == AccountChangeResult.UnknownAccount)
                    return Refuse($"Учётная запись {name} не найдена.");
                Console.WriteLine(change switch
                {
                    AccountChange.ResetPassword => $"Пароль {name} изменён.",
                    AccountChange.Enable => $"Учётная запись {name} включена.",
                    _ => $"Учётная запись {name} отключена."
                });
                return 0;
            default:
                Console.Error.WriteLine(Usage);
                return 2;
        }
    }

    const string PasswordRule = "Пароль должен быть длиной от 12 до 128 символов.";

    static int Refuse(string message)
    {
        Console.Error.WriteLine(message);
        return 1;
    }

    /// <summary>Arguments of the form --Key=Value are configuration settings, not command words.</summary>
    internal static bool IsSetting(string arg) => arg.StartsWith("--", StringComparison.Ordinal) && arg.Contains('=');

    /// <summary>
    /// The data path given by the caller, or else the one the server itself would use: the
    /// --Key=Value settings, appsettings and environment read as Program.Build reads them.
    /// </summary>
    internal static string DataPath(string[] args, string? serverDataPath)
    {
        if (serverDataPath is not null) return serverDataPath;
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args.Where(IsSetting).ToArray() });
        return ServerSecurity.DataPath(builder.Environment, builder.Configuration);
    }

    static ServerAccounts Accounts(string[] args, string? serverDataPath) => new(DataPath(args, serverDataPath));

    /// <summary>
    /// Reads a password, a plain line when standard input is redirected (scripts, tests) and hidden
    /// keys otherwise; null when it breaks the password rule.
    /// </summary>
    static string? ReadPassword()
    {
        var password = Console.IsInputRedirected ? Console.In.ReadLine() : ReadHidden("Пароль: ");
        return ServerAccounts.ValidNewPassword(password) ? password : null;
    }

    internal static string ReadHidden(string prompt)
    {
        // The prompt and newline go to standard error, leaving standard output empty.
        Console.Error.Write(prompt);
        var value = new StringBuilder();
        while (true)
        {
            // Intercepted keys are never echoed. Backspace on an empty value and other control
            // keys are dropped.
            var key = Console.ReadKey(intercept: true);
            if (key.Key == ConsoleKey.Enter)
            {
                Console.Error.WriteLine();
                return value.ToString();
            }
            if (key.Key == ConsoleKey.Backspace && value.Length > 0)
            {
                value.Length--;
                continue;
            }
            if (!char.IsControl(key.KeyChar)) value.Append(key.KeyChar);
        }
    }
}
