// Stand-in for the CSharpMath.Avalonia controls, which no package registry reachable here serves.
// Melvalin only looks for these controls among rendered markdown to pass on the text colour and size;
// the math itself is drawn by LiveMarkdown.Avalonia.Math.
using Avalonia.Controls;
using Avalonia.Media;

namespace CSharpMath.Avalonia;

public class MathView : Control
{
    public Color TextColor { get; set; }
    public float FontSize { get; set; }
}

public class TextView : Control
{
    public Color TextColor { get; set; }
    public float FontSize { get; set; }
}
