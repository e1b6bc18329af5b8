/*
 * Base for model chat responses; Response starts as an empty string rather than null.
 */
namespace GarvoVan.Domain.LLMChat;

public abstract class LLMChatResponse
{
    public string Response { get; set; } = "";
}
