using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json;
using Melvalin.Avalonia.Chat;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services.Support;

namespace Melvalin.Avalonia.Services;

/// <summary>
/// Whether a save covers the active session or a single interaction outside one.
/// </summary>
internal enum SessionHistorySaveScope
{
    ActiveSession,
    StandaloneInteraction
}

/// <summary>
/// Returns a DateOnly for a save, or null when there is no date to report.
/// </summary>
internal interface ISessionHistoryPersistenceService
{
    Task<DateOnly?> SaveAsync(
        SessionHistorySaveScope scope,
        CancellationToken cancellationToken = default
    );
}
