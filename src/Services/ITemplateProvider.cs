using Melvalin.Avalonia.Models;

namespace Melvalin.Avalonia.Services;

/// <summary>
/// Gives the template the user has currently selected.
/// </summary>
internal interface ITemplateProvider
{
    TemplateModel GetSelectedTemplateModel();
}
