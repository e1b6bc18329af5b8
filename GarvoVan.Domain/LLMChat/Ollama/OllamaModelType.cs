namespace GarvoVan.Domain.LLMChat.Ollama;

/// <summary>
/// Local model used by a chat.
/// </summary>
public enum OllamaModelType
{
    /// <summary>
    /// Phi 4 mini model
    /// </summary>
    Phi4Mini,
    /// <summary>
    /// Small Qwen 3 model
    /// </summary>
    Qwen3Small,
    /// <summary>
    /// Large Gemma 4 model
    /// </summary>
    Gemma4Large
}
