/*
 * Installs a Phi-4 Mini model from a zip archive into a models directory that holds manifests and
 * blobs named by content hash. The manifest must match a fixed SHA-256. Each layer and config blob
 * it lists is copied to a temporary file, checked against its digest and then moved into place.
 * The manifest is written last, so it appears only after every blob it names is present. An
 * exclusive lock file is held for the whole import.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace GarvoVan.Windows;

internal static class ModelPack
{
    internal const string Manifest = "manifests/registry.ollama.ai/library/phi4-mini/latest";
    internal const string ManifestHash = "78FAD5D182A7C33065E153A5F8BA210754207BA9D91973F57DFFA7F487363753";

    internal static void Import(string archive, string models)
    {
        Directory.CreateDirectory(models);
        // FileShare.None makes this throw if another process holds the lock file open.
        using var installationLock = new FileStream(Path.Combine(models, "download.lock"), FileMode.OpenOrCreate, FileAccess.Write, FileShare.None);
        using var zip = ZipFile.OpenRead(archive);
        var manifestEntry = zip.GetEntry(Manifest) ?? throw new InvalidDataException("В пакете отсутствует манифест Phi-4 Mini.");
        // Caps the size before the manifest is buffered in memory.
        if (manifestEntry.Length > 16_384) throw new InvalidDataException("Недопустимый размер манифеста.");
        byte[] manifestPayload;
        using (var memory = new MemoryStream())
        using (var stream = manifestEntry.Open())
        {
            stream.CopyTo(memory);
            var bytes = memory.ToArray();
            if (Convert.ToHexString(SHA256.HashData(bytes)) != ManifestHash) throw new InvalidDataException("Версия пакета Phi-4 Mini не поддерживается.");
            manifestPayload = bytes;
        }
        using var manifest = JsonDocument.Parse(manifestPayload);
        var root = manifest.RootElement;
        var blobs = Path.Combine(models, "blobs");
        Directory.CreateDirectory(blobs);
        foreach (var layer in root.GetProperty("layers").EnumerateArray().Append(root.GetProperty("config")))
        {
            // Drops the seven-character algorithm prefix, e.g. "sha256:", which leaves the hex
            // digest used for the blob name and the hash check.
            var digest = layer.GetProperty("digest").GetString()![7..];
            var name = "sha256-" + digest;
            var entry = zip.GetEntry("blobs/" + name);
            if (entry is null || entry.Length != layer.GetProperty("size").GetInt64()) throw new InvalidDataException("Неполный пакет модели.");
            var target = Path.Combine(blobs, name);
            var temporary = target + "." + Guid.NewGuid() + ".tmp";
            try
            {
                using (var source = entry.Open())
                using (var destination = new FileStream(temporary, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
                {
                    source.CopyTo(destination);
                    destination.Position = 0;
                    // ToHexString returns uppercase, so the comparison ignores case.
                    if (!Convert.ToHexString(SHA256.HashData(destination)).Equals(digest, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Контрольная сумма весов не совпала.");
                }
                // Only a verified file replaces the target; the finally removes any leftover
                // temporary file.
                File.Move(temporary, target, true);
            }
            finally { File.Delete(temporary); }
        }
        var manifestTarget = Path.Combine(models, Manifest);
        Directory.CreateDirectory(Path.GetDirectoryName(manifestTarget)!);
        var manifestTemporary = manifestTarget + "." + Guid.NewGuid() + ".tmp";
        try { File.WriteAllBytes(manifestTemporary, manifestPayload); File.Move(manifestTemporary, manifestTarget, true); }
        finally { File.Delete(manifestTemporary); }
    }
}
