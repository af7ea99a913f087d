/*
 * Speaker kinds for session history, numbered from None = 0 to System = 6.
 */
namespace Melvalin.Avalonia.Models;

internal enum SessionHistorySpeaker
{
    None,
    Human,
    Ai,
    Interviewer,
    Candidate,
    Translation,
    System
}
