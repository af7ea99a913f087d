/*
 * Returns "MAC" on macOS and "WIN" on any other operating system.
 */
using System;

namespace Melvalin.Avalonia.Services;

internal static class ClientEnvironmentService
{
    public static string GetClientOperatingSystem()
    {
        return OperatingSystem.IsMacOS()
            ? "MAC"
            : "WIN";
    }
}
