/*
 * Typed, optionally named attachment whose content may come as a byte array or an uploaded
 * IFormFile.
 */
using Microsoft.AspNetCore.Http;
using System;

namespace GarvoVan.Domain.LLMChat;

public class MessageAttachment
{
    public MessageAttachmentType Type { get; set; }

    public string? Name { get; set; }

    public byte[]? Base64 { get; set; }

    public IFormFile? FormFile { get; set; }
}
