using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text;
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

        /// <summary>
        /// Sends the chat to /api/chat: the system prompt first, then the turns (or the prompt as the
        /// only user turn), an attached image on the last user turn. Streams only when onProgress is
        /// given, passing each piece on as a delta. Ollama's faults become failures; the caller's
        /// cancellation propagates.
        /// </summary>
        public async Task<Result<OllamaChatResponse>> ProcessPrompt(UserChatRequest request, CancellationToken cancellationToken = default, string? systemPrompt = null, Func<ChatGenerationEvent, Task>? onProgress = null)
        {
            var messages = new List<Dictionary<string, object>>();
            if (!string.IsNullOrEmpty(systemPrompt))
                messages.Add(new() { ["role"] = "system", ["content"] = systemPrompt });
            foreach (var turn in request.Messages.Count > 0 ? request.Messages : [new ChatTurn { Content = request.Prompt ?? "" }])
                messages.Add(new() { ["role"] = turn.Role, ["content"] = turn.Content });
            if (request.Attachment is { Type: MessageAttachmentType.Image, Base64: { } image }
                && messages.FindLast(message => Equals(message["role"], "user")) is { } last)
                last["images"] = new[] { Convert.ToBase64String(image) };

            var streaming = onProgress is not null;
            var body = new Dictionary<string, object>
            {
                ["model"] = request.ModelType.GetApiName(),
                ["messages"] = messages,
                ["stream"] = streaming
            };
            var text = new StringBuilder();
            try
            {
                await foreach (var reply in ReadReplies(body, streaming, cancellationToken))
                {
                    if (reply.Error is not null)
                        return Result<OllamaChatResponse>.Failure($"Ollama сообщила об ошибке: {reply.Error}", "OllamaError");
                    var piece = reply.Message?.Content;
                    if (!string.IsNullOrEmpty(piece))
                    {
                        text.Append(piece);
                        if (onProgress is not null) await onProgress(new ChatGenerationEvent("delta", piece));
                    }
                    // A reply that ends without done was cut short, so its text is not an answer.
                    if (reply.Done == true) return Answer(text.ToString());
                }
            }
            catch (HttpRequestException exception) when (exception.StatusCode is { } status)
            {
                return Result<OllamaChatResponse>.Failure($"Ollama ответила ошибкой {(int)status}. Проверьте, что модель {request.ModelType.GetApiName()} установлена, и повторите запрос.", "OllamaError");
            }
            catch (Exception exception) when (exception is HttpRequestException or IOException
                                              || exception is OperationCanceledException && !cancellationToken.IsCancellationRequested)
            {
                // The HttpClient's own timeout surfaces as a cancellation the caller did not ask for.
                return Result<OllamaChatResponse>.Failure("Не удалось связаться с Ollama. Проверьте, что она запущена, и повторите запрос.", "OllamaUnavailable");
            }
            catch (JsonException)
            {
                return Result<OllamaChatResponse>.Failure("Ollama вернула ответ в неизвестном формате. Повторите запрос.", "InvalidResponse");
            }
            return Result<OllamaChatResponse>.Failure("Ответ Ollama оборвался. Повторите запрос.", "InvalidResponse");
        }

        /// <summary>
        /// Succeeds when /api/tags lists one of the chat models, an untagged name also as name:latest.
        /// </summary>
        public async Task<Result> CheckModel()
        {
            try
            {
                var tags = await _httpClient.GetFromJsonAsync<ModelTags>("/api/tags");
                var installed = (tags?.Models ?? []).Select(model => model.Name).ToHashSet(StringComparer.Ordinal);
                return Enum.GetValues<OllamaModelType>().Any(model => installed.Contains(model.GetApiName()) || installed.Contains(model.GetApiName() + ":latest"))
                    ? Result.Success()
                    : Result.Failure("В Ollama не установлена ни одна модель для чата.", "ModelNotInstalled");
            }
            catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException or JsonException)
            {
                return Result.Failure("Не удалось связаться с Ollama. Проверьте, что она запущена.", "OllamaUnavailable");
            }
        }

        private static Result<OllamaChatResponse> Answer(string content)
        {
            // Whitespace-only content is rejected too.
            if (string.IsNullOrWhiteSpace(content))
                return Result<OllamaChatResponse>.Failure(
                    "Модель вернула пустой ответ. Попробуйте ещё раз.",
                    "EmptyResponse");

            return Result<OllamaChatResponse>.Success(new OllamaChatResponse(content));
        }

        private sealed record ModelTags(ModelTag[]? Models);
        private sealed record ModelTag(string Name);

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

                // Определяем, выполнять ли какой-либо парсинг (без стриминга)
                if (!streaming)
                {
                    // A JSON null body is treated as malformed, like a bad stream line.
                    yield return (await res.Content.ReadFromJsonAsync<OllamaReply>(token))
                                 ?? throw new JsonException();
                    yield break;
                }

                // Выполняем парсинг, если запрос выполнен в режиме стриминга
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
