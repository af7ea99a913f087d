/*
 * A startup control lets the user choose a speech-to-text model and, for the recording
 * multi-language model, a segmentation mode with its period or silence value. The constructor sets
 * the localized labels, then loads saved config values through the Normalize helpers into the
 * combo boxes and text boxes. Only after that does the _initialized flag let selection changes
 * refresh the hints and panel visibility. Callers use SaveSelectedSettings to write the current
 * choices back to AppState.Config, with the numbers clamped into their allowed ranges.
 */
using System;
using System.Globalization;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using ChatWindow.Localization;
using Melvalin.Avalonia.Models;

namespace Melvalin.Avalonia.Controls;

public partial class StartupSttModelSelector : UserControl
{
    private const string MultiLangStreamModel = "MULTI_LANG_STREAM";
    private const string MultiLangRecordModel = "MULTI_LANG";
    private const string RuModel = "RU";
    private const string ModeByPeriod = "BY_PERIOD";
    private const string ModeBySilence = "BY_SILENCE";
    private const string ModeManual = "MANUAL";

    /// <summary>
    /// Stays false until InitializeControls has filled both combo boxes, so any selection-change
    /// handler raised while ItemsSource and SelectedItem are being assigned returns early from
    /// UpdateVisibility instead of reading a half-filled form.
    /// </summary>
    private bool _initialized;

    public StartupSttModelSelector()
    {
        InitializeComponent();
        ApplyTexts();
        InitializeControls();
        // Raises a typed silence value below 500 as soon as the field loses focus, not only on
        // save.
        SilenceTextBox.LostFocus += (_, _) => ClampSilenceTextBox();
    }

    private void ApplyTexts()
    {
        UiSafe.Do(this, () =>
        {
            TitleText.Text = TranslationManager.GetUiTranslation("stt_settings_title");
            MessageText.Text = TranslationManager.GetUiTranslation("startup_stt_tutorial_message");
            ModelLabelText.Text = TranslationManager.GetUiTranslation("stt_model_label");
            ModeLabelText.Text = TranslationManager.GetUiTranslation("stt_mode_label");
            PeriodLabelText.Text = TranslationManager.GetUiTranslation("stt_period_label");
            PeriodHintText.Text = TranslationManager.GetUiTranslation("stt_period_hint");
            SilenceLabelText.Text = TranslationManager.GetUiTranslation("stt_silence_label");
            SilenceHintText.Text = TranslationManager.GetUiTranslation("stt_silence_hint");
        });
    }

    private void InitializeControls()
    {
        // The RU model is offered only when the current UI language tag is "ru", in any letter
        // case.
        var includeRuModel = string.Equals(TranslationManager.GetCurrentLanguageTag(), "ru", StringComparison.OrdinalIgnoreCase);
        var modelOptions = SttModelOptions(includeRuModel);
        var modeOptions = SttModeOptions();
        var selectedModel = NormalizeModel(AppState.Config.GetString("SttModel", MultiLangStreamModel));
        // A saved RU model is replaced by the streaming model when RU is not offered, or when the
        // FirstStart flag is set.
        if (!includeRuModel
            || AppState.Config.GetBool("FirstStart", false))
        {
            if (string.Equals(selectedModel, RuModel, StringComparison.OrdinalIgnoreCase))
                selectedModel = MultiLangStreamModel;
        }

        var selectedMode = NormalizeMode(AppState.Config.GetString("MULTILANG_MODEL_MODE", ModeByPeriod));
        // Out-of-range stored values fall back to defaults, e.g. a period of 45 becomes 12 and a
        // silence of 300 becomes 500.
        var period = NormalizeSttPeriod(AppState.Config.GetInt("MULTILANG_MODEL_PERIOD_SEC", 12));
        var silence = NormalizeSttSilence(AppState.Config.GetInt("MULTILANG_MODEL_SILENCE_MSEC", 600));

        UiSafe.Do(this, () =>
        {
            ModelComboBox.ItemsSource = modelOptions;
            ModelComboBox.SelectedItem = FindOption(modelOptions, selectedModel);
            ModeComboBox.ItemsSource = modeOptions;
            ModeComboBox.SelectedItem = FindOption(modeOptions, selectedMode);
            PeriodTextBox.Text = period.ToString(CultureInfo.InvariantCulture);
            SilenceTextBox.Text = silence.ToString(CultureInfo.InvariantCulture);
        });
        _initialized = true;
        UpdateVisibility();
    }

