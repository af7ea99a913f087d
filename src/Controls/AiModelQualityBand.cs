/*
 * Defines a three-level quality band whose members Low, Medium and High take underlying values 0,
 * 1 and 2.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Controls;

internal enum AiModelQualityBand
{
    Low,
    Medium,
    High,
}
