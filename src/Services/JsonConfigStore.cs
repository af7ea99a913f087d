using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Melvalin.Avalonia.Services;

/// <summary>
/// The user's settings: one JSON object in &lt;app folder&gt;/config/config.json, the file that
/// StartupVisualSettings also reads. Values are read with a default and written back by Save.
/// </summary>
internal sealed class JsonConfigStore
{
    private const string HotkeyActionsKey = "HotkeyActions";

    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    private readonly object _sync = new();
    private readonly JsonObject _root;

    private JsonConfigStore(JsonObject root)
    {
        _root = root;
    }

    public static string ConfigPath => Path.Combine(AppContext.BaseDirectory, "config", "config.json");

    /// <summary>
    /// A missing or unreadable file gives empty settings, so every value takes its default.
    /// </summary>
    public static JsonConfigStore Load()
    {
        try
        {
            if (File.Exists(ConfigPath) && JsonNode.Parse(File.ReadAllText(ConfigPath)) is JsonObject root)
                return new JsonConfigStore(root);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            LogHelper.Log($"[Config] Could not read {ConfigPath}: {ex.Message}", ex);
        }

        return new JsonConfigStore(new JsonObject());
    }

    public void Save()
    {
        string text;
        lock (_sync)
        {
            text = _root.ToJsonString(SerializerOptions);
        }

        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        var temporary = ConfigPath + ".tmp";
        File.WriteAllText(temporary, text);
        File.Move(temporary, ConfigPath, overwrite: true);
    }

    private JsonNode? Get(string key)
    {
        lock (_sync)
        {
            return _root[key]?.DeepClone();
        }
    }

    private void Set(string key, JsonNode? value)
    {
        lock (_sync)
        {
            _root[key] = value;
        }
    }

    public string GetString(string key, string defaultValue = "")
    {
        return Get(key) switch
        {
            JsonValue value when value.TryGetValue(out string? text) => text,
            JsonValue value => value.ToJsonString(),
            _ => defaultValue
        };
    }

    public bool GetBool(string key, bool defaultValue = false)
    {
        return Get(key) switch
        {
            JsonValue value when value.TryGetValue(out bool flag) => flag,
            JsonValue value when value.TryGetValue(out string? text) && bool.TryParse(text, out var parsed) => parsed,
            _ => defaultValue
        };
    }

    public int GetInt(string key, int defaultValue = 0)
    {
        return Get(key) switch
        {
            JsonValue value when value.TryGetValue(out int number) => number,
            JsonValue value when value.TryGetValue(out double real) => (int)Math.Round(real),
            JsonValue value when value.TryGetValue(out string? text) && int.TryParse(text, out var parsed) => parsed,
            _ => defaultValue
        };
    }

    public double GetDouble(string key, double defaultValue = 0)
    {
        return Get(key) switch
        {
            JsonValue value when value.TryGetValue(out double number) => number,
            JsonValue value when value.TryGetValue(out string? text) &&
                                 double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var parsed) => parsed,
            _ => defaultValue
        };
    }

    public void SetString(string key, string? value) => Set(key, value is null ? null : JsonValue.Create(value));

    public void SetBool(string key, bool value) => Set(key, JsonValue.Create(value));

    public void SetInt(string key, int value) => Set(key, JsonValue.Create(value));

    public void SetDouble(string key, double value) => Set(key, JsonValue.Create(value));

    /// <summary>
    /// A missing or malformed list gives an empty one.
    /// </summary>
    public List<T> GetList<T>(string key)
    {
        try
        {
            return Get(key)?.Deserialize<List<T>>(SerializerOptions) ?? new List<T>();
        }
        catch (JsonException)
        {
            return new List<T>();
        }
    }

    public void SetList(string key, object? value) => Set(key, JsonSerializer.SerializeToNode(value, SerializerOptions));

    public string GetRawJson(string key, string defaultValue)
    {
        var node = Get(key);
        return node is null ? defaultValue : node.ToJsonString(SerializerOptions);
    }

    /// <summary>
    /// Stores text that must be valid JSON; otherwise nothing changes and the parser's message is
    /// returned.
    /// </summary>
    public bool TrySetRawJson(string key, string text, out string error)
    {
        try
        {
            Set(key, JsonNode.Parse(text));
            error = string.Empty;
            return true;
        }
        catch (JsonException ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Keeps the backend origin that answered the startup probe, so the next start uses it. Returns
    /// whether the stored value changed.
    /// </summary>
    public bool TrySaveDetectedServer(string? serverUri)
    {
        var origin = serverUri?.Trim().TrimEnd('/');
        if (string.IsNullOrEmpty(origin) ||
            string.Equals(GetString("ApiWithUserData", string.Empty).TrimEnd('/'), origin, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        SetString("ApiWithUserData", origin);
        Save();
        return true;
    }

    /// <summary>
    /// Off until the user turns it on, as the main window's visual settings read it.
    /// </summary>
    public bool GetWindowTakesFocus() => GetBool("WindowTakesFocus", false);

    public bool GetAutoChangeStealthMouseCursor() => GetBool("AutoChangeMouseCursor", false);

    /// <summary>
    /// Frames per second of the cursor mirror, kept within 1..30 as the settings page allows.
    /// </summary>
    public int GetMouseCursorProtectionMirrorFps() => Math.Clamp(GetInt("MouseCursorProtectionMirrorFps", 15), 1, 30);

    public List<HotkeyActionConfig> GetHotkeyActions() => GetList<HotkeyActionConfig>(HotkeyActionsKey);

    public void SetHotkeyActions(IReadOnlyList<HotkeyActionConfig> actions) => SetList(HotkeyActionsKey, actions);
}
