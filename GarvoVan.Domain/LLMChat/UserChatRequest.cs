/*
 * Incoming chat request: optional prompt and attachment, model choice, a document toggle, and
 * prior turns that default to empty.
 */
using GarvoVan.Domain.LLMChat.Ollama;

namespace GarvoVan.Domain.LLMChat;

public class UserChatRequest
{
    public string? Prompt { get; set; }
    public bool UseDocuments { get; set; }
    public MessageAttachment? Attachment { get; set; }
    public OllamaModelType ModelType { get; set; }
    public List<ChatTurn> Messages { get; set; } = [];
}
