/*
 * Supplies the REST-backed answer service built with the given template provider.
 */
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Rest;

internal static class AnswerServiceFactory
{
    public static IAnswerService Create(ITemplateProvider templateProvider) =>
        new AnswerRequestRestService(templateProvider);
}
