/*
 * Chat failures carry a ChatError category alongside the message and an optional inner exception.
 */
namespace GarvoVan.Domain.Chats;

public sealed class ChatException(ChatError code, string message, Exception? inner = null): Exception(message,inner)
{
    public ChatError Code { get; } = code;
}

public enum ChatError{InvalidRequest,NotFound,Conflict,StorageUnavailable}
