/*
 * Stores the user's chosen documents folder as a small JSON file in the data directory. Load
 * creates and returns a default documents subfolder when nothing has been saved, and rejects an
 * empty or relative stored path. Save checks the folder first, then replaces the settings file
 * through a temporary copy, so a failed write leaves the old setting in place.
 */
using System.Text.Json;

namespace GarvoVan.Windows;

internal sealed class DocumentFolderSettings(string data)
{
    private string SettingsFile => Path.Combine(data, "document-folder.json");

    public string Load()
    {
        if (!File.Exists(SettingsFile)) return Directory.CreateDirectory(Path.Combine(data, "documents")).FullName;
        var settings = JsonSerializer.Deserialize<Settings>(File.ReadAllText(SettingsFile));
        return string.IsNullOrWhiteSpace(settings?.Path) || !Path.IsPathFullyQualified(settings.Path)
            ? throw new InvalidDataException("Не удалось прочитать настройку папки документов. Выберите папку заново.")
            : settings.Path;
    }

    public string Save(string folder)
    {
        var folderPath = Path.GetFullPath(folder);
        if (!Directory.Exists(folderPath)) throw new DirectoryNotFoundException("Выбранная папка недоступна.");
        if ((File.GetAttributes(folderPath) & FileAttributes.ReparsePoint) != 0) throw new IOException("Выберите обычную папку, а не символическую ссылку.");
        // Reading one entry makes an unreadable folder fail here, before it is saved.
        using (var enumerator = Directory.EnumerateFileSystemEntries(folderPath).GetEnumerator()) _ = enumerator.MoveNext();
        Directory.CreateDirectory(data);
        var temporary = SettingsFile + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(new Settings(folderPath)));
            File.Move(temporary, SettingsFile, true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
        return folderPath;
    }

    private sealed record Settings(string Path);
}
