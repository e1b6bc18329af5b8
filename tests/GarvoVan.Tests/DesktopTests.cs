/*
 * Tests the desktop program's commands, model detection, upgrade cleanup, saved document folder
 * and installer text. Everything lives under one temporary Root that all tests in the class share.
 * The static constructor fixes DesktopEnvironment's paths, such as Models, inside Root/data for
 * the whole run. Root is therefore removed only when the process exits.
 */
using System.IO.Compression;
using System.Runtime.CompilerServices;
using GarvoVan.Desktop.Runtime;
using GarvoVan.Domain.LLMChat.Ollama;
using GarvoVan.Windows;
using Xunit;

namespace GarvoVan.Tests;

/// <summary>The desktop program's code that runs without WinForms, over a temporary data folder.</summary>
public class DesktopTests
{
    /// <summary>
    /// Each test takes its own subfolder through Temporary, apart from the data folder that
    /// DesktopEnvironment uses.
    /// </summary>
    private static readonly string Root = Directory.CreateTempSubdirectory("garvovan-desktop-").FullName;

    /// <summary>DesktopEnvironment reads GARVOVAN_DATA_DIR once, so it is set only while the type initialises.</summary>
    static DesktopTests()
    {
        var prior = Environment.GetEnvironmentVariable("GARVOVAN_DATA_DIR");
        Environment.SetEnvironmentVariable("GARVOVAN_DATA_DIR", Path.Combine(Root, "data"));
        RuntimeHelpers.RunClassConstructor(typeof(DesktopEnvironment).TypeHandle);
        // Restoring the prior value keeps the variable from reaching other tests, while
        // DesktopEnvironment keeps the path it has already read.
        Environment.SetEnvironmentVariable("GARVOVAN_DATA_DIR", prior);
        // Deletion waits for process exit because every test in the class shares Root.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(Root, true);
    }

    /// <summary>
    /// Each call creates a new uniquely named folder, so tests never see one another's files.
    /// </summary>
    private static string Temporary() => Directory.CreateDirectory(Path.Combine(Root, Guid.NewGuid().ToString("N"))).FullName;

