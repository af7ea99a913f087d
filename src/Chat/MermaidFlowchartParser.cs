/*
 * Turns the lines of a Mermaid flowchart into a UmlDiagramModel of nodes, edges and subgraphs, and
 * offers quick checks of whether text looks like a flowchart. Parse runs each line through
 * ExpandStatements, which strips comments and invisible characters and splits on semicolons
 * outside labels. Each statement is then tried in a fixed order: header, direction, end, subgraph,
 * style or class statements, edge, and finally a lone node reference. Nodes, subgraphs and style
 * tables live in case-insensitive dictionaries that are local to one Parse call. The open
 * subgraphs sit on a stack that GetOrCreateNode reads to record membership. Styles are applied
 * only after every statement has been read, so a classDef may come after the nodes that use it.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Melvalin.Avalonia.Chat;

internal static class MermaidFlowchartParser
{
    /// <summary>
    /// Group "direction" is optional, so a bare "graph" or "flowchart" still matches with an empty
    /// direction. The trailing \b keeps words such as "graphql" from counting as a header.
    /// </summary>
    private static readonly Regex HeaderRegex = new(
        @"^(?:flowchart|graph)(?:\s+(?<direction>TD|TB|BT|LR|RL))?\b",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static readonly Regex DirectionRegex = new(
        @"^direction\s+(?<direction>TD|TB|BT|LR|RL)\b",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Alternation order matters: fixed operators are tried before the labelled forms, and the lazy
    /// left group stops at the first operator found, so "A --&gt; B --&gt; C" yields left "A" and
    /// right "B --&gt; C", and the right side is then read as the next link of the chain.
    /// </summary>
    private static readonly Regex EdgeRegex = new(
        @"^(?<left>.+?)\s*(?:" +
        @"(?<operator><-->|<---|<--|-.->|-.-|-->|---|==>|===|--o|--x|(?<=\s)o--|(?<=\s)x--)" +
        @"|--\s*(?<dash>.*?)\s*-->" +
        @"|-\.\s*(?<dot>.*?)\s*\.->" +
        @"|==\s*(?<thick>.*?)\s*==>)" +
        @"(?:\|(?<pipe>[^|]+)\|)?\s*(?<right>.+)$",
        RegexOptions.Compiled);

    /// <summary>
    /// Brackets, pipes and semicolons in a would-be id show that shape or edge syntax was not
    /// consumed, so such text is refused as an id.
    /// </summary>
    private static readonly char[] InvalidIdChars = ['[', ']', '(', ')', '{', '}', '|', ';'];

    /// <summary>
    /// Any single line that is a header after trimming is enough. Null, empty or all-whitespace
    /// input is false.
    /// </summary>
    public static bool HasFlowchartHeader(string? source)
    {
        if (string.IsNullOrWhiteSpace(source))
            return false;

        var lines = source.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        return lines.Any(line => HeaderRegex.IsMatch(line.Trim()));
    }

    /// <summary>
    /// A bare word such as "A" counts only when it carries a bracketed shape, since any plain word
    /// would otherwise pass as a node reference.
    /// </summary>
    public static bool LooksLikeFlowchartLine(string line)
    {
        var trimmed = RemoveInlineComment(line).Trim();
        if (trimmed.Length == 0)
            return false;

        return HeaderRegex.IsMatch(trimmed)
               || trimmed.StartsWith("subgraph ", StringComparison.OrdinalIgnoreCase)
               || TryParseEdgeStatement(trimmed, out _)
               || (TryParseNodeReference(trimmed, out var reference) && reference.HasExplicitLabel);
    }

    /// <summary>
    /// Returns UmlDiagramModel.Unsupported when no node survives. For example, input holding only
    /// "graph LR" and a "style" line yields no nodes.
    /// </summary>
    public static UmlDiagramModel Parse(IReadOnlyCollection<string> lines, string language, string source)
    {
        var model = new UmlDiagramModel
        {
            Kind = UmlDiagramKind.Flowchart,
            Language = language,
            Source = source
        };

        // All tables compare keys case-insensitively, so "A" and "a" are one node, and a style for
        // "a" reaches node "A".
        var nodes = new Dictionary<string, FlowchartNode>(StringComparer.OrdinalIgnoreCase);
        var subgraphs = new Dictionary<string, FlowchartSubgraph>(StringComparer.OrdinalIgnoreCase);
        var directStyles = new Dictionary<string, FlowchartStyle>(StringComparer.OrdinalIgnoreCase);
        var classDefs = new Dictionary<string, FlowchartStyle>(StringComparer.OrdinalIgnoreCase);
        var classAssignments = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        var subgraphStack = new Stack<string>();
        var nodeOrder = 0;
        var subgraphOrder = 0;

        // The order of these tests matters. "end", "subgraph", "style", "classDef", "class" and
        // the skipped keywords are caught before edge and node parsing, which would otherwise read
        // them as node ids.
        foreach (var statement in ExpandStatements(lines))
        {
            var headerMatch = HeaderRegex.Match(statement);
            if (headerMatch.Success)
            {
                model.FlowchartDirection = ParseDirection(headerMatch.Groups["direction"].Value);
                continue;
            }

            var directionMatch = DirectionRegex.Match(statement);
            if (directionMatch.Success)
            {
                model.FlowchartDirection = ParseDirection(directionMatch.Groups["direction"].Value);
                continue;
            }

            // An unmatched "end" is ignored instead of failing.
            if (statement.Equals("end", StringComparison.OrdinalIgnoreCase))
            {
                if (subgraphStack.Count > 0)
                    subgraphStack.Pop();
                continue;
            }

            if (TryBeginSubgraph(statement, subgraphs, ref subgraphOrder, out var subgraphId))
            {
                subgraphStack.Push(subgraphId);
                continue;
            }

            if (TryParseStyleStatement(statement, directStyles)
                || TryParseClassDefStatement(statement, classDefs)
                || TryParseClassStatement(statement, classAssignments)
                || ShouldSkipStatement(statement))
            {
                continue;
            }

            if (TryParseEdgeStatement(statement, out var edgeStatement))
            {
                AddEdges(model, nodes, subgraphs, subgraphStack, edgeStatement, ref nodeOrder);
                continue;
            }

            // A statement that is neither an edge nor a valid node reference is dropped silently.
            if (TryParseNodeReference(statement, out var nodeReference))
                GetOrCreateNode(nodes, subgraphs, subgraphStack, nodeReference, ref nodeOrder);
        }

        ApplyStyles(nodes, subgraphs, classDefs, directStyles, classAssignments);
        // Nodes keep the order in which each id was first seen, whether it was seen in an edge or
        // alone.
        model.FlowchartNodes.AddRange(nodes.Values.OrderBy(node => node.Order));
        // Edges are dropped when either end never became a node.
        model.FlowchartEdges.RemoveAll(edge => !nodes.ContainsKey(edge.From) || !nodes.ContainsKey(edge.To));
        RemoveDuplicateEdges(model.FlowchartEdges);
        // Subgraphs that ended up with no nodes are left out of the model.
        model.FlowchartSubgraphs.AddRange(
            subgraphs.Values.Where(subgraph => subgraph.NodeIds.Count > 0).OrderBy(subgraph => subgraph.Order));

        return model.FlowchartNodes.Count == 0
            ? UmlDiagramModel.Unsupported(language, source)
            : model;
    }

    private static IEnumerable<string> ExpandStatements(IEnumerable<string> lines)
    {
        foreach (var rawLine in lines)
        {
            // "%%" comments are cut before any sanitizing or splitting, so a comment is never
            // split into statements.
            var uncommented = SanitizeMermaidText(RemoveInlineComment(rawLine));
            foreach (var statement in SplitOutsideLabels(uncommented, ';'))
            {
                var trimmed = statement.Trim();
                if (trimmed.Length > 0)
                    yield return trimmed;
            }
        }
    }

    /// <summary>
    /// Converts Unicode line and paragraph separators to newlines and unusual space characters to
    /// plain spaces. It deletes zero-width, direction-mark, byte-order-mark and soft-hyphen
    /// characters, so ids that look alike also compare alike.
    /// </summary>
    private static string SanitizeMermaidText(string text)
    {
        return text
            .Replace("\r\n", "\n")
            .Replace('\r', '\n')
            .Replace('\u2028', '\n')
            .Replace('\u2029', '\n')
            .Replace('\u00A0', ' ')
            .Replace('\u1680', ' ')
            .Replace('\u180E', ' ')
            .Replace('\u202F', ' ')
            .Replace('\u205F', ' ')
            .Replace('\u3000', ' ')
            .Replace("\u200E", string.Empty)
            .Replace("\u200F", string.Empty)
            .Replace("\u061C", string.Empty)
            .Replace("\u200B", string.Empty)
            .Replace("\u200C", string.Empty)
            .Replace("\u200D", string.Empty)
            .Replace("\uFEFF", string.Empty)
            .Replace("\u00AD", string.Empty)
            .Trim();
    }

    /// <summary>
    /// Cuts at the first "%%" anywhere on the line. "A --&gt; B %% note" becomes "A --&gt; B ".
    /// </summary>
    private static string RemoveInlineComment(string line)
    {
        var commentIndex = line.IndexOf("%%", StringComparison.Ordinal);
        return commentIndex < 0 ? line : line[..commentIndex];
    }

    /// <summary>
    /// These statements are recognised so they do not fall through to node parsing, but their
    /// contents are discarded.
    /// </summary>
    private static bool ShouldSkipStatement(string statement)
    {
        return statement.StartsWith("linkStyle ", StringComparison.OrdinalIgnoreCase)
               || statement.StartsWith("click ", StringComparison.OrdinalIgnoreCase)
               || statement.StartsWith("accTitle", StringComparison.OrdinalIgnoreCase)
               || statement.StartsWith("accDescr", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only LR and RL give LeftRight. TD, TB, BT and an empty direction all give TopDown.
    /// </summary>
    private static FlowchartDirection ParseDirection(string direction)
    {
        return direction.Trim().ToUpperInvariant() switch
        {
            "LR" or "RL" => FlowchartDirection.LeftRight,
            _ => FlowchartDirection.TopDown
        };
    }

    /// <summary>
    /// Returns false only when the statement does not start with "subgraph ". Otherwise it always
    /// registers a subgraph and returns its unique id. Example: "subgraph one [First Group]" gives
    /// id "one" and label "First Group", while "subgraph My Group" gives id "My_Group" and label
    /// "My Group".
    /// </summary>
    private static bool TryBeginSubgraph(
        string statement,
        IDictionary<string, FlowchartSubgraph> subgraphs,
        ref int order,
        out string id)
    {
        id = string.Empty;
        if (!statement.StartsWith("subgraph ", StringComparison.OrdinalIgnoreCase))
            return false;

        var spec = statement["subgraph ".Length..].Trim();
        if (spec.Length == 0)
            spec = $"subgraph_{order + 1}";

        var label = spec;
        var openBracket = spec.IndexOf('[');
        // LastIndexOf lets the bracketed title itself contain ']'.
        var closeBracket = spec.LastIndexOf(']');
        if (openBracket >= 0 && closeBracket > openBracket)
        {
            var rawId = spec[..openBracket].Trim();
            label = spec[(openBracket + 1)..closeBracket].Trim();
            // "subgraph [Only Title]" has no id before the bracket, so the id is built from the
            // title.
            id = CleanSubgraphId(rawId.Length == 0 ? label : rawId);
        }
        else
        {
            label = CleanLabel(spec);
            id = CleanSubgraphId(label);
        }

        if (id.Length == 0)
            id = $"subgraph_{order + 1}";

        // Repeated ids get numbered suffixes. A second "My_Group" becomes "My_Group_2" and a third
        // becomes "My_Group_3", so an earlier subgraph is never replaced.
        var suffix = id;
        var suffixNumber = 2;
        while (subgraphs.ContainsKey(id))
            id = $"{suffix}_{suffixNumber++}";

        // The order counter increments only here, and later sorts subgraphs by when they were
        // opened.
        subgraphs[id] = new FlowchartSubgraph(id, string.IsNullOrWhiteSpace(label) ? id : CleanLabel(label), order++);
        return true;
    }

    /// <summary>
    /// Builds the cross product of "&amp;"-separated lists. "A &amp; B --&gt; C &amp; D" adds A→C,
    /// A→D, B→C and B→D. References that fail to parse are skipped and not reported.
    /// </summary>
    private static void AddEdges(
        UmlDiagramModel model,
        IDictionary<string, FlowchartNode> nodes,
        IDictionary<string, FlowchartSubgraph> subgraphs,
        Stack<string> subgraphStack,
        EdgeStatement edgeStatement,
        ref int nodeOrder)
    {
        var leftReferences = SplitNodeList(edgeStatement.Left)
            .Select(spec => TryParseNodeReference(spec, out var reference) ? reference : null)
            .Where(reference => reference is not null)
            .Cast<NodeReference>()
            .ToList();
        EdgeStatement chained = default;
        // Example for "A --> B --> C": the right side "B --> C" is not a valid node, since its id
        // would be "B --" with "--" in it. It does parse as an edge, so chained.Left "B" becomes
        // the target and the recursive call adds B→C. A right side such as "B[x]" parses as a node
        // and is not a chain.
        var isChain = SplitNodeList(edgeStatement.Right).Any(spec => !TryParseNodeReference(spec, out _))
                      && TryParseEdgeStatement(edgeStatement.Right, out chained);
        var rightReferences = SplitNodeList(isChain ? chained.Left : edgeStatement.Right)
            .Select(spec => TryParseNodeReference(spec, out var reference) ? reference : null)
            .Where(reference => reference is not null)
            .Cast<NodeReference>()
            .ToList();

        foreach (var left in leftReferences)
        {
            var leftNode = GetOrCreateNode(nodes, subgraphs, subgraphStack, left, ref nodeOrder);
            foreach (var right in rightReferences)
            {
                var rightNode = GetOrCreateNode(nodes, subgraphs, subgraphStack, right, ref nodeOrder);
                model.FlowchartEdges.Add(new FlowchartEdge
                {
                    From = leftNode.Id,
                    To = rightNode.Id,
                    Label = edgeStatement.Label,
                    HasArrow = edgeStatement.HasArrow,
                    IsDashed = edgeStatement.IsDashed,
                    IsThick = edgeStatement.IsThick
                });
            }
        }

        if (isChain)
            AddEdges(model, nodes, subgraphs, subgraphStack, chained, ref nodeOrder);
    }

    /// <summary>
    /// Returns the node for reference.Id, creating it with the next order number on first sight.
    /// </summary>
    private static FlowchartNode GetOrCreateNode(
        IDictionary<string, FlowchartNode> nodes,
        IDictionary<string, FlowchartSubgraph> subgraphs,
        Stack<string> subgraphStack,
        NodeReference reference,
        ref int order)
    {
        if (!nodes.TryGetValue(reference.Id, out var node))
        {
            node = new FlowchartNode(reference.Id, order++);
            nodes[reference.Id] = node;
        }

        // A later explicit shape replaces an earlier one, so "A[One]" followed by "A((Two))" ends
        // as a circle labelled "Two". A plain "A" keeps whatever label and shape it already has.
        if (reference.HasExplicitLabel)
        {
            node.Label = reference.Label;
            node.Shape = reference.Shape;
        }

        if (!string.IsNullOrWhiteSpace(reference.ClassName))
            AddClassName(node.ClassNames, reference.ClassName);

        // A Stack enumerates from the innermost subgraph outward. The node is added to every open
        // subgraph, and SubgraphId takes the innermost one unless the node already had one.
        foreach (var subgraphId in subgraphStack)
        {
            if (!subgraphs.TryGetValue(subgraphId, out var subgraph))
                continue;
            subgraph.NodeIds.Add(node.Id);
            node.SubgraphId ??= subgraph.Id;
        }

        return node;
    }

    /// <summary>
    /// Example: "A -- yes --&gt; B" matches the dash form, giving operator "--&gt;" and label
    /// "yes". A pipe label such as "A --&gt;|no| B" wins over the dash, dot and thick texts because
    /// it comes first in FirstNonEmpty.
    /// </summary>
    private static bool TryParseEdgeStatement(string line, out EdgeStatement statement)
    {
        statement = default;
        var match = EdgeRegex.Match(line.Trim());
        if (!match.Success)
            return false;

        var operatorText = match.Groups["operator"].Success
            ? match.Groups["operator"].Value
            : match.Groups["dash"].Success
                ? "-->"
                : match.Groups["dot"].Success
                    ? "-.->"
                    : "==>";
        var labelText = FirstNonEmpty(
            match.Groups["pipe"].Value,
            match.Groups["dash"].Value,
            match.Groups["dot"].Value,
            match.Groups["thick"].Value);

        // HasArrow is true when the operator contains '>' or ends in 'o' or 'x'. So "--o" and
        // "<-->" give true, while "---" and "<---" give false. Dashed and thick come from '.' and
        // '=' in the operator.
        statement = new EdgeStatement(
            match.Groups["left"].Value.Trim(),
            match.Groups["right"].Value.Trim(),
            CleanLabel(labelText),
            operatorText.Contains('>') || operatorText.EndsWith("o", StringComparison.Ordinal) || operatorText.EndsWith("x", StringComparison.Ordinal),
            operatorText.Contains('.'),
            operatorText.Contains('='));
        return true;
    }

    /// <summary>
    /// Example: "B{Decision}" gives id "B", shape Diamond and label "Decision" with
    /// HasExplicitLabel true. "C:::hot" gives id "C", class "hot" and a Rectangle with no explicit
    /// label. An empty bracket label falls back to the id.
    /// </summary>
    private static bool TryParseNodeReference(string rawSpec, out NodeReference reference)
    {
        reference = default!;
        var spec = CleanNodeSpec(rawSpec, out var className);
        if (spec.Length == 0)
            return false;

        var shapeStart = FindShapeStart(spec);
        if (shapeStart < 0)
        {
            var plainId = CleanId(spec);
            if (!IsValidId(plainId))
                return false;
            reference = new NodeReference(plainId, plainId, FlowchartNodeShape.Rectangle, false, className);
            return true;
        }

        var id = CleanId(spec[..shapeStart]);
        if (!IsValidId(id))
            return false;
        if (!TryParseShape(spec[shapeStart..].Trim(), out var shape, out var label))
            return false;
        reference = new NodeReference(id, string.IsNullOrWhiteSpace(label) ? id : label, shape, true, className);
        return true;
    }

    /// <summary>
    /// Only the first ":::" counts, and everything after it becomes the class name.
    /// </summary>
    private static string CleanNodeSpec(string rawSpec, out string? className)
    {
        className = null;
        var spec = rawSpec.Trim().Trim(';').Trim();
        var classMarker = spec.IndexOf(":::", StringComparison.Ordinal);
        if (classMarker >= 0)
        {
            className = CleanId(spec[(classMarker + 3)..]);
            spec = spec[..classMarker].Trim();
        }

        return spec;
    }

    /// <summary>
    /// Returns the earliest of the four opening characters, so in "A&gt;x]" the '&gt;' starts an
    /// asymmetric shape.
    /// </summary>
    private static int FindShapeStart(string spec)
    {
        var starts = new[] { '[', '(', '{', '>' }
            .Select(ch => spec.IndexOf(ch))
            .Where(index => index >= 0)
            .ToArray();
        return starts.Length == 0 ? -1 : starts.Min();
    }

    /// <summary>
    /// Longer delimiters are tried before their one-character prefixes. Otherwise "[(db)]" would
    /// match "[" and "]" first and become a Rectangle labelled "(db)". The order of the four slash
    /// variants still maps each of them to Parallelogram.
    /// </summary>
    private static bool TryParseShape(string shapeSpec, out FlowchartNodeShape shape, out string label)
    {
        shape = FlowchartNodeShape.Rectangle;
        label = string.Empty;

        if (TryExtract(shapeSpec, "[(", ")]", out label))
        {
            shape = FlowchartNodeShape.Database;
            return true;
        }

        if (TryExtract(shapeSpec, "[[", "]]", out label))
        {
            shape = FlowchartNodeShape.Subroutine;
            return true;
        }

        if (TryExtract(shapeSpec, "((", "))", out label))
        {
            shape = FlowchartNodeShape.Circle;
            return true;
        }

        if (TryExtract(shapeSpec, "{{", "}}", out label))
        {
            shape = FlowchartNodeShape.Hexagon;
            return true;
        }

        if (TryExtract(shapeSpec, "[/", "/]", out label)
            || TryExtract(shapeSpec, "[\\", "\\]", out label)
            || TryExtract(shapeSpec, "[/", "\\]", out label)
            || TryExtract(shapeSpec, "[\\", "/]", out label))
        {
            shape = FlowchartNodeShape.Parallelogram;
            return true;
        }

        if (TryExtract(shapeSpec, "[", "]", out label))
        {
            shape = FlowchartNodeShape.Rectangle;
            return true;
        }

        if (TryExtract(shapeSpec, "(", ")", out label))
        {
            shape = FlowchartNodeShape.Rounded;
            return true;
        }

        if (TryExtract(shapeSpec, "{", "}", out label))
        {
            shape = FlowchartNodeShape.Diamond;
            return true;
        }

        if (TryExtract(shapeSpec, ">", "]", out label))
        {
            shape = FlowchartNodeShape.Parallelogram;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Takes the text up to the first close sequence after the opening one. Anything after that
    /// close sequence is ignored, so "[a]b" yields label "a".
    /// </summary>
    private static bool TryExtract(string value, string open, string close, out string content)
    {
        content = string.Empty;
        if (!value.StartsWith(open, StringComparison.Ordinal))
            return false;

        var end = value.IndexOf(close, open.Length, StringComparison.Ordinal);
        if (end < 0)
            return false;

        content = CleanLabel(value[open.Length..end]);
        return true;
    }

    private static IEnumerable<string> SplitNodeList(string value)
    {
        return SplitOutsideLabels(value, '&')
            .Select(item => item.Trim())
            .Where(item => item.Length > 0);
    }

    /// <summary>
    /// Splits on the separator only outside quotes and all bracket kinds, so "A[x;y];B" yields
    /// "A[x;y]" and "B". A backslash before a quote keeps the quote from toggling. Closing brackets
    /// without openers clamp depth at zero.
    /// </summary>
    private static IEnumerable<string> SplitOutsideLabels(string value, char separator)
    {
        var start = 0;
        var depth = 0;
        var inQuote = false;
        for (var i = 0; i < value.Length; i++)
        {
            var ch = value[i];
            if (ch == '"' && (i == 0 || value[i - 1] != '\\'))
                inQuote = !inQuote;

            if (!inQuote)
            {
                if (ch is '(' or '[' or '{')
                    depth++;
                else if (ch is ')' or ']' or '}')
                    depth = Math.Max(0, depth - 1);
                else if (ch == separator && depth == 0)
                {
                    yield return value[start..i];
                    start = i + 1;
                }
            }
        }

        // The remainder is always yielded, so empty input gives one empty item. Callers trim and
        // drop empties.
        yield return value[start..];
    }

    private static string CleanId(string value)
    {
        return value.Trim().Trim('"', '\'').Trim();
    }

    /// <summary>
    /// Rejecting "--", "==" and "-." is what lets AddEdges tell an unparsed edge operator from a
    /// node id when detecting chains.
    /// </summary>
    private static bool IsValidId(string value)
    {
        if (value.Length == 0 || value.IndexOfAny(InvalidIdChars) >= 0)
            return false;
        return !value.Contains("--", StringComparison.Ordinal)
               && !value.Contains("==", StringComparison.Ordinal)
               && !value.Contains("-.", StringComparison.Ordinal)
               && !value.StartsWith("class ", StringComparison.OrdinalIgnoreCase)
               && !value.StartsWith("style ", StringComparison.OrdinalIgnoreCase)
               && !value.StartsWith("subgraph ", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Keeps letters, digits and "_-.$", turns whitespace into '_', drops everything else and trims
    /// outer underscores. "Data Flow (v2)" becomes "Data_Flow_v2".
    /// </summary>
    private static string CleanSubgraphId(string value)
    {
        var builder = new StringBuilder();
        foreach (var ch in value)
        {
            if (char.IsLetterOrDigit(ch) || ch is '_' or '-' or '.' or '$')
                builder.Append(ch);
            else if (char.IsWhiteSpace(ch))
                builder.Append('_');
        }

        return builder.ToString().Trim('_');
    }

    /// <summary>
    /// Strips surrounding quotes, and turns the three &lt;br&gt; spellings and the literal
    /// two-character "\n" into real newlines.
    /// </summary>
    private static string CleanLabel(string value)
    {
        return value
            .Trim()
            .Trim('"', '\'')
            .Replace("<br/>", "\n", StringComparison.OrdinalIgnoreCase)
            .Replace("<br>", "\n", StringComparison.OrdinalIgnoreCase)
            .Replace("<br />", "\n", StringComparison.OrdinalIgnoreCase)
            .Replace("\\n", "\n", StringComparison.Ordinal)
            .Trim();
    }

    private static string FirstNonEmpty(params string[] values)
    {
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
    }

    /// <summary>
    /// Returns true for any "style " statement, even a malformed one, so it is consumed and never
    /// read as a node. "style A fill:#f00,stroke:#333" merges both values into A's direct style.
    /// Repeated statements for one id accumulate into the same style.
    /// </summary>
    private static bool TryParseStyleStatement(string statement, IDictionary<string, FlowchartStyle> directStyles)
    {
        if (!statement.StartsWith("style ", StringComparison.OrdinalIgnoreCase))
            return false;

        var body = statement["style ".Length..].Trim();
        var whitespace = body.IndexOfAny([' ', '\t']);
        if (whitespace <= 0)
            return true;

        var id = CleanId(body[..whitespace]);
        var styleText = body[whitespace..].Trim();
        if (id.Length > 0 && styleText.Length > 0)
            GetStyle(directStyles, id).MergeFrom(ParseStyle(styleText));
        return true;
    }

    /// <summary>
    /// Walks backward, so the last copy of each duplicate is kept and earlier ones are removed.
    /// Fields are joined with the unit separator so they cannot run together, and the keys, label
    /// included, compare case-insensitively.
    /// </summary>
    private static void RemoveDuplicateEdges(List<FlowchartEdge> edges)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var i = edges.Count - 1; i >= 0; i--)
        {
            var edge = edges[i];
            var key = string.Join('\u001F', edge.From, edge.To, edge.Label, edge.HasArrow, edge.IsDashed, edge.IsThick);
            if (!seen.Add(key))
                edges.RemoveAt(i);
        }
    }

    /// <summary>
    /// "classDef a,b fill:#fff" merges the same parsed style into both a and b.
    /// </summary>
    private static bool TryParseClassDefStatement(string statement, IDictionary<string, FlowchartStyle> classDefs)
    {
        if (!statement.StartsWith("classDef ", StringComparison.OrdinalIgnoreCase))
            return false;

        var body = statement["classDef ".Length..].Trim();
        var split = body.IndexOfAny([' ', '\t']);
        if (split <= 0)
            return true;

        var names = body[..split]
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(CleanId)
            .Where(name => name.Length > 0)
            .ToList();
        var style = ParseStyle(body[split..].Trim());
        foreach (var name in names)
            GetStyle(classDefs, name).MergeFrom(style);
        return true;
    }

    /// <summary>
    /// Splits at the last whitespace, so "class A, B hot" gives class "hot" and targets "A" and
    /// "B".
    /// </summary>
    private static bool TryParseClassStatement(string statement, IDictionary<string, List<string>> classAssignments)
    {
        if (!statement.StartsWith("class ", StringComparison.OrdinalIgnoreCase))
            return false;

        var body = statement["class ".Length..].Trim();
        var split = body.LastIndexOfAny([' ', '\t']);
        if (split <= 0)
            return true;

        var className = CleanId(body[(split + 1)..]);
        if (className.Length == 0)
            return true;

        foreach (var rawId in body[..split].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            AddClassAssignment(CleanId(rawId), className, classAssignments);
        return true;
    }

    /// <summary>
    /// Example: "fill:#f9f, stroke-width:3px" sets FillColor "#f9f" and StrokeWidth 3. Unknown
    /// keys, parts without a key before ':' and empty values are skipped.
    /// </summary>
    private static FlowchartStyle ParseStyle(string styleText)
    {
        var style = new FlowchartStyle();
        foreach (var part in styleText.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var separator = part.IndexOf(':');
            if (separator <= 0)
                continue;

            var key = part[..separator].Trim().ToLowerInvariant();
            var value = part[(separator + 1)..].Trim().Trim(';');
            if (value.Length == 0)
                continue;

            switch (key)
            {
                case "fill" or "background" or "background-color":
                    style.FillColor = value;
                    break;
                case "stroke" or "border" or "border-color":
                    style.StrokeColor = value;
                    break;
                case "text-color" or "font-color" or "color":
                    style.TextColor = value;
                    break;
                case "border-width" or "stroke-width":
                    style.StrokeWidth = ParsePixels(value);
                    break;
            }
        }

        return style;
    }

    /// <summary>
    /// Drops "px" and parses with the invariant culture, then clamps to 0.5–8. So "12px" gives 8,
    /// "0" gives 0.5 and "thick" gives null.
    /// </summary>
    private static double? ParsePixels(string value)
    {
        return double.TryParse(
            value.Replace("px", string.Empty, StringComparison.OrdinalIgnoreCase).Trim(),
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out var width)
            ? Math.Clamp(width, 0.5, 8)
            : null;
    }

    /// <summary>
    /// Merges in three passes: ":::" classes on nodes, then "class" statements on nodes and
    /// subgraphs, then direct "style" statements. Direct styles are merged last. Class names
    /// without a classDef are ignored.
    /// </summary>
    private static void ApplyStyles(
        IReadOnlyDictionary<string, FlowchartNode> nodes,
        IReadOnlyDictionary<string, FlowchartSubgraph> subgraphs,
        IReadOnlyDictionary<string, FlowchartStyle> classDefs,
        IReadOnlyDictionary<string, FlowchartStyle> directStyles,
        IReadOnlyDictionary<string, List<string>> classAssignments)
    {
        foreach (var node in nodes.Values)
        {
            foreach (var className in node.ClassNames)
            {
                if (classDefs.TryGetValue(className, out var style))
                    node.Style.MergeFrom(style);
            }
        }

        foreach (var (targetId, classNames) in classAssignments)
        {
            foreach (var className in classNames)
            {
                if (!classDefs.TryGetValue(className, out var style))
                    continue;
                if (nodes.TryGetValue(targetId, out var node))
                    node.Style.MergeFrom(style);
                if (subgraphs.TryGetValue(targetId, out var subgraph))
                    subgraph.Style.MergeFrom(style);
            }
        }

        foreach (var (targetId, style) in directStyles)
        {
            if (nodes.TryGetValue(targetId, out var node))
                node.Style.MergeFrom(style);
            if (subgraphs.TryGetValue(targetId, out var subgraph))
                subgraph.Style.MergeFrom(style);
        }
    }

    /// <summary>
    /// Get-or-create, so the caller can merge into the entry returned for the id.
    /// </summary>
    private static FlowchartStyle GetStyle(IDictionary<string, FlowchartStyle> styles, string id)
    {
        if (!styles.TryGetValue(id, out var style))
        {
            style = new FlowchartStyle();
            styles[id] = style;
        }

        return style;
    }

    /// <summary>
    /// Empty ids or class names are ignored, and a class is listed once per target whatever its
    /// case.
    /// </summary>
    private static void AddClassAssignment(string targetId, string className, IDictionary<string, List<string>> assignments)
    {
        if (targetId.Length == 0 || className.Length == 0)
            return;

        if (!assignments.TryGetValue(targetId, out var classes))
        {
            classes = [];
            assignments[targetId] = classes;
        }

        AddClassName(classes, className);
    }

    private static void AddClassName(ICollection<string> classes, string className)
    {
        if (!classes.Contains(className, StringComparer.OrdinalIgnoreCase))
            classes.Add(className);
    }

    /// <summary>
    /// HasExplicitLabel is true only when a bracketed shape was parsed, even when its label equals
    /// the id as in "A[A]".
    /// </summary>
    private sealed record NodeReference(
        string Id,
        string Label,
        FlowchartNodeShape Shape,
        bool HasExplicitLabel,
        string? ClassName);

    /// <summary>
    /// A record struct so that AddEdges can hold a default value when the right side is not a
    /// chain.
    /// </summary>
    private readonly record struct EdgeStatement(
        string Left,
        string Right,
        string Label,
        bool HasArrow,
        bool IsDashed,
        bool IsThick);
}
