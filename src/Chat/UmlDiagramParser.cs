/*
 * Turns PlantUML or Mermaid diagram text into a UmlDiagramModel for class, sequence or flowchart
 * diagrams. Parse strips fences and @start/@end wrappers, picks a display language, drops blank
 * and comment lines, and lets DetectKind choose the kind, first from a header line and otherwise
 * from which line patterns match. Class and sequence text is parsed here line by line with the
 * shared regexes and flowcharts go to MermaidFlowchartParser; empty text, an undetected kind, or
 * class and sequence text yielding no elements comes back as UmlDiagramModel.Unsupported. Classes
 * and participants are deduplicated case-insensitively, keeping the first spelling.
 */
using System.Text.RegularExpressions;

namespace Melvalin.Avalonia.Chat
{
    internal static class UmlDiagramParser
    {
        /// <summary>
        /// Matches a PlantUML-style declaration, e.g. abstract class "Order Item" as OI
        /// &lt;&lt;entity&gt;&gt; { gives abstract, kind class, name "Order Item", alias OI,
        /// annotation entity and the open brace; the brace must end the line.
        /// </summary>
        private static readonly Regex ClassDeclarationRegex = new(
            "^(?:(?<abstract>abstract)\\s+)?(?<kind>class|interface|enum)\\s+(?<name>\"[^\"]+\"|[A-Za-z0-9_.$]+)(?:\\s+as\\s+(?<alias>\"[^\"]+\"|[A-Za-z0-9_.$]+))?(?:\\s*<<(?<annotation>[^>]+)>>)?\\s*(?<open>\\{)?$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Matches class Name with an optional &lt;&lt;annotation&gt;&gt; and trailing brace; it is
        /// tried first, so only lines with abstract, interface, enum, quotes or an alias reach
        /// ClassDeclarationRegex.
        /// </summary>
        private static readonly Regex MermaidClassDeclarationRegex = new(
            "^class\\s+(?<name>[A-Za-z0-9_.$]+)(?:\\s*<<(?<annotation>[^>]+)>>)?\\s*(?<open>\\{)?$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Matches Mermaid member lines such as Order : +int id, giving name Order and member +int
        /// id.
        /// </summary>
        private static readonly Regex MermaidMemberRegex = new(
            "^(?<name>[A-Za-z0-9_.$]+)\\s*:\\s*(?<member>.+)$",
            RegexOptions.Compiled);

        /// <summary>
        /// Matches a standalone annotation line such as &lt;&lt;interface&gt;&gt; Shape.
        /// </summary>
        private static readonly Regex MermaidAnnotationRegex = new(
            "^<<(?<annotation>[^>]+)>>\\s+(?<name>[A-Za-z0-9_.$]+)$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Captures the id, quoted or plain, after a participant keyword and an optional label
        /// after as; which part becomes the id is settled in ParseSequenceDiagram.
        /// </summary>
        private static readonly Regex ParticipantRegex = new(
            "^(participant|actor|boundary|control|entity|database|collections|queue)\\s+(?<id>\"[^\"]+\"|[A-Za-z0-9_.$]+)(?:\\s+as\\s+(?<label>.+))?$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// E.g. Alice-&gt;&gt;Bob: hi gives from Alice, arrow -&gt;&gt;, to Bob and text hi; the
        /// colon and text may be absent, giving an empty text.
        /// </summary>
        private static readonly Regex SequenceMessageRegex = new(
            "^(?<from>[A-Za-z0-9_.$]+)\\s*(?<arrow><<--|<<-|-->>|->>|-->|->|--x|-x|--\\)|-\\))\\s*(?<to>[A-Za-z0-9_.$]+)\\s*:?\\s*(?<text>.*)$",
            RegexOptions.Compiled);

        /// <summary>
        /// E.g. Note over A, B: sync gives position over, target A, B and text sync; the target may
        /// list several comma-separated participants.
        /// </summary>
        private static readonly Regex NoteRegex = new(
            "^Note\\s+(?<pos>over|left of|right of)\\s+(?<target>[^:]+)\\s*:\\s*(?<text>.*)$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// TryParseRelation tries these in order and takes the first yielding two names, so
        /// compound arrows precede the bare -- and .. they contain: A &lt;|-- B matches &lt;|--
        /// instead of splitting at --.
        /// </summary>
        private static readonly string[] ClassArrows =
        [
            "<|--", "--|>", "<|..", "..|>", "<--", "-->", "<..", "..>", "*--", "--*", "o--", "--o", "--", ".."
        ];

        /// <summary>
        /// Empty text after normalization is Unsupported without any detection; the filtered lines
        /// are materialized once and shared by detection and parsing.
        /// </summary>
        public static UmlDiagramModel Parse(string text, string language)
        {
            var source = NormalizeSource(text);
            var displayLanguage = NormalizeDisplayLanguage(language, source);
            if (string.IsNullOrWhiteSpace(source))
                return UmlDiagramModel.Unsupported(displayLanguage, source);

            var lines = GetUsefulLines(source).ToList();
            var kind = DetectKind(lines, displayLanguage);
            return kind switch
            {
                UmlDiagramKind.Class => ParseClassDiagram(lines, displayLanguage, source),
                UmlDiagramKind.Sequence => ParseSequenceDiagram(lines, displayLanguage, source),
                UmlDiagramKind.Flowchart => MermaidFlowchartParser.Parse(lines, displayLanguage, source),
                _ => UmlDiagramModel.Unsupported(displayLanguage, source)
            };
        }

        public static string NormalizeDisplayLanguage(string language, string source)
        {
            if (string.Equals(language, "PlantUML", StringComparison.OrdinalIgnoreCase))
                return "PlantUML";
            if (string.Equals(language, "Mermaid", StringComparison.OrdinalIgnoreCase))
                return "Mermaid";
            if (source.Contains("@startuml", StringComparison.OrdinalIgnoreCase))
                return "PlantUML";
            if (MermaidFlowchartParser.HasFlowchartHeader(source))
                return "Mermaid";
            return "UML";
        }

        /// <summary>
        /// The first header line decides outright, in line order; only without any header do the
        /// pattern flags below come into play.
        /// </summary>
        private static UmlDiagramKind DetectKind(IReadOnlyCollection<string> lines, string language)
        {
            foreach (var line in lines)
            {
                if (MermaidFlowchartParser.HasFlowchartHeader(line))
                    return UmlDiagramKind.Flowchart;
                if (line.StartsWith("sequenceDiagram", StringComparison.OrdinalIgnoreCase))
                    return UmlDiagramKind.Sequence;
                if (line.StartsWith("classDiagram", StringComparison.OrdinalIgnoreCase))
                    return UmlDiagramKind.Class;
            }

            // A line counts for class, sequence or both; the Only flags record lines that match
            // just one kind, which is what settles mixed input.
            var hasClassSyntax = false;
            var hasSequenceSyntax = false;
            var hasFlowchartSyntax = false;
            var hasClassOnlySyntax = false;
            var hasSequenceOnlySyntax = false;
            foreach (var line in lines)
            {
                var isClassLine = ClassDeclarationRegex.IsMatch(line)
                    || MermaidClassDeclarationRegex.IsMatch(line)
                    || MermaidMemberRegex.IsMatch(line)
                    || TryParseRelation(line, out _);
                var isSequenceLine = ParticipantRegex.IsMatch(line)
                    || SequenceMessageRegex.IsMatch(line)
                    || NoteRegex.IsMatch(line);

                if (isClassLine)
                {
                    hasClassSyntax = true;
                    if (!isSequenceLine)
                        hasClassOnlySyntax = true;
                }

                if (isSequenceLine)
                {
                    hasSequenceSyntax = true;
                    if (!isClassLine)
                        hasSequenceOnlySyntax = true;
                }

                if (MermaidFlowchartParser.LooksLikeFlowchartLine(line))
                {
                    hasFlowchartSyntax = true;
                }
            }

            // For Mermaid input, any line accepted by LooksLikeFlowchartLine makes it a flowchart
            // as long as no line matched a sequence pattern, even if class patterns matched.
            if (string.Equals(language, "Mermaid", StringComparison.OrdinalIgnoreCase)
                && hasFlowchartSyntax
                && !hasSequenceSyntax)
            {
                return UmlDiagramKind.Flowchart;
            }

            // Lines such as "A --> B" match both message and relation patterns; they decide
            // nothing when unambiguous lines of only one kind are present, and otherwise class
            // syntax takes precedence.
            if (hasSequenceSyntax && !hasClassSyntax)
                return UmlDiagramKind.Sequence;
            // E.g. A->>B: hi is sequence-only and A --> B matches both, so together they give
            // Sequence; add a class Foo line and class syntax wins below.
            if (hasSequenceOnlySyntax && !hasClassOnlySyntax)
                return UmlDiagramKind.Sequence;
            if (hasClassSyntax)
                return UmlDiagramKind.Class;
            return hasSequenceSyntax ? UmlDiagramKind.Sequence : UmlDiagramKind.Unsupported;
        }

        private static UmlDiagramModel ParseClassDiagram(IEnumerable<string> lines, string language, string source)
        {
            var model = new UmlDiagramModel
            {
                Kind = UmlDiagramKind.Class,
                Language = language,
                Source = source
            };

            var nodes = new Dictionary<string, UmlClassNode>(StringComparer.OrdinalIgnoreCase);
            // While a brace body is open, every line goes to that node as a member up to the first
            // }, whose trailing text is dropped; e.g. class A { then +id: int then } yields the
            // member +id: int.
            UmlClassNode? currentNode = null;

            foreach (var rawLine in lines)
            {
                var line = rawLine.Trim();
                if (ShouldSkipStructuralLine(line))
                    continue;

                if (currentNode != null)
                {
                    var closeIndex = line.IndexOf('}');
                    var memberText = closeIndex >= 0 ? line[..closeIndex].Trim() : line;
                    AddMember(currentNode, memberText);
                    if (closeIndex >= 0)
                        currentNode = null;
                    continue;
                }

                // The Mermaid pattern is tried before the general declaration, then annotation,
                // member and relation patterns; lines matching none are ignored.
                var mermaidDeclaration = MermaidClassDeclarationRegex.Match(line);
                if (mermaidDeclaration.Success)
                {
                    var node = GetNode(nodes, CleanName(mermaidDeclaration.Groups["name"].Value));
                    ApplyAnnotation(node, mermaidDeclaration.Groups["annotation"].Value);
                    if (mermaidDeclaration.Groups["open"].Success || line.EndsWith("{", StringComparison.Ordinal))
                        currentNode = node;
                    continue;
                }

                var declaration = ClassDeclarationRegex.Match(line);
                if (declaration.Success)
                {
                    // An alias becomes the node name, so relations written with the alias attach
                    // to the same node.
                    var name = CleanName(declaration.Groups["alias"].Success ? declaration.Groups["alias"].Value : declaration.Groups["name"].Value);
                    var node = GetNode(nodes, name);
                    var kind = declaration.Groups["kind"].Value;
                    // ApplyAnnotation overwrites, so the last non-empty value wins: interface Foo
                    // gives interface, abstract class Shape gives abstract, and an explicit
                    // <<entity>> overrides both.
                    if (!string.Equals(kind, "class", StringComparison.OrdinalIgnoreCase))
                        ApplyAnnotation(node, kind);
                    if (declaration.Groups["abstract"].Success)
                        ApplyAnnotation(node, "abstract");
                    ApplyAnnotation(node, declaration.Groups["annotation"].Value);
                    if (declaration.Groups["open"].Success || line.EndsWith("{", StringComparison.Ordinal))
                        currentNode = node;
                    continue;
                }

                var annotation = MermaidAnnotationRegex.Match(line);
                if (annotation.Success)
                {
                    ApplyAnnotation(GetNode(nodes, CleanName(annotation.Groups["name"].Value)), annotation.Groups["annotation"].Value);
                    continue;
                }

                var mermaidMember = MermaidMemberRegex.Match(line);
                if (mermaidMember.Success)
                {
                    AddMember(GetNode(nodes, CleanName(mermaidMember.Groups["name"].Value)), mermaidMember.Groups["member"].Value);
                    continue;
                }

                // Both endpoints become nodes, so a diagram made only of relations still has
                // classes.
                if (TryParseRelation(line, out var relation))
                {
                    model.Relations.Add(relation);
                    GetNode(nodes, relation.From);
                    GetNode(nodes, relation.To);
                }
            }

            // Classes are sorted by name ignoring case; with none found the result is Unsupported.
            model.Classes.AddRange(nodes.Values.OrderBy(node => node.Name, StringComparer.OrdinalIgnoreCase));
            return model.Classes.Count == 0 ? UmlDiagramModel.Unsupported(language, source) : model;
        }

        private static UmlDiagramModel ParseSequenceDiagram(IEnumerable<string> lines, string language, string source)
        {
            var model = new UmlDiagramModel
            {
                Kind = UmlDiagramKind.Sequence,
                Language = language,
                Source = source
            };

            var participants = new Dictionary<string, UmlParticipant>(StringComparer.OrdinalIgnoreCase);

            foreach (var rawLine in lines)
            {
                var line = rawLine.Trim();
                if (ShouldSkipStructuralLine(line)
                    || line.StartsWith("autonumber", StringComparison.OrdinalIgnoreCase)
                    || line.StartsWith("activate ", StringComparison.OrdinalIgnoreCase)
                    || line.StartsWith("deactivate ", StringComparison.OrdinalIgnoreCase))
                    continue;

                var participant = ParticipantRegex.Match(line);
                if (participant.Success)
                {
                    var rawId = participant.Groups["id"].Value;
                    var rawLabel = participant.Groups["label"].Success ? participant.Groups["label"].Value : string.Empty;
                    // PlantUML's participant "Web Server" as WS puts the label in quotes, so the
                    // alias WS becomes the id and Web Server the label; Mermaid's participant A as
                    // Alice keeps A as id and Alice as label, and without as the id doubles as
                    // label.
                    var quoted = rawId.TrimStart().StartsWith("\"", StringComparison.Ordinal) && !string.IsNullOrWhiteSpace(rawLabel);
                    var id = quoted ? CleanName(rawLabel) : CleanName(rawId);
                    var label = quoted ? CleanLabel(rawId) : string.IsNullOrWhiteSpace(rawLabel) ? id : CleanLabel(rawLabel);
                    // GetParticipant never updates an existing entry, so a participant first seen
                    // in a message keeps its id as label even if declared later.
                    GetParticipant(participants, id, label);
                    continue;
                }

                var note = NoteRegex.Match(line);
                if (note.Success)
                {
                    // Empty entries are dropped; the first and last targets become From and To, so
                    // a single target gives From equal to To, and a note with no usable target
                    // adds nothing.
                    var targets = note.Groups["target"].Value
                        .Split(',')
                        .Select(CleanName)
                        .Where(value => value.Length > 0)
                        .ToList();
                    if (targets.Count > 0)
                    {
                        foreach (var target in targets)
                            GetParticipant(participants, target, target);
                        model.SequenceSteps.Add(new UmlSequenceStep
                        {
                            Kind = UmlSequenceStepKind.Note,
                            From = targets[0],
                            To = targets.Count > 1 ? targets[^1] : targets[0],
                            Text = note.Groups["text"].Value.Trim()
                        });
                    }
                    continue;
                }

                var message = SequenceMessageRegex.Match(line);
                if (message.Success)
                {
                    var from = CleanName(message.Groups["from"].Value);
                    var to = CleanName(message.Groups["to"].Value);
                    var arrow = message.Groups["arrow"].Value.Trim();
                    GetParticipant(participants, from, from);
                    GetParticipant(participants, to, to);
                    // Any arrow containing -- is dashed: A-->>B and A--xB are dashed, A->>B is
                    // solid.
                    model.SequenceSteps.Add(new UmlSequenceStep
                    {
                        Kind = UmlSequenceStepKind.Message,
                        From = from,
                        To = to,
                        Arrow = arrow,
                        Text = message.Groups["text"].Value.Trim(),
                        IsDashed = arrow.Contains("--", StringComparison.Ordinal)
                    });
                }
            }

            model.Participants.AddRange(participants.Values);
            // Participants declared without any message or note still give Unsupported.
            return model.Participants.Count == 0 || model.SequenceSteps.Count == 0
                ? UmlDiagramModel.Unsupported(language, source)
                : model;
        }

        /// <summary>
        /// Accepts any of the three newline forms, trims each line and drops blank lines and lines
        /// starting with %%, ' or //; header lines are kept so DetectKind can see them.
        /// </summary>
        private static IEnumerable<string> GetUsefulLines(string source)
        {
            foreach (var raw in source.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
            {
                var line = raw.Trim();
                if (line.Length == 0
                    || line.StartsWith("%%", StringComparison.Ordinal)
                    || line.StartsWith("'", StringComparison.Ordinal)
                    || line.StartsWith("//", StringComparison.Ordinal))
                    continue;
                yield return line;
            }
        }

        private static string NormalizeSource(string text)
        {
            var lines = text.Replace("\r\n", "\n")
                .Replace('\r', '\n')
                .Trim()
                .Split('\n')
                .Select(line => line.Trim())
                .ToList();

            while (lines.Count > 0 &&
                   (lines[0].StartsWith("@start", StringComparison.OrdinalIgnoreCase)
                    || lines[0].StartsWith("```", StringComparison.Ordinal)
                    || lines[0].StartsWith("~~~", StringComparison.Ordinal)))
                lines.RemoveAt(0);

            while (lines.Count > 0 &&
                   (lines[^1].StartsWith("@end", StringComparison.OrdinalIgnoreCase)
                    || lines[^1].StartsWith("```", StringComparison.Ordinal)
                    || lines[^1].StartsWith("~~~", StringComparison.Ordinal)))
                lines.RemoveAt(lines.Count - 1);

            return string.Join('\n', lines).Trim();
        }

        /// <summary>
        /// Header and directive lines carry no elements and are dropped before parsing; title,
        /// direction and skinparam must be followed by a space to match.
        /// </summary>
        private static bool ShouldSkipStructuralLine(string line)
        {
            return line.StartsWith("@start", StringComparison.OrdinalIgnoreCase)
                || line.StartsWith("@end", StringComparison.OrdinalIgnoreCase)
                || line.StartsWith("classDiagram", StringComparison.OrdinalIgnoreCase)
                || line.StartsWith("sequenceDiagram", StringComparison.OrdinalIgnoreCase)
                || line.StartsWith("direction ", StringComparison.OrdinalIgnoreCase)
                || line.StartsWith("skinparam ", StringComparison.OrdinalIgnoreCase)
                || line.StartsWith("title ", StringComparison.OrdinalIgnoreCase)
                || line.StartsWith("left to right direction", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The dictionary ignores case, so Order and order share a node named after the first
        /// spelling seen.
        /// </summary>
        private static UmlClassNode GetNode(Dictionary<string, UmlClassNode> nodes, string name)
        {
            if (!nodes.TryGetValue(name, out var node))
            {
                node = new UmlClassNode(name);
                nodes[name] = node;
            }
            return node;
        }

        private static UmlParticipant GetParticipant(Dictionary<string, UmlParticipant> participants, string id, string label)
        {
            if (!participants.TryGetValue(id, out var participant))
            {
                participant = new UmlParticipant(id, label);
                participants[id] = participant;
            }
            return participant;
        }

        /// <summary>
        /// Strips angle brackets and spaces from both ends and lowercases, so Interface becomes
        /// interface; blank values leave the existing annotation in place.
        /// </summary>
        private static void ApplyAnnotation(UmlClassNode node, string annotation)
        {
            if (string.IsNullOrWhiteSpace(annotation))
                return;
            node.Annotation = annotation.Trim('<', '>', ' ').ToLowerInvariant();
        }

        /// <summary>
        /// Skips empty text and a lone closing brace.
        /// </summary>
        private static void AddMember(UmlClassNode node, string member)
        {
            var value = member.Trim();
            if (value.Length == 0 || value == "}")
                return;
            node.Members.Add(value);
        }

        /// <summary>
        /// Only the first ordinal occurrence of each arrow is examined, and one at position 0 is
        /// skipped; text after the first colon on the right is the label. Example: Order "1" *--
        /// "many" Item : contains gives From Order, To Item, arrow *--, label contains, solid,
        /// arrow not at start. On failure a default relation comes back with false.
        /// </summary>
        private static bool TryParseRelation(string line, out UmlRelation relation)
        {
            foreach (var arrow in ClassArrows)
            {
                var idx = line.IndexOf(arrow, StringComparison.Ordinal);
                if (idx <= 0)
                    continue;

                var left = line[..idx].Trim();
                var rest = line[(idx + arrow.Length)..].Trim();
                var label = string.Empty;
                var colon = rest.IndexOf(':');
                if (colon >= 0)
                {
                    label = rest[(colon + 1)..].Trim();
                    rest = rest[..colon].Trim();
                }

                var from = ExtractRelationName(left, fromLeft: true);
                var to = ExtractRelationName(rest, fromLeft: false);
                if (from.Length > 0 && to.Length > 0)
                {
                    relation = new UmlRelation
                    {
                        From = from,
                        To = to,
                        Arrow = arrow,
                        Label = label,
                        IsDashed = arrow.Contains("..", StringComparison.Ordinal),
                        ArrowAtStart = arrow.StartsWith("<", StringComparison.Ordinal)
                    };
                    return true;
                }
            }

            relation = new UmlRelation();
            return false;
        }

        /// <summary>
        /// Quoted text such as multiplicities is blanked first; the left side yields its last word
        /// and the right its first. If only quoted text was present, the whole value is cleaned
        /// instead, so "Foo" gives Foo.
        /// </summary>
        private static string ExtractRelationName(string value, bool fromLeft)
        {
            var withoutQuotedLabels = Regex.Replace(value, "\"[^\"]*\"", " ");
            var words = withoutQuotedLabels.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                return CleanName(value);
            return CleanName(fromLeft ? words[^1] : words[0]);
        }

        /// <summary>
        /// Also trims square brackets and parentheses, e.g. [Foo] gives Foo.
        /// </summary>
        private static string CleanName(string value)
        {
            return CleanLabel(value).Trim('[', ']', '(', ')');
        }

        /// <summary>
        /// Trims whitespace, then double quotes, then whitespace again, so a quoted name with
        /// spaces around it loses both.
        /// </summary>
        private static string CleanLabel(string value)
        {
            return value.Trim().Trim('"').Trim();
        }
    }
}