    [Theory]
    [InlineData(null, "отсутствует манифест")]
    [InlineData("{\"layers\":[]}", "не поддерживается")]
    public void ImportModelRefusesPackWithoutTheKnownManifest(string? manifest, string message)
    {
        // Confirms that the static constructor took effect before the import touches the models
        // folder.
        Assert.Equal(Path.Combine(Root, "data", "models"), DesktopEnvironment.Models);
        var archive = Path.Combine(Temporary(), "pack.zip");
        using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create))
        {
            // The pack always holds a blob. The theory varies only the manifest, either absent or
            // with an empty layer list, and each case must be refused with its own message.
            using (var writer = new StreamWriter(zip.CreateEntry("blobs/sha256-00").Open())) writer.Write("weights");
            if (manifest != null) using (var writer = new StreamWriter(zip.CreateEntry(ModelPack.Manifest).Open())) writer.Write(manifest);
        }
        var error = Assert.Throws<InvalidDataException>(() => DesktopCommands.Run(["--import-model", archive]));
        Assert.Contains(message, error.Message);
        // A refused import leaves no manifest behind, so the model is not reported as installed.
        Assert.False(File.Exists(Path.Combine(DesktopEnvironment.Models, ModelPack.Manifest)));
        Assert.DoesNotContain(OllamaModelType.Phi4Mini, DesktopEnvironment.InstalledModels());
    }

    [Fact]
    public void CleanupUpgradeRemovesOnlyASiblingPriorFolderAndTheInstaller()
    {
        var root = Temporary();
        var running = Directory.CreateDirectory(Path.Combine(root, "app", "2.0")).FullName;
        var prior = Directory.CreateDirectory(Path.Combine(root, "app", "1.0")).FullName;
        File.WriteAllText(Path.Combine(prior, "GarvoVan.exe"), "old");
        var installer = Path.Combine(root, "setup.exe");
        File.WriteAllText(installer, "setup");

        // Through the command, the running folder is the test's own: a folder elsewhere stays.
        Assert.Equal(0, DesktopCommands.Run(["--cleanup-upgrade", prior, installer]));
        Assert.True(Directory.Exists(prior));
        // The installer is deleted even though the folder was kept.
        Assert.False(File.Exists(installer));

        // Given the running folder with a trailing separator, a prior folder beside it under the
        // same parent is removed.
        UpgradeCleanup.Run(running + Path.DirectorySeparatorChar, prior, installer);
        Assert.False(Directory.Exists(prior));
        // Naming the running folder itself as the prior one leaves it in place.
        UpgradeCleanup.Run(running + Path.DirectorySeparatorChar, running, installer);
        Assert.True(Directory.Exists(running));
    }

    [Fact]
    public async Task DocumentFolderChoiceIsSavedAndAMissingFolderRefused()
    {
        var chosen = Temporary();
        await using (var runtime = new LocalRuntime())
        {
            // The chosen path is normalised, so a trailing "/." comes back as the plain folder; a
            // folder that does not exist is refused.
            Assert.Equal(chosen, runtime.SelectDocuments(chosen + "/."));
            Assert.Throws<DirectoryNotFoundException>(() => runtime.SelectDocuments(Path.Combine(chosen, "missing")));
        }
        // A second runtime, created after the first is disposed, reads the saved choice back.
        await using var next = new LocalRuntime();
        Assert.Equal(chosen, next.DocumentFolder);
    }

    [Theory]
    [InlineData("1049", "Установка phi4-mini", "Загружено 250 из 1000 МБ")]
    [InlineData("1041", "Installing phi4-mini", "Downloaded 250 of 1000 MB")]
    public void InstallerTextFollowsTheInstallerLanguage(string lcid, string title, string progress)
    {
        var prior = Environment.GetEnvironmentVariable("GARVOVAN_INSTALLER_LANGUAGE");
        // The variable carries a numeric LCID; the inline data pairs 1049 with Russian text and
        // 1041 with English.
        Environment.SetEnvironmentVariable("GARVOVAN_INSTALLER_LANGUAGE", lcid);
        try
        {
            var text = ModelDownloadText.ForInstaller();
            Assert.Equal(title, string.Format(text.Installing, "phi4-mini"));
            // Sizes are shown in whole decimal megabytes with the remainder dropped: 250,600,000
            // bytes gives 250, not 251, and 1,000,000,000 gives 1000.
            Assert.Equal(progress, text.FormatBytes(250_600_000, 1_000_000_000));
        }
        finally { Environment.SetEnvironmentVariable("GARVOVAN_INSTALLER_LANGUAGE", prior); }
    }

    [Fact]
    public void InstalledModelsFollowTheManifests()
    {
        // Models count as installed when a manifest exists at
        // manifests/registry.ollama.ai/library/<name>/<tag> under the models folder.
        var library = Path.Combine(DesktopEnvironment.Models, "manifests", "registry.ollama.ai", "library");
        Assert.DoesNotContain(OllamaModelType.Qwen3Small, DesktopEnvironment.InstalledModels());
        Directory.CreateDirectory(Path.Combine(library, "qwen3"));
        File.WriteAllText(Path.Combine(library, "qwen3", "0.6b"), "{}");
        Directory.CreateDirectory(Path.Combine(library, "gemma4"));
        File.WriteAllText(Path.Combine(library, "gemma4", "latest"), "{}");
        // Only the qwen3 0.6b manifest maps to a known model type, so gemma4 is ignored. The
        // directory is removed afterwards so later tests start with no manifests.
        try { Assert.Equal([OllamaModelType.Qwen3Small], DesktopEnvironment.InstalledModels()); }
        finally { Directory.Delete(library, true); }
    }
}
