/*
 * Startup login outcomes: continue, stopped, or authentication required first.
 */
using Melvalin.Avalonia.Models;

namespace Melvalin.Avalonia.Services;

internal enum StartupLoginResult
{
    Continue,
    Stopped,
    AuthenticationRequired
}
