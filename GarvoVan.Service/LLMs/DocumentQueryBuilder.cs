/*
 * Builds the text used to search documents. When the latest message contains a pronoun or
 * follow-up phrase matched by Reference, the nearest earlier user message without such a match is
 * prepended, truncated to 2000 characters. Otherwise the latest message is used alone. With no
 * messages, Prompt is used.
 */
using System.Text.RegularExpressions;
using GarvoVan.Domain.LLMChat;

namespace GarvoVan.Service.LLMs;

internal static class DocumentQueryBuilder
{
    private static readonly Regex Reference = new(
        @"\b(она|он|они|её|ее|его|их|ней|нем|нём|него|неё|нее|это|этого|этом|этому|she|he|her|his|their|it|that|sie|ihre|sein|elle|il|cela|ella|él|eso)\b|^\s*(подробнее|продолжи|уточни|а ещё|а еще|what about|tell me more)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static string Build(UserChatRequest request)
    {
        if (request.Messages.Count == 0) return request.Prompt;

        var message = request.Messages[^1].Content;
        if (!Reference.IsMatch(message)) return message;

        // Only the six most recent earlier user turns are considered.
        var previousUserMessage = request.Messages
            .Take(request.Messages.Count - 1)
            .Reverse()
            .Where(turn => turn.Role == "user").Take(6)
            .FirstOrDefault(turn => !Reference.IsMatch(turn.Content));

        if (previousUserMessage is null) return message;

        return previousUserMessage.Content[..Math.Min(previousUserMessage.Content.Length, 2000)] + "\n" + message;
    }
}
