/*
 * Names the outline icons; values follow declaration order from zero, so Settings is 0 and Bolt is
 * 43, and inserting a member renumbers every later one.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Controls;

public enum OutlineIconKind
{
    Settings,
    Wallet,
    Clipboard,
    Brain,
    Microphone,
    Palette,
    Chat,
    Sparkles,
    Camera,
    Video,
    Volume,
    Keyboard,
    Lock,
    Send,
    Scroll,
    Book,
    Shield,
    History,
    Close,
    Back,
    ChevronLeft,
    ChevronRight,
    Code,
    Copy,
    Download,
    Play,
    Stop,
    Building,
    Person,
    Logout,
    List,
    PanelCollapse,
    PanelExpand,
    ChevronUp,
    ChevronDown,
    Sparkle,
    Question,
    Prompt,
    Session,
    Headphones,
    Output,
    CodeReview,
    Gap,
    Bolt
}
