/*
 * Exposes the domain settings flag for using the unified color design.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;

namespace Melvalin.Avalonia.Services;

internal static class ApplicationAppearanceSettings
{
    public static bool UseUnifiedColorDesign => ClientDomainSettings.UsesUnifiedColorDesign;
}
