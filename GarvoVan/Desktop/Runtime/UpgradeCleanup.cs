namespace GarvoVan.Desktop.Runtime;
/// <summary>Removes what an upgrade leaves behind: the prior version's folder and the downloaded installer.</summary>
internal static class UpgradeCleanup
{
    /// <summary>
    /// The prior folder is removed only when it is another folder with the same parent as the running
    /// one; the running folder or any other path is skipped, not thrown on, as the command always
    /// exits 0. What is already gone is skipped too.
    /// </summary>
    internal static void Run(string baseDirectory,string prior,string installer)
    {
        var running=Path.TrimEndingDirectorySeparator(Path.GetFullPath(baseDirectory));
        var old=Path.TrimEndingDirectorySeparator(Path.GetFullPath(prior));
        if(Path.GetDirectoryName(old) is {} parent && parent.Equals(Path.GetDirectoryName(running),StringComparison.OrdinalIgnoreCase)
            && !old.Equals(running,StringComparison.OrdinalIgnoreCase) && Directory.Exists(old))Directory.Delete(old,true);
        if(File.Exists(installer))File.Delete(installer);
    }
}
