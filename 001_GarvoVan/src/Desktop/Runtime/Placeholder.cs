// PLACEHOLDER: to be replaced by the desktop helper.
namespace GarvoVan.Desktop.Runtime;

internal static class UpgradeCleanup { internal static void Run(string baseDirectory, string prior, string installer) => throw new NotImplementedException(); }
internal static class Downloads { internal static int Run(string name, bool showProgress) => throw new NotImplementedException(); }
internal static class Program { [STAThread] static void Main() { } }
