/*
 * Translates interface text using key:value files named after a two-letter language code, found in
 * the first existing data/translations directory. Public calls load the dictionary lazily for the
 * language set in runtime config, in the saved config or by the system culture. If that file
 * yields no entries, it falls back to en, and every load swaps the whole dictionary under a shared
 * lock. Text is translated through {key} placeholders, or by matching a whole Russian literal
 * through a reverse lookup built once from ru.lang. ApplyTranslations walks an Avalonia control
 * tree and rewrites titles, texts, watermarks, contents and headers in place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Melvalin.Avalonia;
using Melvalin.Avalonia.Services;

namespace ChatWindow.Localization;

/// <summary>
/// Загрузка переводов из файлов *.lang и перевод текстов интерфейса.
/// </summary>
public static class TranslationManager
{
    /// <summary>
    /// Guards swapping of the translation dictionary and the one-time build of the reverse lookup;
    /// reading the files in LoadTranslations happens outside it.
    /// </summary>
    private static readonly object SyncRoot = new();
    /// <summary>
    /// Matches a brace-enclosed name with no inner closing brace, such as {Menu.File} or {0}; group
    /// 1 holds the name without braces.
    /// </summary>
    private static readonly Regex PlaceholderRegex = new("\\{([^}]+)\\}", RegexOptions.Compiled);

    /// <summary>
    /// Replaced as a whole on each load, never edited in place; keys compare case-insensitively.
    /// </summary>
    private static Dictionary<string, string> _translations = new(StringComparer.OrdinalIgnoreCase);
    private static string _currentLanguage = "ru";
    /// <summary>
    /// Keys and values of ru.lang, used only to build the reverse map below.
    /// </summary>
    private static Dictionary<string, string>? _referenceTranslations;
    /// <summary>
    /// Reverse map from ru.lang values to their keys, compared ordinally; built once and not
    /// rebuilt when the language changes.
    /// </summary>
    private static Dictionary<string, string>? _referenceValueToKey;
    /// <summary>
    /// The normalized language that was asked for, which differs from _currentLanguage after the en
    /// fallback; reload checks compare against it, so a fallen-back request does not reload on each
    /// call while the loaded dictionary is non-empty.
    /// </summary>
    private static string? _loadedLanguageRequest;

    public static void Initialize(string language)
    {
        // A blank argument defers to the configured or detected language; NormalizeLanguage
        // reduces e.g. "en-US" to "en".
        var requested = NormalizeLanguage(string.IsNullOrWhiteSpace(language) ? GetLanguageToLoad() : language);

        lock (SyncRoot)
        {
            // Skips the reload only when entries are loaded for the same request; an empty
            // dictionary is reloaded on every call.
            if (_translations.Count > 0 &&
                string.Equals(_loadedLanguageRequest, requested, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
        }

        // Loading runs outside the lock, so two threads can both load; the last one to take the
        // lock wins.
        LoadTranslations(requested);
    }

    public static string DetectSystemLanguage()
    {
        // InstalledUICulture is the operating system's install culture, not the current thread's
        // culture.
        var systemLanguage = CultureInfo.InstalledUICulture.TwoLetterISOLanguageName.ToLowerInvariant();
        var available = GetAvailableLanguages();

        // With no .lang files at all, en is returned even though no en file exists.
        if (available.Count == 0)
        {
            return "en";
        }

        // Belarusian, Ukrainian and Kazakh systems get Russian when a ru file exists.
        var russianFamily = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "ru", "be", "uk", "kk" };
        if (russianFamily.Contains(systemLanguage) && available.Contains("ru"))
        {
            return "ru";
        }

        if (available.Contains(systemLanguage))
        {
            return systemLanguage;
        }

        // First() on a HashSet has no defined order, so with neither the system language nor en
        // available the pick is arbitrary.
        return available.Contains("en") ? "en" : available.First();
    }

    public static string GetCurrentLanguage()
    {
        // The load may change _currentLanguage, e.g. to en when the requested file is missing.
        EnsureTranslationsLoaded();
        return _currentLanguage;
    }

    /// <summary>
    /// Unlike GetCurrentLanguage this triggers no load; before anything is loaded it reports the
    /// language that would be requested.
    /// </summary>
    public static string GetCurrentLanguageTag()
        => NormalizeLanguage(_translations.Count > 0 ? _currentLanguage : GetLanguageToLoad());

    /// <summary>
    /// Accepts a bare key or one wrapped as {key}; a miss is logged and the key itself is returned,
    /// so untranslated text shows its key.
    /// </summary>
    public static string GetTranslation(string key)
    {
        if (string.IsNullOrEmpty(key))
        {
            return key;
        }

        EnsureTranslationsLoaded();
        // Trims and strips one pair of outer braces: " {Menu.File} " becomes "Menu.File".
        key = UnwrapKey(key);

        lock (SyncRoot)
        {
            if (_translations.TryGetValue(key, out var value))
            {
                return ClientDomainSettings.ApplyBrand(value);
            }
        }

        LogHelper.Log($"Translation not found for key: {key}. Total loaded translations: {_translations.Count}", null);
        return key;
    }

    public static string GetUiTranslation(string key)
        => ToUiText(GetTranslation(key));

    /// <summary>
    /// The translated string is the format pattern, so a translation with unbalanced braces or more
    /// {n} slots than args throws FormatException.
    /// </summary>
    public static string Format(string key, params object[] args)
        => string.Format(CultureInfo.CurrentCulture, GetTranslation(key), args);

    public static string FormatUi(string key, params object[] args)
        => ToUiText(Format(key, args));

    /// <summary>
    /// Two passes: each {name} whose name is not a plain non-negative integer is replaced by its
    /// translation, and {0}-style slots are kept for a later string.Format, so "{0} {User}" keeps
    /// {0}. Then the whole result is swapped for the current-language value if it equals a known
    /// Russian value.
    /// </summary>
    public static string TranslateText(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        var withKeys = PlaceholderRegex.Replace(text, match =>
        {
            var name = match.Groups[1].Value;
            // Unknown names come back from GetTranslation as the bare name, so "{Missing}" becomes
            // "Missing".
            return IsFormatPlaceholder(name) ? match.Value : GetTranslation(name);
        });

        return TranslateLiteral(withKeys);
    }

    public static string TranslateUiText(string text)
        => ToUiText(TranslateText(text));

    public static void ApplyTranslations(AvaloniaObject root)
    {
        if (root == null)
        {
            return;
        }

        UiSafe.Do(root, () => ApplyTranslationsCore(root), default(DispatcherPriority));
    }

    private static void ApplyTranslationsCore(AvaloniaObject root)
        => ApplyTranslationsCore(root, new HashSet<AvaloniaObject>());

    /// <summary>
    /// Depth-first walk; the visited set keeps an object reachable by two paths, for example as
    /// Content and in Items, from being entered twice.
    /// </summary>
    private static void ApplyTranslationsCore(AvaloniaObject root, HashSet<AvaloniaObject> visited)
    {
        if (!visited.Add(root))
        {
            return;
        }

        TranslateObject(root);

        foreach (var child in EnumerateChildren(root))
        {
            ApplyTranslationsCore(child, visited);
        }
    }

    /// <summary>
    /// Uses two separate switches, so an object is matched against the text-bearing cases and the
    /// content/header cases independently, at most one case in each.
    /// </summary>
    private static void TranslateObject(AvaloniaObject root)
    {
        switch (root)
        {
            case Window window:
                if (!string.IsNullOrEmpty(window.Title))
                {
                    window.Title = TranslateUiText(window.Title);
                }
                break;
            case TextBlock textBlock:
                if (!string.IsNullOrEmpty(textBlock.Text))
                {
                    textBlock.Text = TranslateUiText(textBlock.Text);
                }
                break;
            case TextBox textBox:
                var watermark = textBox.Watermark;
                if (!string.IsNullOrEmpty(watermark))
                {
                    textBox.Watermark = TranslateUiText(watermark);
                }
                break;
        }

        switch (root)
        {
            case Button button:
                button.Content = TranslateContent(button.Content);
                break;
            case Label label:
                label.Content = TranslateContent(label.Content);
                break;
            case Expander expander:
                expander.Header = TranslateContent(expander.Header);
                break;
            case TabItem tabItem:
                tabItem.Header = TranslateContent(tabItem.Header);
                break;
            case MenuItem menuItem:
                menuItem.Header = TranslateContent(menuItem.Header);
                break;
        }
    }

    /// <summary>
    /// Only a non-empty string or a TextBlock with text is translated; null and any other content
    /// are returned unchanged.
    /// </summary>
    private static object? TranslateContent(object? content)
        => content switch
        {
            string text when !string.IsNullOrEmpty(text) => TranslateUiText(text),
            TextBlock textBlock when !string.IsNullOrEmpty(textBlock.Text) => TranslateTextBlock(textBlock),
            _ => content
        };

    /// <summary>
    /// Mutates and returns the same TextBlock instance, so the caller's Content or Header
    /// assignment keeps the same control.
    /// </summary>
    private static TextBlock TranslateTextBlock(TextBlock textBlock)
    {
        textBlock.Text = TranslateUiText(textBlock.Text ?? string.Empty);
        return textBlock;
    }

    /// <summary>
    /// Yields children of Panel, Decorator, ContentControl and ItemsControl in that order; an
    /// object of several of these kinds yields from each, and only Items entries that are
    /// AvaloniaObjects are visited.
    /// </summary>
    private static IEnumerable<AvaloniaObject> EnumerateChildren(AvaloniaObject root)
    {
        if (root is Panel panel)
        {
            foreach (var child in panel.Children.OfType<AvaloniaObject>())
            {
                yield return child;
            }
        }

        if (root is Decorator decorator && decorator.Child is { } decorated)
        {
            yield return decorated;
        }

        if (root is ContentControl contentControl && contentControl.Content is AvaloniaObject content)
        {
            yield return content;
        }

        if (root is ItemsControl itemsControl)
        {
            foreach (var item in itemsControl.Items.OfType<AvaloniaObject>())
            {
                yield return item;
            }
        }
    }

    /// <summary>
    /// Same check as Initialize but always against the configured or detected language, so changing
    /// the configured language causes a reload on the next lookup.
    /// </summary>
    private static void EnsureTranslationsLoaded()
    {
        var requested = NormalizeLanguage(GetLanguageToLoad());

        lock (SyncRoot)
        {
            if (_translations.Count > 0 &&
                string.Equals(_loadedLanguageRequest, requested, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
        }

        LoadTranslations(requested);
    }

    /// <summary>
    /// Publishes the dictionary, the effective language and the normalized request together under
    /// the lock. Example: "de-DE" with no de.lang gives effective "en" but request "de".
    /// </summary>
    private static void LoadTranslations(string language)
    {
        var effective = NormalizeLanguage(language);
        var dictionary = LoadDictionary(effective);

        // An existing but empty or unreadable file is treated like a missing one.
        if (dictionary.Count == 0 && !string.Equals(effective, "en", StringComparison.OrdinalIgnoreCase))
        {
            LogHelper.Log($"Translation file not found for language '{effective}'. Trying to use en.lang as default language.", null);
            effective = "en";
            dictionary = LoadDictionary(effective);
        }

        lock (SyncRoot)
        {
            _translations = dictionary;
            _currentLanguage = effective;
            _loadedLanguageRequest = NormalizeLanguage(language);
        }

        LogHelper.Log($"Loaded translations: {dictionary.Count}. Current language: {_currentLanguage}", null);
    }

    /// <summary>
    /// Each non-comment line is split at its first colon, so "Time:12:30" yields key Time and value
    /// 12:30. Lines without a colon or starting with one are skipped, later duplicates overwrite
    /// earlier ones, and any read error gives an empty dictionary.
    /// </summary>
    private static Dictionary<string, string> LoadDictionary(string language)
    {
        var directory = ResolveTranslationsDirectory();
        if (string.IsNullOrEmpty(directory))
        {
            LogHelper.Log("Translations directory not found. Translations will be unavailable.", null);
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        var path = Path.Combine(directory, NormalizeLanguage(language) + ".lang");
        if (!File.Exists(path))
        {
            LogHelper.Log("Translation file not found: " + path, null);
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        try
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (var rawLine in File.ReadAllLines(path, Encoding.UTF8))
            {
                var line = rawLine.Trim();
                if (string.IsNullOrEmpty(line) || line.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }

                var separator = line.IndexOf(':');
                if (separator <= 0)
                {
                    continue;
                }

                var key = line[..separator].Trim();
                var value = line[(separator + 1)..].Trim();

                if (!string.IsNullOrEmpty(key))
                {
                    result[key] = value;
                }
            }

            return result;
        }
        catch (Exception ex)
        {
            LogHelper.Log($"Error loading translations from {path}: {ex.Message}", ex);
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Languages are the normalized file names, so en-US.lang and en.lang both count as en.
    /// </summary>
    private static HashSet<string> GetAvailableLanguages()
    {
        var directory = ResolveTranslationsDirectory();
        if (string.IsNullOrEmpty(directory))
        {
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        return Directory.GetFiles(directory, "*.lang")
            .Select(Path.GetFileNameWithoutExtension)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => NormalizeLanguage(name!))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    private static string? ResolveTranslationsDirectory()
    {
        foreach (var candidate in CandidateTranslationDirectories())
        {
            if (Directory.Exists(candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// Produced lazily in order: beside the executable, under the working directory, then the
    /// executable's directory and each of its parents up to the root.
    /// </summary>
    private static IEnumerable<string> CandidateTranslationDirectories()
    {
        yield return Path.Combine(AppContext.BaseDirectory, "data", "translations");
        yield return Path.Combine(Directory.GetCurrentDirectory(), "data", "translations");

        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (directory != null)
        {
            yield return Path.Combine(directory.FullName, "data", "translations");
            directory = directory.Parent;
        }
    }

    /// <summary>
    /// Precedence: runtime config language, then the saved Language setting, then system detection;
    /// the result is not normalized here.
    /// </summary>
    private static string GetLanguageToLoad()
    {
        var language = AppState.RuntimeConfig?.Language;

        if (string.IsNullOrWhiteSpace(language))
        {
            language = AppState.Config.GetString("Language", string.Empty);
        }

        return !string.IsNullOrWhiteSpace(language) ? language : DetectSystemLanguage();
    }

    /// <summary>
    /// Only text equal to a whole ru.lang value is translated; a Russian value embedded in longer
    /// text is left alone.
    /// </summary>
    private static string TranslateLiteral(string text)
    {
        EnsureReferenceLookup();

        if (_referenceValueToKey == null)
        {
            return text;
        }

        // Tried in order: the exact text, then the form with line breaks escaped as "\n", then the
        // trimmed text. The files hold values trimmed, so the text's own leading and trailing white
        // space (the space after a prefix such as "Заполните: ") is put back around the translation.
        if (_referenceValueToKey.TryGetValue(text, out var key) ||
            _referenceValueToKey.TryGetValue(NormalizeForLookup(text), out key) ||
            _referenceValueToKey.TryGetValue(text.Trim(), out key))
        {
            // Prefix length is Length minus TrimStart().Length: for "  Hi " that is 5 - 3 = 2,
            // giving "  ", and TrimEnd().Length 4 gives the suffix " ".
            return text[..(text.Length - text.TrimStart().Length)] + GetTranslation(key) + text[text.TrimEnd().Length..];
        }

        return text;
    }

    /// <summary>
    /// Built from ru.lang regardless of the current language, so only Russian literals are
    /// recognized; the unlocked null test skips the lock once the map exists.
    /// </summary>
    private static void EnsureReferenceLookup()
    {
        if (_referenceValueToKey != null)
        {
            return;
        }

        lock (SyncRoot)
        {
            if (_referenceValueToKey != null)
            {
                return;
            }

            _referenceTranslations = LoadDictionary("ru");
            _referenceValueToKey = new Dictionary<string, string>(StringComparer.Ordinal);

            foreach (var pair in _referenceTranslations)
            {
                // Each value is registered as stored, with \n expanded by ToUiText, and with real
                // line breaks escaped, so text in any of these forms finds its key; TryAdd keeps
                // the first key when two keys share a value.
                AddReferenceValue(pair.Value, pair.Key);
                AddReferenceValue(ToUiText(pair.Value), pair.Key);
                AddReferenceValue(NormalizeForLookup(pair.Value), pair.Key);
            }
        }
    }

    private static void AddReferenceValue(string value, string key)
    {
        if (string.IsNullOrEmpty(value) || _referenceValueToKey == null)
        {
            return;
        }

        _referenceValueToKey.TryAdd(value, key);
    }

    /// <summary>
    /// Turns every CRLF, CR or LF into the two characters backslash-n, the form ToUiText expands
    /// back, then trims.
    /// </summary>
    private static string NormalizeForLookup(string text)
        => text.Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace("\r", "\n", StringComparison.Ordinal)
            .Replace("\n", "\\n", StringComparison.Ordinal)
            .Trim();

    /// <summary>
    /// Expands each escaped \n sequence into Environment.NewLine before ApplyBrand.
    /// </summary>
    private static string ToUiText(string text)
        => ClientDomainSettings.ApplyBrand(string.IsNullOrEmpty(text)
            ? text
            : text.Replace("\\n", Environment.NewLine, StringComparison.Ordinal));

    /// <summary>
    /// Blank means ru; otherwise the part before the first '-' or '_' is lowercased: "pt_BR" gives
    /// "pt" and "EN" gives "en". A separator at index 0 keeps the whole string.
    /// </summary>
    private static string NormalizeLanguage(string language)
    {
        if (string.IsNullOrWhiteSpace(language))
        {
            return "ru";
        }

        var trimmed = language.Trim();
        var separator = trimmed.IndexOfAny(new[] { '-', '_' });
        return (separator > 0 ? trimmed[..separator] : trimmed).ToLowerInvariant();
    }

    /// <summary>
    /// Strips braces only when the trimmed key is longer than two characters and braced at both
    /// ends; "{}" stays as is.
    /// </summary>
    private static string UnwrapKey(string key)
    {
        key = key.Trim();

        if (!key.StartsWith("{", StringComparison.Ordinal) ||
            !key.EndsWith("}", StringComparison.Ordinal) ||
            key.Length <= 2)
        {
            return key;
        }

        return key[1..^1];
    }

    /// <summary>
    /// NumberStyles.None allows digits only, so {0} and {12} count as format slots, while {-1},
    /// {0:N2} and numbers beyond int range do not.
    /// </summary>
    private static bool IsFormatPlaceholder(string value)
        => int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out _);
}
