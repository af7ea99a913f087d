/*
 * Async template operations: list all, import a batch of legacy templates and get a list back,
 * create, update (each returning a TemplateModel), and delete by numeric id.
 */
using Melvalin.Avalonia.Models;

namespace Melvalin.Avalonia.Rest;

internal interface IAssistantTemplateApiService
{
    Task<IReadOnlyList<TemplateModel>> GetTemplatesAsync();

    Task<IReadOnlyList<TemplateModel>> ImportLegacyTemplatesAsync(
        IReadOnlyList<TemplateModel> templates
    );

    Task<TemplateModel> CreateTemplateAsync(TemplateModel template);

    Task<TemplateModel> UpdateTemplateAsync(TemplateModel template);

    Task DeleteTemplateAsync(long id);
}
