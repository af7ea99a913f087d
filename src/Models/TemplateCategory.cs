namespace Melvalin.Avalonia.Models;

/// <summary>
/// Where a template's text comes from: written by the user, or kept on the server.
/// </summary>
internal enum TemplateCategory
{
    Local,
    Server
}
