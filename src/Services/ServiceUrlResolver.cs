namespace Melvalin.Avalonia.Services;

/// <summary>
/// Base URLs of auxiliary services; they live on the current backend origin.
/// </summary>
internal static class ServiceUrlResolver
{
    public static string ResolveTrainingGeneratorBaseUrl() => ServerUriManager.RestServerUri ?? string.Empty;
}
