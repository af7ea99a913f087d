using Melvalin.Avalonia.Models;

namespace Melvalin.Avalonia.Services;

/// <summary>
/// Speech recognition model names as the settings store them.
/// </summary>
internal static class SttModelCatalog
{
    public static readonly string MultiLang = nameof(SttModel.MULTI_LANG);
}
