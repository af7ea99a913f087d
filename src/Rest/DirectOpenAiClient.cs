using System.Text.Json.Nodes;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Rest;

/// <summary>
/// OpenAI chat completions with the user's key. The base URL is the setting CustomOpenAiBaseUrl.
/// </summary>
internal sealed class DirectOpenAiClient : OpenAiCompatibleChatClient
{
    public DirectOpenAiClient(string? proxySettings) : base(proxySettings)
    {
    }

    protected override string BaseUrl => AppState.Config.GetString("CustomOpenAiBaseUrl", "https://api.openai.com/v1");

    protected override void AddEffort(JsonObject body, string effort) => body["reasoning_effort"] = effort;
}
