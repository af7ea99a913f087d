namespace Melvalin.Avalonia.Models;

/// <summary>
/// A button under an answer that asks the AI to rework it with the button's prompt.
/// </summary>
internal sealed class AnswerClarificationModel
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string PromptText { get; set; } = string.Empty;

    public static List<AnswerClarificationModel> CreateDefaults() =>
    [
        new() { Id = "shorter", Title = "Короче", PromptText = "Сократи предыдущий ответ, оставь главное." },
        new() { Id = "simpler", Title = "Проще", PromptText = "Объясни предыдущий ответ проще, без терминов." },
        new() { Id = "example", Title = "Пример", PromptText = "Приведи пример к предыдущему ответу." }
    ];

    /// <summary>
    /// Trims the texts and gives an entry without an id a new one.
    /// </summary>
    public void Normalize()
    {
        Id = string.IsNullOrWhiteSpace(Id) ? Guid.NewGuid().ToString("N") : Id.Trim();
        Title = Title?.Trim() ?? string.Empty;
        PromptText = PromptText?.Trim() ?? string.Empty;
    }

    public bool IsValid() => !string.IsNullOrWhiteSpace(Title) && !string.IsNullOrWhiteSpace(PromptText);
}
