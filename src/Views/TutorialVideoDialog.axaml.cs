using Avalonia.Controls;
using Avalonia.Input;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Views;
