// Stand-in for the AvaloniaGraphControl library, which no package registry reachable here serves.
// Only the members that Melvalin's flowchart view calls: a graph of edges between arbitrary objects,
// with an optional parent (group) map and an orientation.
namespace AvaloniaGraphControl;

public class Graph
{
    public enum Orientations
    {
        Vertical,
        Horizontal
    }

    public Orientations Orientation { get; set; } = Orientations.Vertical;

    public List<Edge> Edges { get; } = new();

    /// <summary>Maps a vertex to the group vertex that contains it.</summary>
    public Dictionary<object, object> Parent { get; } = new();
}

public class Edge
{
    public enum Symbol
    {
        None,
        Arrow
    }

    public Edge(object tail, object head, object? label = null, Symbol tailSymbol = Symbol.None, Symbol headSymbol = Symbol.None)
    {
        Tail = tail;
        Head = head;
        Label = label;
        TailSymbol = tailSymbol;
        HeadSymbol = headSymbol;
    }

    public object Tail { get; }
    public object Head { get; }
    public object? Label { get; }
    public Symbol TailSymbol { get; }
    public Symbol HeadSymbol { get; }
}
