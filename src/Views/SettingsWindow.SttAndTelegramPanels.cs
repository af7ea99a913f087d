/*
 * Builds two sections of the settings window: speech-recognition model settings and Telegram
 * answer forwarding. The STT section shows a model picker, and only for the MULTI_LANG model it
 * shows a mode picker plus period and silence boxes. UpdateSttModelVisibility recomputes what is
 * shown whenever a selection changes, and a closure added to _saveActions writes the chosen values
 * back to _config when settings are saved. The Telegram section reads server state once through
 * InitializeTelegramPanelAsync into _serverTelegram and _serverTelegramApproved.
 * UpdateTelegramControls derives the icon, button and input state from those fields, the typed
 * text and a cooldown counter that a one-second timer counts down, so it only fills the input box
 * if BuildTelegramPanel has already created it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ChatWindow.Localization;
using Melvalin.Avalonia.Services;
using Melvalin.Avalonia.Rest;

namespace Melvalin.Avalonia.Views;

public partial class SettingsWindow : ProtectedWindow
{
	private Control BuildSttModelPanel()
	{
		var panel = Section(Tr("stt_section_title"));

		// This call may rewrite the stored SttModel from RU to MULTI_LANG_STREAM, so it must run
		// before the stored model is read for the initial selection below.
		var modelOptions = GetSttModelOptionsForCurrentLanguage();
		_sttModelCombo = new ComboBox { Width = 200, HorizontalAlignment = HorizontalAlignment.Left };

		UiSafe.Do(_sttModelCombo, () =>
		{
			_sttModelCombo.ItemsSource = modelOptions;
			// The initial selection is set before the SelectionChanged handler is attached, so it
			// does not trigger the visibility updates; the call to UpdateSttModelVisibility at the
			// end of this method covers that.
			_sttModelCombo.SelectedItem = SelectExistingOption(
				modelOptions,
				_config.GetString("SttModel", "MULTI_LANG_STREAM"),
				"MULTI_LANG_STREAM");
		});

		// A model change affects both the STT options and the speaker-priority controls, while a
		// mode change only affects the STT options.
		_sttModelCombo.SelectionChanged += (_, _) =>
		{
			UpdateSttModelVisibility();
			UpdateSpeakerPriorityVisibility();
		};

		panel.Children.Add(LabeledControl(Tr("stt_model_label"), _sttModelCombo, 180));

		_sttModelDescriptionText = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) };
		panel.Children.Add(_sttModelDescriptionText);

		_sttOptionsPanel = Vertical();

		var modeOptions = SttModeOptions();
		_sttModeCombo = new ComboBox
		{
			ItemsSource = modeOptions,
			SelectedItem = SelectExistingOption(modeOptions, _config.GetString("MULTILANG_MODEL_MODE", "BY_PERIOD"), "BY_PERIOD"),
			Width = 200,
			HorizontalAlignment = HorizontalAlignment.Left
		};
		_sttModeCombo.SelectionChanged += (_, _) => UpdateSttModelVisibility();
		_sttOptionsPanel.Children.Add(LabeledControl(Tr("stt_mode_label"), _sttModeCombo, 180));

		_sttPeriodTextBox = new TextBox
		{
			Text = NormalizeSttPeriod(_config.GetInt("MULTILANG_MODEL_PERIOD_SEC", 12)).ToString(CultureInfo.InvariantCulture),
			Width = 100,
			HorizontalAlignment = HorizontalAlignment.Left
		};
		// Tunnel routing lets the filter see typed text before the TextBox inserts it.
		_sttPeriodTextBox.AddHandler(global::Avalonia.Input.InputElement.TextInputEvent, DigitsOnlyTextInput, global::Avalonia.Interactivity.RoutingStrategies.Tunnel);
		_sttPeriodPanel = new StackPanel
		{
			Margin = new Thickness(0, 0, 0, 10),
			Children =
			{
				LabeledControl(Tr("stt_period_label"), _sttPeriodTextBox, 180),
				Hint(Tr("stt_period_hint"), 180)
			}
		};
		_sttOptionsPanel.Children.Add(_sttPeriodPanel);

		_sttSilenceTextBox = new TextBox
		{
			Text = NormalizeSttSilence(_config.GetInt("MULTILANG_MODEL_SILENCE_MSEC", 600)).ToString(CultureInfo.InvariantCulture),
			Width = 100,
			HorizontalAlignment = HorizontalAlignment.Left
		};
		_sttSilenceTextBox.AddHandler(global::Avalonia.Input.InputElement.TextInputEvent, DigitsOnlyTextInput, global::Avalonia.Interactivity.RoutingStrategies.Tunnel);
		// Only values below the minimum are corrected on focus loss; the period box has no such
		// handler and is corrected only on save.
		_sttSilenceTextBox.LostFocus += (_, _) => ClampSilenceTextBox();
		_sttSilencePanel = new StackPanel
		{
			Margin = new Thickness(0, 0, 0, 10),
			Children =
			{
				LabeledControl(Tr("stt_silence_label"), _sttSilenceTextBox, 180),
				Hint(Tr("stt_silence_hint"), 180)
			}
		};
		_sttOptionsPanel.Children.Add(_sttSilencePanel);

		_sttModeHintText = Hint("—");
		_sttOptionsPanel.Children.Add(_sttModeHintText);
		panel.Children.Add(_sttOptionsPanel);

		panel.Children.Add(new Expander
		{
			Header = Tr("stt_fine_settings"),
			Content = Frame(
				ComboRow("MULTILANG_MODEL_VERSION", Tr("stt_version_label"), new[]
				{
					new Option("WHISPER_TURBO", Tr("stt_version_turbo")),
					new Option("WHISPER_LARGE", Tr("stt_version_large"))
				}, "WHISPER_TURBO"),
				Hint(Tr("stt_version_hint")),
				CheckRow("MULTILANG_MODEL_VAD_FILTER", Tr("stt_vad_filter"), true, 0, true),
				Hint(Tr("stt_vad_filter_hint"))),
			IsVisible = false,
			Margin = new Thickness(0, 10, 0, 0)
		});

		// The mode is stored only while MULTI_LANG is selected, so switching to another model
		// leaves the previously saved mode untouched. Period and silence are always stored.
		_saveActions.Add(() =>
		{
			var selectedModel = (_sttModelCombo?.SelectedItem as Option)?.Value ?? "MULTI_LANG_STREAM";
			_config.SetString("SttModel", selectedModel);

			if (string.Equals(selectedModel, "MULTI_LANG", StringComparison.OrdinalIgnoreCase))
				_config.SetString("MULTILANG_MODEL_MODE", (_sttModeCombo?.SelectedItem as Option)?.Value ?? "BY_PERIOD");

			// Empty or non-numeric text falls back to the stored value. A typed period of 40 is
			// saved as 30 and 5 as 10, while a silence of 300 is saved as 500.
			var period = ParseInt(_sttPeriodTextBox?.Text, _config.GetInt("MULTILANG_MODEL_PERIOD_SEC", 12));
			_config.SetInt("MULTILANG_MODEL_PERIOD_SEC", Math.Clamp(period, 10, 30));

			var silence = ParseInt(_sttSilenceTextBox?.Text, _config.GetInt("MULTILANG_MODEL_SILENCE_MSEC", 600));
			_config.SetInt("MULTILANG_MODEL_SILENCE_MSEC", Math.Max(500, silence));
			return null;
		});

		// Applies visibility for the values loaded from config, since no SelectionChanged event
		// fired for them.
		UpdateSttModelVisibility();
		WrapContentInFrame(panel);
		return panel;
	}

    /// <summary>
    /// Always offers the two multilingual models, and adds RU only when the configured language is
    /// "ru". If another language is configured and RU is stored, the stored model is reset at once,
    /// outside the save actions.
    /// </summary>
    private IReadOnlyList<Option> GetSttModelOptionsForCurrentLanguage()
	{
		var currentLanguage = _config.GetString("Language", "ru");
		var options = new List<Option>
		{
			new("MULTI_LANG_STREAM", Tr("stt_model_multilang_stream")),
			new("MULTI_LANG", Tr("stt_model_multilang")),
		};

		if (string.Equals(currentLanguage, "ru", StringComparison.OrdinalIgnoreCase))
		{
			options.Add(new Option("RU", Tr("stt_model_ru")));
		}
		else if (string.Equals(_config.GetString("SttModel", "MULTI_LANG_STREAM"), "RU", StringComparison.OrdinalIgnoreCase))
		{
			_config.SetString("SttModel", "MULTI_LANG_STREAM");
		}

		return options;
	}

    private static IReadOnlyList<Option> SttModeOptions()
    {
        return new[]
        {
            new Option("BY_SILENCE", "По тишине"),
            new Option("MANUAL", "Старт/Стоп вручную"),
            new Option("BY_PERIOD", "По периоду")
        };
    }

	/// <summary>
	/// Example: MULTI_LANG with BY_SILENCE shows the options and the silence box, hides the period
	/// box and uses the by-silence hint. MANUAL hides both boxes and uses the manual hint. Any
	/// other model hides all options and sets the hint to "—". The null checks allow calls before
	/// every control is built.
	/// </summary>
	private void UpdateSttModelVisibility()
	{
		UiSafe.Do(this, () =>
		{
			var selectedModel = (_sttModelCombo?.SelectedItem as Option)?.Value ?? "MULTI_LANG_STREAM";
			var selectedMode = (_sttModeCombo?.SelectedItem as Option)?.Value ?? "BY_PERIOD";
			var multiLang = string.Equals(selectedModel, "MULTI_LANG", StringComparison.OrdinalIgnoreCase);
			var isByPeriod = string.Equals(selectedMode, "BY_PERIOD", StringComparison.OrdinalIgnoreCase);
			var isBySilence = string.Equals(selectedMode, "BY_SILENCE", StringComparison.OrdinalIgnoreCase);

			if (_sttModelDescriptionText is not null)
				_sttModelDescriptionText.Text = GetSttModelDescription(selectedModel);

			if (_sttOptionsPanel is not null)
				_sttOptionsPanel.IsVisible = multiLang;

			if (_sttPeriodPanel is not null)
				_sttPeriodPanel.IsVisible = multiLang && isByPeriod;

			if (_sttSilencePanel is not null)
				_sttSilencePanel.IsVisible = multiLang && isBySilence;

			if (_sttModeHintText is not null)
				_sttModeHintText.Text = multiLang
					? (selectedMode switch
					{
						"BY_PERIOD" => Tr("stt_hint_by_period"),
						"BY_SILENCE" => Tr("stt_hint_by_silence"),
						_ => Tr("stt_hint_manual"),
					})
					: "—";
		});
	}

	/// <summary>
	/// The match is case-insensitive: the stored value is tried first, then the default, then the
	/// first entry, so options must not be empty.
	/// </summary>
	private static Option SelectExistingOption(IReadOnlyList<Option> options, string? currentValue, string defaultValue)
	{
		return options.FirstOrDefault(x => string.Equals(x.Value, currentValue, StringComparison.OrdinalIgnoreCase))
			?? options.FirstOrDefault(x => string.Equals(x.Value, defaultValue, StringComparison.OrdinalIgnoreCase))
			?? options[0];
	}

	/// <summary>
	/// Stored values outside 10–30 are shown as 12 rather than clamped; 9 becomes 12 and 30 stays
	/// 30.
	/// </summary>
	private static int NormalizeSttPeriod(int value)
	{
		if (value < 10 || value > 30)
			return 12;
		return value;
	}

	/// <summary>
	/// Zero or negative values become 600, and positive values below 500 are raised to 500; for
	/// example, 0 becomes 600 and 200 becomes 500.
	/// </summary>
	private static int NormalizeSttSilence(int value)
	{
		return Math.Max(500, value > 0 ? value : 600);
	}

	/// <summary>
	/// When the UI language tag is "ru", a fixed description is used; otherwise the translated key
	/// is used. Any model other than RU or MULTI_LANG gets the streaming description.
	/// </summary>
	private static string GetSttModelDescription(string selectedModel)
	{
		return selectedModel switch
		{
			"RU" => string.Equals(TranslationManager.GetCurrentLanguageTag(), "ru", StringComparison.OrdinalIgnoreCase)
				? "Модель, которая в реальном времени распознает только русский текст. Используйте, если с другими моделями возникли сложности, либо если лучше подходит по качеству."
				: Tr("stt_ru_hint"),
			"MULTI_LANG" => string.Equals(TranslationManager.GetCurrentLanguageTag(), "ru", StringComparison.OrdinalIgnoreCase)
				? "Мультиязычная модель. Распознает как русский, так и иностранные языки. Несколько режимов распознавания: распознает при наступлении паузы, через определенные периоды или вручную."
				: Tr("stt_multilang_record_hint"),
			_ => string.Equals(TranslationManager.GetCurrentLanguageTag(), "ru", StringComparison.OrdinalIgnoreCase)
				? "Мультиязычная модель. Распознает как русский, так и иностранные языки. Распознает в реальном времени."
				: Tr("stt_multilang_stream_hint")
		};
	}

	private static int ParseInt(string? value, int fallback)
	{
		return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
			? parsed
			: fallback;
	}

	private static void DigitsOnlyTextInput(object? sender, global::Avalonia.Input.TextInputEventArgs e)
	{
		// Marking the event handled drops the whole input, so "12a" inserts nothing, and so does
		// empty text.
		e.Handled = string.IsNullOrEmpty(e.Text) || e.Text.Any(ch => !char.IsDigit(ch));
	}

	/// <summary>
	/// Raises a parsed value below 500 to "500" when the box loses focus. Text that does not parse is left
	/// as is, so an empty box can be saved and then falls back to the stored value.
	/// </summary>
	private void ClampSilenceTextBox()
	{
		if (_sttSilenceTextBox is null)
			return;

		if (!int.TryParse(_sttSilenceTextBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var current))
			return;

		if (current >= 500)
			return;

		UiSafe.Do(_sttSilenceTextBox, () =>
		{
			_sttSilenceTextBox.Text = "500";
			// Moves the caret after the replaced text.
			_sttSilenceTextBox.CaretIndex = _sttSilenceTextBox.Text.Length;
		});
	}

	/// <summary>
	/// Falls back to the stored setting when the combo does not exist yet or has no Option
	/// selected.
	/// </summary>
	private bool IsSelectedSttModelMultiStream()
	{
		var selectedModel = (_sttModelCombo?.SelectedItem as Option)?.Value
			?? _config.GetString("SttModel", "MULTI_LANG_STREAM");

		return string.Equals(selectedModel, "MULTI_LANG_STREAM", StringComparison.OrdinalIgnoreCase);
	}

    private Control BuildTelegramPanel()
    {
        var panel = Section(Tr("telegram_section"));
        AddCheckBox(panel, "SendAnswersToTelegram", Tr("telegram_send_answers"), false);
        panel.Children.Add(Hint(TranslationManager.GetUiTranslation("telegram_instruction"), 20));
        AddCombo(panel, "SendAnswersToTelegramMode", Tr("telegram_send_mode"), new[]
        {
            new Option("ALWAYS", Tr("telegram_mode_always")),
            new Option("WHEN_HIDDEN", Tr("telegram_mode_hidden"))
        }, "WHEN_HIDDEN");

        var telegramRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        telegramRow.Children.Add(Label(Tr("telegram_label"), 70));
        // The fields are assigned inside these Add calls, so they are non-null by the time the
        // handlers below are attached.
        telegramRow.Children.Add(_telegramInputBox = new TextBox { Width = 180 });
        telegramRow.Children.Add(_telegramApprovalIcon = new TextBlock
        {
            Text = "✖",
            Width = 28,
            TextAlignment = TextAlignment.Center,
            Foreground = Brushes.Red
        });
        telegramRow.Children.Add(_telegramConnectButton = new Button
        {
            Content = Tr("telegram_connect"),
            Width = 160,
            Height = 26,
            Margin = new Thickness(5, 0, 0, 0)
        });
        panel.Children.Add(telegramRow);

        _telegramInputBox.TextChanged += (_, _) => UpdateTelegramControls();
        _telegramConnectButton.Click += async (_, _) => await ConnectOrDisconnectTelegramAsync();
        WrapContentInFrame(panel);
        return panel;
    }

    private async Task InitializeTelegramPanelAsync()
    {
        // The flag is set before the await, so repeated calls while the request is pending do not
        // start a second request.
        if (_telegramInitialized)
            return;

        _telegramInitialized = true;

        try
        {
            var (telegram, approved) = await _telegramApiClient.GetTelegramAsync(AppState.UserId);
            _serverTelegram = telegram;
            _serverTelegramApproved = approved;
            UiSafe.Do(this, () =>
            {
                if (_telegramInputBox is not null)
                    _telegramInputBox.Text = telegram;
                UpdateTelegramControls();
            });
        }
        catch
        {
            UpdateTelegramControls();
        }
    }

    private void UpdateTelegramControls()
    {
        UiSafe.Do(this, () =>
        {
            if (_telegramInputBox is null || _telegramConnectButton is null || _telegramApprovalIcon is null)
                return;

            // Approval holds only while the box text matches the server's value, ignoring case.
            // Editing the text therefore shows the unapproved state, and restoring the text shows
            // the approved state again.
            var approved = _serverTelegramApproved
                && string.Equals(_telegramInputBox.Text, _serverTelegram, StringComparison.OrdinalIgnoreCase);

            _telegramApprovalIcon.Text = approved ? "✓" : "✖";
            _telegramApprovalIcon.Foreground = approved ? Brushes.Green : Brushes.Red;
            // With a cooldown of 12 and no approval, the button shows the retry text with 12 and
            // is disabled. An approved state always enables it as a disconnect button and locks
            // the input box.
            _telegramConnectButton.Content = approved
                ? Tr("telegram_disconnect")
                : _telegramCooldownSeconds > 0 ? Tf("telegram_connect_retry", _telegramCooldownSeconds) : Tr("telegram_connect");
            _telegramConnectButton.IsEnabled = _telegramCooldownSeconds == 0 || approved;
            _telegramInputBox.IsEnabled = !approved;
        });
    }

    /// <summary>
    /// Stops any running timer before creating a new one, so a restart does not leave two timers
    /// ticking and counting down twice per second. The counter reaches zero after 30 ticks, and the
    /// timer then stops itself.
    /// </summary>
    private void StartTelegramCooldown()
    {
        _telegramCooldownSeconds = 30;
        _telegramCooldownTimer?.Stop();
        _telegramCooldownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _telegramCooldownTimer.Tick += (_, _) =>
        {
            // DispatcherTimer ticks on the UI dispatcher, and Math.Max keeps the counter from
            // going below zero.
            _telegramCooldownSeconds = Math.Max(0, _telegramCooldownSeconds - 1);
            if (_telegramCooldownSeconds == 0)
                _telegramCooldownTimer?.Stop();
            UpdateTelegramControls();
        };
        _telegramCooldownTimer.Start();
    }
}
