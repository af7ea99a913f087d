/*
 * Holds the settings window's config store and its save callbacks, each returning error text or
 * null.
 */
using System;
using System.Collections.Generic;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Views;

/// <summary>Окно настроек приложения.</summary>
public partial class SettingsWindow : ProtectedWindow
{
    private readonly JsonConfigStore _config;
    private readonly List<Func<string?>> _saveActions = new();
}
