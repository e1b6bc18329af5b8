/*
 * Validates chat requests and hands storage to the chat repository, while Send drives one answer
 * generation end to end. Send first asks the repository to Begin the exchange, and returns the
 * stored conversation unchanged when Begin says no generation is needed. Otherwise it builds a
 * context from earlier completed exchanges, calls the model, and streams progress through a local
 * callback that periodically checkpoints the partial answer and sources. Every Checkpoint and the
 * final Finish call carry the chat version captured right after Begin. Finish records either the
 * full response, or the partial text with an error message.
 */
using System.Diagnostics;
using System.Text;
using GarvoVan.Domain.Chats;
using GarvoVan.Domain.Documents;
using GarvoVan.Domain.LLMChat;
using GarvoVan.Domain.LLMChat.Ollama;
using GarvoVan.Domain.Services;
using GarvoVan.Tools.Result;

namespace GarvoVan.Service.Chats;

public sealed class ChatService : IChatService
{
    private IChatRepository _repository; private IOllamaService _model; private Func<OllamaModelType[]> _availableModels;
    public ChatService(IChatRepository repository, IOllamaService model, Func<OllamaModelType[]> availableModels) { _repository = repository; _model = model; _availableModels = availableModels; }
    public IReadOnlyList<ChatSummary> List(bool archived) => _repository.List(archived);
    /// <summary>
    /// A null result from the repository becomes a NotFound ChatException.
    /// </summary>
    public ChatConversation Get(Guid id) => _repository.Get(id) ?? throw new ChatException(ChatError.NotFound, "Чат не найден.");
    public ChatConversation Create(bool useDocuments, OllamaModelType modelType) { if (!Enum.IsDefined(modelType)) throw new ChatException(ChatError.InvalidRequest, "Неизвестная модель."); return _repository.Create(useDocuments, modelType); }
    public void Delete(Guid id, int expectedVersion) => _repository.Delete(id, expectedVersion);
    public ChatConversation Update(Guid id, int expectedVersion, string? title, bool? archived, OllamaModelType? modelType = null)
    {
        // A null title skips this check. Otherwise the trimmed title must be 1 to 120 characters,
        // so a 125-character title with 10 surrounding spaces passes as 115.
        if (title is not null && (string.IsNullOrWhiteSpace(title) || title.Trim().Length > 120)) throw new ChatException(ChatError.InvalidRequest, "Название должно содержать от 1 до 120 символов.");
        // The model must be a defined enum value and also appear in the list that _availableModels
        // returns, which is re-read on every call.
        if (modelType is { } selectedModel && (!Enum.IsDefined(selectedModel) || !_availableModels().Contains(selectedModel))) throw new ChatException(ChatError.InvalidRequest, "Выбранная модель недоступна.");
        return _repository.Update(id, expectedVersion, title?.Trim(), archived, modelType);
    }

