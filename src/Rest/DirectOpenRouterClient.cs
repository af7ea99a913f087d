using System.Text.Json.Nodes;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Rest;

/// <summary>
/// OpenRouter chat completions with the user's key. The base URL is the setting
/// CustomOpenRouterBaseUrl.
/// </summary>
internal sealed class DirectOpenRouterClient : OpenAiCompatibleChatClient
{
    public DirectOpenRouterClient(string? proxySettings) : base(proxySettings)
    {
    }

    protected override string BaseUrl => AppState.Config.GetString("CustomOpenRouterBaseUrl", "https://openrouter.ai/api/v1");

    protected override void AddEffort(JsonObject body, string effort) => body["reasoning"] = new JsonObject { ["effort"] = effort };
}
