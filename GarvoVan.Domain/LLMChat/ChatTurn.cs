/*
 * Validated chat history turn: Role must be exactly user or assistant, and Content is required,
 * non-empty and at most 32,000 characters.
 */
using System.ComponentModel.DataAnnotations;

namespace GarvoVan.Domain.LLMChat;

public class ChatTurn
{
    [Required]
    [RegularExpression("^(user|assistant)$")]
    public string Role { get; set; } = "user";

    [Required]
    [StringLength(32_000)]
    public string Content { get; set; } = "";
}
