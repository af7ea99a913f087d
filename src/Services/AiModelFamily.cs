/*
 * AI model families, with Other for anything outside the named ones.
 */
namespace Melvalin.Avalonia.Services;

internal enum AiModelFamily
{
    OpenAi,
    Claude,
    Gemini,
    Grok,
    Yandex,
    Other
}
