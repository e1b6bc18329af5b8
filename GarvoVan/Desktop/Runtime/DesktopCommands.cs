/*
 * Maps fixed argument shapes to maintenance actions and returns an exit code, or returns null when
 * no shape matches so the caller carries on.
 */
using System.Runtime.Versioning;
using GarvoVan.Windows;

namespace GarvoVan.Desktop.Runtime;
[SupportedOSPlatform("windows")]
public static class DesktopCommands
{
    public static int? Run(string[] args)
    {
        // List patterns require exact argument counts, so any extra argument falls through to
        // null.
        if(args is ["--cleanup-upgrade",var prior, var installer]){UpgradeCleanup.Run(AppContext.BaseDirectory,prior,installer);return 0;}
        if(args is {Length:2} && args[0] is "--download-model" or "--download-model-progress")return Downloads.Run(args[1],args[0]=="--download-model-progress");
        if(args is ["--import-model",var archive]){ModelPack.Import(archive,DesktopEnvironment.Models);return 0;}
        return null;
    }
}
