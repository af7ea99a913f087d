/*
 * Enumerates diagram kinds, with Unsupported as the zero default, and sequence step kinds.
 */
namespace Melvalin.Avalonia.Chat;

internal enum UmlDiagramKind
{
    Unsupported,
    Class,
    Sequence,
    Flowchart,
}

internal enum UmlSequenceStepKind
{
    Message,
    Note,
}
