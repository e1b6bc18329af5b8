/*
 * Sets up one account's storage under a root folder: documents and incoming directories, a chat
 * database, and a document index that uses semantic search only when the options enable it.
 */
using GarvoVan.Infrastructure.Chats;
using GarvoVan.Infrastructure.Documents;

namespace GarvoVan.Api.Server;

/// <summary>Per-account document, staging and chat storage.</summary>
internal sealed class UserWorkspace : IDisposable
{
    readonly HttpClient embeddings;

    internal UserWorkspace (string root, OcrOptions ocr, SemanticOptions options, HttpClient embeddings)
    {
        this.embeddings = embeddings;
        Documents = Directory.CreateDirectory (Path.Combine (root, "documents")).FullName;
        Staging = Directory.CreateDirectory (Path.Combine (root, "incoming")).FullName;
        // Leftover .part files in the staging folder are deleted each time a workspace is
        // constructed.
        foreach (var recovered in Directory.EnumerateFiles (Staging, "*.part"))
            File.Delete (recovered);
        Database = new ChatDatabase (Path.Combine (root, "chats.db"));
        Database.Initialize ();
        var index = Path.Combine (root, "document-index.db");
        // The vector store sits beside the index file under the same name with .vectors appended.
        // It doesn't take ownership of the embeddings client; Dispose below releases that client
        // instead.
        Semantic = new SemanticSearch (embeddings, index + ".vectors", options, takeOwnership: false);
        Index = new LocalDocumentIndex (Documents, ocr, index, options.Enabled ? Semantic : null, exposeFolder: false);
    }

    public ChatDatabase Database { get; }
    public LocalDocumentIndex Index { get; }
    public SemanticSearch Semantic { get; }
    public string Documents { get; }
    public string Staging { get; }
    /// <summary>
    /// Admits one holder at a time.
    /// </summary>
    public SemaphoreSlim UploadGate { get; } = new (1, 1);
    public void Dispose ()
    {
        embeddings.Dispose ();
        UploadGate.Dispose ();
    }
}
