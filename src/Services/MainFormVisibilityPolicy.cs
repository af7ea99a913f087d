/*
 * Keeps the main form's question input line visible whenever the answer model selector is shown.
 * Both flags are read from the config store, where a missing key counts as enabled.
 */
namespace Melvalin.Avalonia.Services;

internal static class MainFormVisibilityPolicy
{
    internal const string QuestionInputKey = "ShowQuestionInputLine";
    internal const string AnswerModelSelectorKey = "ShowAnswerModelSelectorOnMainForm";
    internal const string SessionNameButtonKey = "ShowSessionNameButton";
    internal const string QuestionInputRequiredMessage =
        "Строку ввода нельзя скрыть, пока включён выбор модели на главной форме.";

    internal static bool IsAnswerModelSelectorEnabled(JsonConfigStore config)
    {
        return config.GetBool(AnswerModelSelectorKey, true);
    }

    internal static bool IsSessionNameButtonEnabled(JsonConfigStore config)
    {
        return config.GetBool(SessionNameButtonKey, true);
    }

    internal static bool EnsureQuestionInputEnabled(JsonConfigStore config, bool saveWhenChanged)
    {
        // Returns the effective input flag. Only the combination of selector on and input off
        // changes anything: that case writes true for input and returns true, while every other
        // combination returns the stored value untouched.
        var currentQuestionInputEnabled = config.GetBool(QuestionInputKey, true);
        var resolvedQuestionInputEnabled = ResolveQuestionInputEnabled(
            IsAnswerModelSelectorEnabled(config),
            currentQuestionInputEnabled);
        if (resolvedQuestionInputEnabled == currentQuestionInputEnabled)
        {
            return currentQuestionInputEnabled;
        }

        config.SetBool(QuestionInputKey, true);
        // Without saveWhenChanged, the correction exists only in the given store object, and the
        // file stays unchanged until that store is saved.
        if (saveWhenChanged)
        {
            config.Save();
        }

        return true;
    }

    internal static bool ResolveQuestionInputEnabled(
        bool answerModelSelectorEnabled,
        bool questionInputEnabled)
    {
        return answerModelSelectorEnabled || questionInputEnabled;
    }
}
