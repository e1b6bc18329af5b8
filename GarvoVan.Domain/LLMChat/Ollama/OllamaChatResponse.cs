/*
 * Model chat response that also lists cited document sources, which stay empty unless assigned.
 */
using GarvoVan.Domain.Documents;

namespace GarvoVan.Domain.LLMChat.Ollama;

public class OllamaChatResponse : LLMChatResponse
{
    public IReadOnlyList<DocumentSource> Sources { get; set; } = [];

    public OllamaChatResponse(string response)
    {
        Response = response;
    }
}
