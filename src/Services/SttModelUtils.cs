using Melvalin.Avalonia.Models;

namespace Melvalin.Avalonia.Services;

internal static class SttModelUtils
{
    /// <summary>
    /// True for the speech models listed here: RU.
    /// </summary>
    public static bool IsSttModelByBalance(SttModel sttModel) =>
        sttModel is 
            SttModel.RU;
}
