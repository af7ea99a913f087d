using System.Text;
using System.Text.Json;

namespace Melvalin.Avalonia.Services;

/// <summary>
/// Hotkey action IDs carry the model, and optionally an effort, as base64url text, so any
/// characters in a model name survive inside the ID.
/// </summary>
internal static class AiModelHotkeyActions
{
    public const string ActionIdPrefix = "SelectAiModel:";
    public const string ActionIdWithEffortPrefix = "SelectAiModelEffort:";

    public const string Category = "Модели ИИ";

    public static string CreateActionId(string aiModel)
    {
        return CreateActionId(aiModel, string.Empty);
    }

    /// <summary>
    /// A blank effort gives the short form, for example "gpt" becomes "SelectAiModel:Z3B0"; a
    /// non-blank effort puts both values into a JSON payload under the effort prefix. A blank model
    /// throws.
    /// </summary>
    public static string CreateActionId(string aiModel, string aiModelEffort)
    {
        string normalizedModel = NormalizeModelName(aiModel);
        if (string.IsNullOrWhiteSpace(normalizedModel))
        {
            throw new ArgumentException("AI model name cannot be empty.", nameof(aiModel));
        }

        string normalizedEffort = NormalizeEffort(aiModelEffort);
        if (!string.IsNullOrWhiteSpace(normalizedEffort))
        {
            string payload = JsonSerializer.Serialize(
                new ActionPayload(normalizedModel, normalizedEffort));
            return ActionIdWithEffortPrefix + EncodeText(payload);
        }

        return ActionIdPrefix + EncodeModelName(normalizedModel);
    }

    public static bool IsActionId(string actionId)
    {
        // Only the prefix is matched case-insensitively; the base64url text after it is
        // case-sensitive.
        return !string.IsNullOrWhiteSpace(actionId) &&
               (actionId.StartsWith(ActionIdPrefix, StringComparison.OrdinalIgnoreCase) ||
                actionId.StartsWith(ActionIdWithEffortPrefix, StringComparison.OrdinalIgnoreCase));
    }

    public static bool TryGetModel(string actionId, out string aiModel)
    {
        if (TryGetSelection(actionId, out AiModelHotkeySelection selection))
        {
            aiModel = selection.AiModel;
            return true;
        }

        aiModel = string.Empty;
        return false;
    }

    public static bool TryGetSelection(string actionId, out AiModelHotkeySelection selection)
    {
        if (!IsActionId(actionId))
        {
            selection = default;
            return false;
        }

        if (actionId.StartsWith(ActionIdWithEffortPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return TryGetSelectionWithEffort(actionId, out selection);
        }

        string encodedModel = actionId[ActionIdPrefix.Length..];
        if (string.IsNullOrWhiteSpace(encodedModel))
        {
            selection = default;
            return false;
        }

        try
        {
            // Every decode failure returns false instead of throwing, so a stored ID that does not
            // decode is simply not recognized.
            byte[] bytes = Convert.FromBase64String(FromBase64Url(encodedModel));
            string aiModel = NormalizeModelName(Encoding.UTF8.GetString(bytes));
            if (string.IsNullOrWhiteSpace(aiModel))
            {
                selection = default;
                return false;
            }

            selection = new AiModelHotkeySelection(aiModel, string.Empty);
            return true;
        }
        catch (FormatException)
        {
            selection = default;
            return false;
        }
        catch (ArgumentException)
        {
            selection = default;
            return false;
        }
    }

    /// <summary>
    /// Example: "gpt" with effort "high" gives "Выбрать модель ИИ: gpt / high"; a blank effort adds
    /// no suffix.
    /// </summary>
    public static string CreateDisplayName(string aiModel, string aiModelEffort = "")
    {
        string normalizedEffort = NormalizeEffort(aiModelEffort);
        string effortSuffix = string.IsNullOrWhiteSpace(normalizedEffort)
            ? string.Empty
            : " / " + normalizedEffort;

        return "Выбрать модель ИИ: " + NormalizeModelName(aiModel) + effortSuffix;
    }

    private static string NormalizeModelName(string aiModel)
    {
        return (aiModel ?? string.Empty).Trim();
    }

    private static string NormalizeEffort(string effort)
    {
        return (effort ?? string.Empty).Trim();
    }

    private static string EncodeModelName(string aiModel)
    {
        return EncodeText(aiModel);
    }

    private static string EncodeText(string text)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        // Converts to base64url: trailing '=' is dropped and '+' and '/' become '-' and '_'.
        // FromBase64Url reverses this.
        return Convert.ToBase64String(bytes)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    private static string FromBase64Url(string encoded)
    {
        string base64 = encoded.Replace('-', '+').Replace('_', '/');
        // Restores the dropped padding: a length of 6 gets two '='. A length with remainder 1 is
        // never valid base64 and later fails with FormatException.
        int padding = base64.Length % 4;
        if (padding != 0)
        {
            base64 = base64.PadRight(base64.Length + (4 - padding), '=');
        }

        return base64;
    }

    private static bool TryGetSelectionWithEffort(string actionId, out AiModelHotkeySelection selection)
    {
        selection = default;

        string encodedPayload = actionId[ActionIdWithEffortPrefix.Length..];
        if (string.IsNullOrWhiteSpace(encodedPayload))
        {
            return false;
        }

        try
        {
            byte[] bytes = Convert.FromBase64String(FromBase64Url(encodedPayload));
            // The payload uses default options, so its JSON names are "AiModel" and
            // "AiModelEffort" and are matched case-sensitively. Renaming the record's members
            // stops IDs created earlier from decoding.
            ActionPayload? payload = JsonSerializer.Deserialize<ActionPayload>(
                Encoding.UTF8.GetString(bytes));
            // A JSON null payload or a missing AiModel normalizes to empty and is rejected.
            string aiModel = NormalizeModelName(payload?.AiModel);
            if (string.IsNullOrWhiteSpace(aiModel))
            {
                return false;
            }

            selection = new AiModelHotkeySelection(aiModel, NormalizeEffort(payload?.AiModelEffort));
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
        catch (FormatException)
        {
            return false;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    private sealed record ActionPayload(string AiModel, string AiModelEffort);
}

internal readonly record struct AiModelHotkeySelection(
    string AiModel,
    string AiModelEffort);
