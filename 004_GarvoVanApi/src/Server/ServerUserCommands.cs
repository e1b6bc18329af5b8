using System.Text;

namespace GarvoVan.Api.Server;

internal static class ServerUserCommands
{
    // PLACEHOLDER
    internal static int Run(string[] args, string? serverDataPath) => throw new NotImplementedException();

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
