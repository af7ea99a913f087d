/*
 * Pairs a language code with its display name.
 */
namespace Melvalin.Avalonia.Services;

internal sealed record SonioxLanguageOption(string Code, string Name);
