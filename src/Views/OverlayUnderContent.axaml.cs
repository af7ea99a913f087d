using Avalonia.Controls;
using Avalonia.Media;

namespace Melvalin.Avalonia.Views;
