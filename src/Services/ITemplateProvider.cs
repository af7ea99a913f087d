using Melvalin.Avalonia.Models;

namespace Melvalin.Avalonia.Services;

/// <summary>
/// Gives the template the user has currently selected.
/// </summary>
internal interface ITemplateProvider
{
    TemplateModel GetSelectedTemplateModel();
}

internal static class TemplateProviderExtensions
{
    /// <summary>
    /// An empty template stands in when none is selected, so callers read its blank settings.
    /// </summary>
    public static TemplateModel GetSelectedTemplateModelOrEmpty(this ITemplateProvider provider) =>
        provider.GetSelectedTemplateModel() ?? new TemplateModel();
}
