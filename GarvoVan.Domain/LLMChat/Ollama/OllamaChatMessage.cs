/*
 * Identified chat message with text, a UTC timestamp and attachments.
 */
namespace GarvoVan.Domain.LLMChat.Ollama;

public class OllamaChatMessage
{
    public Guid Id { get; set; }

    public string Text { get; set; }

    public MessageAttachment[] Attachments { get; set; }

    public DateTime CreateDateTimeUtc { get; set; }

    /// <summary>
    /// The arguments run id, text, time, attachments, which differs from the property order, so
    /// positional callers must follow it.
    /// </summary>
    public OllamaChatMessage(Guid id,
        string text, DateTime createDateTimeUtc, MessageAttachment[] attachments)
    {
        Id = id;
        Text = text;
        CreateDateTimeUtc = createDateTimeUtc;
        Attachments = attachments;
    }
}
