using System;
using System.Reflection;

namespace Melvalin.Avalonia.Services;

internal static class AppResourceUris
{
    /// <summary>
    /// Resolved once, from the assembly that holds App, so assets are addressed in that assembly
    /// even when called from elsewhere.
    /// </summary>
    private static readonly string AssemblyName = typeof(App).Assembly.GetName().Name!;

    public static Uri Asset(string fileName) =>
        new($"avares://{AssemblyName}/Assets/{fileName}");
}
