namespace GarvoVan.Domain.LLMChat;

/// <summary>
/// Attachment type
/// </summary>
public enum MessageAttachmentType
{
    /// <summary>
    /// Attached Image
    /// </summary>
    Image,
    /// <summary>
    /// Attached Document
    /// </summary>
    Document
}
