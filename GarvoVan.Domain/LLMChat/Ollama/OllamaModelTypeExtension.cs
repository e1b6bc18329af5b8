/*
 * Maps each listed OllamaModelType value to its Ollama model tag string.
 */
namespace GarvoVan.Domain.LLMChat.Ollama;

public static class OllamaModelTypeExtension
{
    /// <summary>
    /// Any unlisted value, including new members or cast integers, throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public static string GetApiName(this OllamaModelType modelType) => modelType switch
    {
        OllamaModelType.Phi4Mini => "phi4-mini",
        OllamaModelType.Qwen3Small => "qwen3:0.6b",
        OllamaModelType.Gemma4Large => "gemma4:12b",
        _ => throw new ArgumentOutOfRangeException(nameof(modelType))
    };
}