    public async Task<ChatConversation> Send(Guid chatId, SendChatMessage message, CancellationToken cancellationToken, Func<ChatGenerationEvent, Task>? onProgress = null)
    {
        // The 32,000 limit applies to the untrimmed content, and whitespace-only content is
        // rejected.
        if (message.RequestId == Guid.Empty || string.IsNullOrWhiteSpace(message.Content) || message.Content.Length > 32_000 || message.ExpectedVersion < 0)
            throw new ChatException(ChatError.InvalidRequest, "Введите сообщение длиной до 32 000 символов.");
        cancellationToken.ThrowIfCancellationRequested();
        message = message with { Content = message.Content.Trim() };
        var start = _repository.Begin(chatId, message);
        if (!start.ShouldGenerate) return start.Conversation;

        // The version right after Begin identifies this attempt in every Checkpoint and Finish
        // call below.
        var attemptVersion = start.Conversation.Chat.Version;
        // OnProgress updates this state as the model streams, and the catch blocks read it to save
        // what was produced.
        var partial = new StringBuilder(); IReadOnlyList<DocumentSource> sources = []; var savedLength = 0; var checkpointAge = Stopwatch.StartNew();
        // This linked source lets a failed client write cancel generation without cancelling the
        // caller's token.
        using var generation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        async Task OnProgress(ChatGenerationEvent progress)
        {
            if (progress.Type == "delta") partial.Append(progress.Text);
            if (progress.Sources is not null) sources = progress.Sources;
            // A save happens when sources arrive, or when new text exists and any of these holds:
            // it is the first text, 8192 or more characters since the last save, or 750 ms
            // elapsed. For example, 300 chars after a save at 100 chars and 400 ms waits; at 800
            // ms it saves.
            if (progress.Sources is not null || (partial.Length > savedLength && (savedLength == 0 || partial.Length - savedLength >= 8192 || checkpointAge.ElapsedMilliseconds >= 750)))
            {
                _repository.Checkpoint(chatId, message.RequestId, attemptVersion, Partial(), sources);
                savedLength = partial.Length;
                checkpointAge.Restart();
            }
            // OnProgress is passed to the model only when onProgress is non-null, so the
            // null-forgiving call is valid.
            try { await onProgress!(progress); }
            catch (Exception exception) when (exception is System.IO.IOException or OperationCanceledException)
            {
                // The rethrown exception carries the cancelled generation token, so the catch
                // below that tests generation.IsCancellationRequested records the attempt as
                // interrupted.
                generation.Cancel();
                throw new OperationCanceledException("Соединение закрыто.", exception, generation.Token);
            }
        }

        // On cancellation through the linked token, the attempt is finished with its partial text
        // and the trailing true flag, then rethrown. A Conflict ChatException is rethrown without
        // Finish. Any other failure is finished with an error, then rethrown.
        try
        {
            var context = BuildContext(start.Conversation, message.Content);
            var response = await _model.ProcessPrompt(new UserChatRequest { ModelType = start.Conversation.Chat.ModelType, Messages = context, UseDocuments = start.Conversation.Chat.UseDocuments }, generation.Token, onProgress is null ? null : OnProgress);
            generation.Token.ThrowIfCancellationRequested();
            // On success the model's own response and sources are stored; otherwise the streamed
            // partial text is stored with the error message.
            if (response.IsSuccess && response.Value is not null)
                _repository.Finish(chatId, message.RequestId, attemptVersion, response.Value.Response, response.Value.Sources);
            else _repository.Finish(chatId, message.RequestId, attemptVersion, Partial(), sources, response.Error?.Message ?? "Не удалось получить ответ. Повторите запрос.");
        }
        catch (OperationCanceledException) when (generation.IsCancellationRequested) { _repository.Finish(chatId, message.RequestId, attemptVersion, Partial(), sources, "Генерация прервана. Можно повторить запрос.", true); throw; }
        catch (ChatException exception) when (exception.Code == ChatError.Conflict) { throw; }
        catch { _repository.Finish(chatId, message.RequestId, attemptVersion, Partial(), sources, "Не удалось завершить генерацию. Повторите запрос."); throw; }
        // Reloads the conversation so the caller sees what Finish stored.
        return Get(chatId);

        // Returns null rather than an empty string when nothing was streamed.
        string? Partial() => partial.Length == 0 ? null : partial.ToString();
    }

    /// <summary>
    /// Walks the last 20 completed exchanges from newest to oldest, stopping before the one that
    /// would push the total past 24,000 characters. With exchanges of 10k, 10k and then 5k
    /// characters, only the first two fit. The selection is restored to list order as
    /// user/assistant pairs, and the new message goes last without counting toward the limit.
    /// </summary>
    private static List<ChatTurn> BuildContext(ChatConversation conversation, string content)
    {
        var selected = new List<ChatExchange>(); var characters = 0;
        foreach (var previous in conversation.Exchanges.Where(e => e.Status == "completed").Reverse().Take(20))
        {
            var length = previous.Content.Length + (previous.Response?.Length ?? 0);
            if (characters + length > 24_000) break;
            selected.Add(previous); characters += length;
        }
        selected.Reverse(); var turns = selected.SelectMany(e => new[] { new ChatTurn { Role = "user", Content = e.Content }, new ChatTurn { Role = "assistant", Content = e.Response! } }).ToList();
        turns.Add(new ChatTurn { Role = "user", Content = content }); return turns;
    }
}
