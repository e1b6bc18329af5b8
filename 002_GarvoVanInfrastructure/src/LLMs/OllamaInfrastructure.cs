using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using GarvoVan.Domain.Infrastructure;
using GarvoVan.Domain.LLMChat;
using GarvoVan.Domain.LLMChat.Ollama;
using GarvoVan.Tools.Result;

namespace GarvoVan.Infrastructure.LLMs
{
    public class OllamaInfrastructure : IOllamaInfrastructure
    {
        private readonly HttpClient _httpClient;

        public OllamaInfrastructure(IHttpClientFactory httpClientFactory)
        {
            // Requests use the relative path /api/chat, so this named client needs a base address
            // configured.
            _httpClient = httpClientFactory.CreateClient("OllamaLocalAPI");
        }

        // PLACEHOLDER
        public Task<Result<OllamaChatResponse>> ProcessPrompt(UserChatRequest request, CancellationToken cancellationToken = default, string? systemPrompt = null, Func<ChatGenerationEvent, Task>? onProgress = null) => throw new NotImplementedException();
        public Task<Result> CheckModel() => throw new NotImplementedException();

        private static Result<OllamaChatResponse> Answer(string content)
        {
            // Whitespace-only content is rejected too.
            if (string.IsNullOrWhiteSpace(content))
                return Result<OllamaChatResponse>.Failure(
                    "Модель вернула пустой ответ. Попробуйте ещё раз.",
                    "EmptyResponse");

             return Result<OllamaChatResponse>.Success(new OllamaChatResponse(content));
          }

        /// <summary>Формат одной строки ответа /api/chat (стрим) или целого объекта (без стрима).</summary>
        private sealed class OllamaReply
        {
            public ChatTurn? Message { get; set; }
            public bool? Done { get; set; }
            public string? Error { get; set; }
        }

        /// <summary>
        /// Потоковый режим Ollama: NDJSON, где каждая строка — отдельный ответ /api/chat.
        /// </summary>
        private async IAsyncEnumerable<OllamaReply> ReadReplies(
            Dictionary<string, object> request,
            bool streaming,
            [EnumeratorCancellation] CancellationToken token)
        {
            // Инициализируем оба объекта в null — это позволяет проверять их перед finally
            HttpRequestMessage? req = null; 
            HttpResponseMessage? res = null;

            try
            {
                // Подготовка и запрос
                req = new HttpRequestMessage(HttpMethod.Post, "/api/chat") { Content = JsonContent.Create(request) };
                // ResponseHeadersRead returns as soon as headers arrive, so the body can be read
                // line by line while the model is still writing; the response stays open until
                // disposed below.
                res = await _httpClient.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, token);
                res.EnsureSuccessStatusCode();

                // Oпределяем, выполнять ли какой-либо парсинг (без стриминга)
                if (!streaming)
                {
                    // A JSON null body is treated as malformed, like a bad stream line.
                    OllamaReply result = (await res.Content.ReadFromJsonAsync<OllamaReply>(token))
                                         ?? throw new JsonException();
                    yield return result;
                    yield break; 
                }

                // Выполняем парсинг, если запрос выполнен в режиме стриминга
                {
                    await using var stream = await res.Content.ReadAsStreamAsync(token);
                    using var reader = new StreamReader(stream);
                    string? line;

                    while ((line = await reader.ReadLineAsync(token)) != null)
                    {
                        token.ThrowIfCancellationRequested();
                        if (string.IsNullOrWhiteSpace(line))
                            continue;

                        OllamaReply? item = JsonSerializer.Deserialize<OllamaReply>(line, JsonSerializerOptions.Web);
                        // A line with neither done nor error counts as malformed; the exception
                        // ends the enumeration and the finally block releases the response.
                        if (item == null || (item.Done == null && item.Error == null))
                            throw new JsonException();

                        yield return item;
                    }
                }
            }
            finally
            {
                // Ресурсы уничтожены в корректной обратной последовательности освобождения
                res?.Dispose();
                // Runs when the loop ends, on an exception, or when the consumer stops enumerating
                // early.
                req?.Dispose();
            }
        }


    }
}
