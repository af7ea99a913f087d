namespace Melvalin.Avalonia.Services;

internal static class AiModelHelper
{
    private const int DefaultMaxTemplateSize = 1000;

    public static int GetMaxTemplateSize(string modelName)
    {
        // With the user's own API key there is no template limit.
        if (AppState.RuntimeConfig?.UseCustomApiKey == true)
        {
            return int.MaxValue;
        }

        // Language comes from runtime config, then the saved "Language" setting, then "ru"; the
        // cache lookup is given 1000 as its fallback.
        string language = AppState.RuntimeConfig?.Language ?? AppState.Config.GetString("Language", "ru");
        return AiModelsCache.GetCachedMaxTemplateSize(
            modelName,
            AppState.UserId,
            language,
            DefaultMaxTemplateSize);
    }
}