    private void ModelComboBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        UpdateVisibility();
    }

    private void ModeComboBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        UpdateVisibility();
    }

    private void UpdateVisibility()
    {
        if (!_initialized)
            return;

        UiSafe.Do(this, () =>
        {
            // With no selection, the values fall back to the streaming model and the by-period
            // mode.
            var modelValue = (ModelComboBox.SelectedItem as SelectionOption)?.Value ?? MultiLangStreamModel;
            var modeValue = (ModeComboBox.SelectedItem as SelectionOption)?.Value ?? ModeByPeriod;
            var isMultiLang = string.Equals(modelValue, MultiLangRecordModel, StringComparison.OrdinalIgnoreCase);
            var isByPeriod = string.Equals(modeValue, ModeByPeriod, StringComparison.OrdinalIgnoreCase);
            var isBySilence = string.Equals(modeValue, ModeBySilence, StringComparison.OrdinalIgnoreCase);

            // These switch arms compare case-sensitively, unlike the checks above; option values
            // are the uppercase constants, so they match.
            DescriptionText.Text = modelValue switch
            {
                MultiLangRecordModel => TranslationManager.GetUiTranslation("stt_multilang_record_hint"),
                RuModel => TranslationManager.GetUiTranslation("stt_ru_hint"),
                _ => TranslationManager.GetUiTranslation("stt_multilang_stream_hint")
            };
            // The period and silence panels appear only for the recording model; manual mode shows
            // neither panel.
            RecordingOptionsPanel.IsVisible = isMultiLang;
            PeriodPanel.IsVisible = isMultiLang && isByPeriod;
            SilencePanel.IsVisible = isMultiLang && isBySilence;
            ModeHintText.Text = isMultiLang
                ? modeValue switch
                {
                    ModeByPeriod => TranslationManager.GetUiTranslation("stt_hint_by_period"),
                    ModeBySilence => TranslationManager.GetUiTranslation("stt_hint_by_silence"),
                    _ => TranslationManager.GetUiTranslation("stt_hint_manual")
                }
                : "";
        });
    }

    internal void SaveSelectedSettings()
    {
        var model = (ModelComboBox.SelectedItem as SelectionOption)?.Value ?? MultiLangStreamModel;
        AppState.Config.SetString("SttModel", NormalizeModel(model));

        // The mode is stored only for the recording model, and any other model leaves the saved
        // mode untouched.
        if (string.Equals(model, MultiLangRecordModel, StringComparison.OrdinalIgnoreCase))
        {
            AppState.Config.SetString("MULTILANG_MODEL_MODE", (ModeComboBox.SelectedItem as SelectionOption)?.Value ?? ModeByPeriod);
        }

        // Period and silence are always saved. Text that is empty or does not parse keeps the
        // stored value. Typed values are clamped: period 45 becomes 30 and 5 becomes 10, and
        // silence 200 becomes 500.
        var period = ParseInt(PeriodTextBox.Text, AppState.Config.GetInt("MULTILANG_MODEL_PERIOD_SEC", 12));
        AppState.Config.SetInt("MULTILANG_MODEL_PERIOD_SEC", Math.Clamp(period, 10, 30));
        var silence = ParseInt(SilenceTextBox.Text, AppState.Config.GetInt("MULTILANG_MODEL_SILENCE_MSEC", 600));
        AppState.Config.SetInt("MULTILANG_MODEL_SILENCE_MSEC", Math.Max(500, silence));
    }

    private void DigitsOnlyTextInput(object? sender, TextInputEventArgs e)
    {
        // Marking the input handled drops any text chunk containing a non-digit, so signs and
        // separators cannot be typed.
        e.Handled = string.IsNullOrEmpty(e.Text) || e.Text.Any(ch => !char.IsDigit(ch));
    }

    /// <summary>
    /// Resets any value typed below 500 to "500" when the field loses focus and moves the caret to
    /// the end. Text that does not parse, including empty, is left alone so the field can be cleared
    /// and retyped.
    /// </summary>
    private void ClampSilenceTextBox()
    {
        if (SilenceTextBox is null
            || !int.TryParse(SilenceTextBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            || value >= 500)
        {
            return;
        }

        UiSafe.Do(SilenceTextBox, () =>
        {
            SilenceTextBox.Text = "500";
            // Moves the caret to the end of the replaced text.
            SilenceTextBox.CaretIndex = SilenceTextBox.Text.Length;
        });
    }

    private static SelectionOption[] SttModelOptions(bool includeRuModel)
    {
        SelectionOption[] options =
        [
            new(MultiLangStreamModel, TranslationManager.GetUiTranslation("stt_model_multilang_stream")),
            new(MultiLangRecordModel, TranslationManager.GetUiTranslation("stt_model_multilang"))
        ];
        // RU is appended as the third entry, so options[0] stays the streaming model, which is the
        // fallback FindOption uses.
        return includeRuModel
            ? [.. options, new SelectionOption(RuModel, TranslationManager.GetUiTranslation("stt_model_ru"))]
            : options;
    }

    private static SelectionOption[] SttModeOptions()
    {
        // The order here sets the display order only. Unknown modes never reach FindOption's
        // first-item fallback, because NormalizeMode maps them to BY_PERIOD first.
        return
        [
            new(ModeBySilence, TranslationManager.GetUiTranslation("stt_mode_by_silence")),
            new(ModeManual, TranslationManager.GetUiTranslation("stt_mode_manual")),
            new(ModeByPeriod, TranslationManager.GetUiTranslation("stt_mode_by_period"))
        ];
    }

    private static SelectionOption FindOption(SelectionOption[] options, string value)
    {
        // Returns the first option when no value matches case-insensitively. This relies on the
        // array being non-empty.
        return options.FirstOrDefault(x => string.Equals(x.Value, value, StringComparison.OrdinalIgnoreCase)) ?? options[0];
    }

    private static string NormalizeModel(string value)
    {
        // Matches SttModel member names case-insensitively and returns the member's own spelling.
        // Numeric strings also parse, as Enum.TryParse accepts them. Any other text becomes the
        // streaming model.
        return Enum.TryParse<SttModel>(value, true, out var model)
            ? model.ToString()
            : MultiLangStreamModel;
    }

    private static string NormalizeMode(string value)
    {
        // Returns BY_SILENCE or MANUAL in upper case, e.g. "by_silence" becomes "BY_SILENCE".
        // Everything else becomes BY_PERIOD.
        return string.Equals(value, ModeBySilence, StringComparison.OrdinalIgnoreCase)
               || string.Equals(value, ModeManual, StringComparison.OrdinalIgnoreCase)
            ? value.ToUpperInvariant()
            : ModeByPeriod;
    }

    private static int NormalizeSttPeriod(int value)
    {
        // Loading resets an out-of-range period to 12, whereas saving clamps it into 10 to 30.
        return value is >= 10 and <= 30 ? value : 12;
    }

    private static int NormalizeSttSilence(int value)
    {
        // Non-positive values become 600, then the floor of 500 applies: 0 gives 600, 300 gives
        // 500, and 800 stays 800.
        return Math.Max(500, value > 0 ? value : 600);
    }

    private static int ParseInt(string? value, int fallback)
    {
        // Uses the invariant culture, so the result does not depend on the user's locale; a
        // leading sign and surrounding whitespace are accepted.
        return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : fallback;
    }

    private sealed record SelectionOption(string Value, string Text)
    {
        /// <summary>
        /// Returning Text means a combo box that shows the record without an item template displays
        /// the localized label.
        /// </summary>
        public override string ToString() => Text;
    }
}
