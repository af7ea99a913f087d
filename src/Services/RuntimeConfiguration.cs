/*
 * Builds a settings snapshot from the JSON config store and keeps it in memory for the rest of the
 * app. Load reloads the store into AppState.Config, optionally fills in configured audio device
 * names, and then reads every key with a fallback value. Some values are normalized or clamped on
 * the way in: font family, Soniox silence, clarification opacity and placement, recording
 * templates and clarifications. Most properties are init-only after that, but a few can be changed
 * later. The model selection, answer modes, template index and device ids are changed through the
 * Set methods and UpdateAudioDevice, and two more properties have public setters.
 * CreateSecondaryMicrophoneConfig copies the current state into a new instance and forces
 * microphone-only, silence-based streaming recognition.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melvalin.Avalonia.Audio;
using Melvalin.Avalonia.Models;

namespace Melvalin.Avalonia.Services;

internal sealed partial class RuntimeConfiguration
{
    /// <summary>
    /// These are the canonical stored values for clarification placement; every accepted spelling
    /// is mapped onto one of them by NormalizeAnswerClarificationsPlacement.
    /// </summary>
    internal const string AnswerClarificationsPlacementLeft = "Left";
    internal const string AnswerClarificationsPlacementCenter = "Center";
    internal const string AnswerClarificationsPlacementRight = "Right";

    /// <summary>
    /// Each entry pairs a stored value with the spellings accepted for it, English and Russian.
    /// Matching is done after trimming and ignores case. Entries are checked in table order, and
    /// the first match wins.
    /// </summary>
    private static readonly (string Stored, string[] Aliases)[] AnswerClarificationsPlacementAliases =
    {
        (AnswerClarificationsPlacementLeft, new[] { "Left", "Слева" }),
        (AnswerClarificationsPlacementCenter, new[] { "Center", "Центр" }),
        (AnswerClarificationsPlacementRight, new[] { "Right", "Справа" })
    };

    /// <summary>
    /// The list reference is init-only, but its contents are not. CreateSecondaryMicrophoneConfig
    /// shares this same list object, so adding or changing items shows up in both instances.
    /// </summary>
    public List<TemplateModel> Templates { get; private init; } = new();
    /// <summary>
    /// Load defaults this to -1 when the key is missing. Neither Load nor
    /// SetSelectedAssistantTemplateIndex checks it against the Templates count.
    /// </summary>
    public int SelectedAssistantTemplateIndex { get; private set; }

    public List<InterviewRecordingTemplateModel> InterviewRecordingTemplates { get; private init; } = new();

    /// <summary>
    /// Load defaults this to 0, and LoadRecordingTemplates ensures the list holds at least one
    /// entry. A stored index is still not checked against the list length here.
    /// </summary>
    public int SelectedInterviewRecordingTemplateIndex { get; private init; }

    /// <summary>
    /// This can be changed after load only together with AdvisorMode, through SetAnswerModes.
    /// </summary>
    public RecognizeMode RecognizeMode { get; private set; }

    public bool AdvisorEnabled { get; private init; }

    public AdvisorMode AdvisorMode { get; private set; }

    /// <summary>
    /// MicrophoneSource and SpeakerSource hold device ids, and the matching Name properties hold
    /// display names. Load fills all four trimmed; UpdateAudioDevice overwrites one id and name
    /// pair at a time.
    /// </summary>
    public string MicrophoneSource { get; private set; } = string.Empty;

    public string MicrophoneSourceName { get; private set; } = string.Empty;

    public string SpeakerSource { get; private set; } = string.Empty;

    public string SpeakerSourceName { get; private set; } = string.Empty;

    /// <summary>
    /// This has a public setter, so any caller can change it after load. UpdateAudioDevice does not
    /// touch it.
    /// </summary>
    public AudioSourceType AudioSourceType { get; set; }

    /// <summary>
    /// Load takes this value from AudioDeviceSelectionService.IsEnabled rather than reading a key
    /// directly. The true default applies only to instances built without Load.
    /// </summary>
    public bool AutomaticAudioDeviceSelectionEnabled { get; private init; } = true;

    public bool SpeakerPriorityWhenBothVoices { get; private init; }

    public ApplicationMode AppMode { get; private init; }

    public SttModel SttModel { get; private init; }

    public MultilLangModelMode MultiLangModelMode { get; private init; }

    public MultilLangModelVersion MultiLangModelVersion { get; private init; }

    public bool MultiLangModelVadFilter { get; private init; }

    public int MultiLangManualMaxRecordTimeSec { get; private init; }

    /// <summary>
    /// This has a public setter, unlike the other MultiLang settings. Load defaults it to 12.
    /// </summary>
    public int MultiLangModelPeriodSec { get; set; }

    public int MultiLangModelSilenceMsec { get; private init; }

    public bool SonioxUseVad { get; private init; } = true;

    /// <summary>
    /// Load raises any stored value below 500 to 500. For example, a stored 300 becomes 500, while
    /// 800 stays 800.
    /// </summary>
    public int SonioxVadSilenceMsec { get; private init; } = 500;

    public int InterviewMicrophoneThreshold { get; private init; }

    public bool SaveSessionHistory { get; private init; }

    public bool SaveRequestHistory { get; private init; }

    public bool LogSessionToWav { get; private init; }

    public bool SaveAudioSessions { get; private init; }

    public bool SaveScreenShots { get; private init; }

    public bool AlwaysUseVirtualCursorForRegionShot { get; private init; }

    public bool AutoScrollToEnd { get; private init; }

    public bool ShowCpuUsage { get; private init; }

    public ChatType ChatType { get; private init; }

    public int CodeColorTheme { get; private init; }

    public int HttpClientTimeoutSeconds { get; private init; }

    /// <summary>
    /// The default comes from ChatDisplayDirectionSettings. Load uses the same default when the key
    /// is missing or cannot be parsed.
    /// </summary>
    public ChatDisplayDirection ChatDisplayDirection { get; private init; } = ChatDisplayDirectionSettings.DefaultDirection;

    public ChatMessagePosition ChatMessagePosition { get; private init; }

    public double ScreenCenterRatio { get; private init; }

    /// <summary>
    /// Each color default here matches the fallback Load uses for the same key. Each Enabled flag
    /// is computed by ChatBackgroundSettings.IsEnabled from the store using the color's key name.
    /// </summary>
    public string VoiceMessageBackgroundColor { get; private init; } = "#FFE9C8";

    public bool VoiceMessageBackgroundEnabled { get; private init; } = true;

    public string VoiceMessageTextColor { get; private init; } = "#000000";

    public string MicrophoneVoiceMessageBackgroundColor { get; private init; } = "#FFD799";

    public bool MicrophoneVoiceMessageBackgroundEnabled { get; private init; } = true;

    public string MicrophoneVoiceMessageTextColor { get; private init; } = "#000000";

    public string AiResponseBackgroundColor { get; private init; } = "#FFFFFF";

    public bool AiResponseBackgroundEnabled { get; private init; } = true;

    public string AiResponseTextColor { get; private init; } = "#000000";

    public string TranslationMessageBackgroundColor { get; private init; } = "#DFF3EA";

    public bool TranslationMessageBackgroundEnabled { get; private init; } = true;

    public string TranslationMessageTextColor { get; private init; } = "#123C2A";

    public string SystemMessageBackgroundColor { get; private init; } = "#C93F3F";

    public bool SystemMessageBackgroundEnabled { get; private init; } = true;

    public string SystemMessageTextColor { get; private init; } = "#FFFFFF";

    /// <summary>
    /// SetAiModel changes this only when given a non-blank value, so it can never be cleared to
    /// blank after load.
    /// </summary>
    public string AiModel { get; private set; } = "GPT_4_1";

    /// <summary>
    /// The default is an empty string. SetAiModel turns a null effort into an empty string, so this
    /// never holds null through that path.
    /// </summary>
    public string AiModelEffort { get; private set; } = "";

    public string CustomAiModelEffort { get; private init; } = "low";

    public string ShotAiModel { get; private set; } = "GPT_4_1";

    public string ShotAiModelEffort { get; private set; } = "";

    /// <summary>
    /// When true, the Effective shot properties return the answer model values instead of the Shot
    /// values, and the Shot values themselves are kept unchanged.
    /// </summary>
    public bool ShotAiModelMatchesAnswer { get; private set; } = true;

    /// <summary>
    /// For example, if AiModel is "GPT_4_1", ShotAiModel is "A" and the flag is true, this returns
    /// "GPT_4_1". If the flag is false, it returns "A".
    /// </summary>
    public string EffectiveShotAiModel => ShotAiModelMatchesAnswer ? AiModel : ShotAiModel;

    public string EffectiveShotAiModelEffort => ShotAiModelMatchesAnswer ? AiModelEffort : ShotAiModelEffort;

    public bool ShowAnswerModelSelectorOnMainForm { get; private init; } = true;

    public bool ShowAnswerModelChangeToast { get; private init; }

    public bool ShowAiReasoning { get; private init; }

    public bool KnowledgeEnabled { get; private init; }

    public bool ShowKnowledgeButton { get; private init; }

    public bool SendAnswersToTelegram { get; private init; }

    public SendAnswersToTelegramMode SendAnswersToTelegramMode { get; private init; }

    public bool TelePrompterEnabled { get; private init; }

    public bool TelePrompterHideCode { get; private init; }

    public int TelePrompterWindowWidth { get; private init; }

    public int TelePrompterWindowHeight { get; private init; }

    public double TelePrompterWindowLeft { get; private init; }

    public double TelePrompterWindowTop { get; private init; }

    public double TelePrompterWindowOpacity { get; private init; }

    public int TelePrompterFontSize { get; private init; }

    public int TelePrompterScrollSpeed { get; private init; }

    public double TelePrompterInitialPause { get; private init; }

    public int ShotMonitorIndex { get; private init; }

    public DeveloperMode DeveloperMode { get; private init; }

    public string DeveloperModeLlmAdapterUrl { get; private init; } = "http://localhost:8000";

    public int DeveloperModeHistorySize { get; private init; }

    public bool UseCustomApiKey { get; private init; }

    public CustomApiProvider CustomApiProvider { get; private init; } = CustomApiProvider.OpenRouter;

    public CustomApiExecutionMode CustomApiExecutionMode { get; private init; } = CustomApiExecutionMode.ViaServer;

    public string CustomApiKey { get; private init; } = string.Empty;

    public string CustomProxySettings { get; private init; } = string.Empty;

    public int CustomApiHistorySize { get; private init; } = -1;

    public string CustomAiModelName { get; private init; } = string.Empty;

    public string CustomShotAiModelName { get; private init; } = string.Empty;

    /// <summary>
    /// This follows the same switch as EffectiveShotAiModel, choosing between the custom answer
    /// name and the custom shot name.
    /// </summary>
    public string EffectiveCustomShotAiModelName => ShotAiModelMatchesAnswer ? CustomAiModelName : CustomShotAiModelName;

    public string Language { get; private init; } = "ru";

    public string FontFamily { get; private init; } = "Segoe UI";

    public int FontSize { get; private init; }

    public bool AnswerClarificationsEnabled { get; private init; } = true;

    /// <summary>
    /// Load passes the stored value through ClampAnswerClarificationOpacity, so a loaded instance
    /// holds a value between 0.05 and 1.0.
    /// </summary>
    public double AnswerClarificationsOpacity { get; private init; } = 0.5;

    /// <summary>
    /// Load passes the stored text through NormalizeAnswerClarificationsPlacement, so only the
    /// three canonical constants end up here.
    /// </summary>
    public string AnswerClarificationsPlacement { get; private init; } = AnswerClarificationsPlacementCenter;

    /// <summary>
    /// CreateDefaults applies only to instances built without setting this property. Load replaces
    /// it with the filtered stored list, which may be empty.
    /// </summary>
    public List<AnswerClarificationModel> AnswerClarifications { get; private init; } = AnswerClarificationModel.CreateDefaults();

    /// <summary>
    /// Routes a device choice to either the microphone pair or the speaker pair of properties, and
    /// leaves the other pair unchanged.
    /// </summary>
    internal void UpdateAudioDevice(AudioDeviceSelection selection)
    {
        switch (selection.Source)
        {
            case AudioSourceType.MICROPHONE:
                MicrophoneSource = selection.Id;
                MicrophoneSourceName = selection.Name;
                return;
            case AudioSourceType.SPEAKER:
                SpeakerSource = selection.Id;
                SpeakerSourceName = selection.Name;
                return;
            default:
                // Any source other than MICROPHONE or SPEAKER throws, including a combined
                // speaker-and-microphone value.
                throw new ArgumentOutOfRangeException(nameof(selection));
        }
    }

    /// <summary>
    /// Builds a fresh instance from the store. Each property is read from its key, and a fallback
    /// is used when the key is missing. Enum keys go through GetEnum, so they accept either a name
    /// or a number.
    /// </summary>
    public static RuntimeConfiguration Load(bool ensureConfiguredDeviceNames = true)
    {
        // The global AppState.Config is replaced before anything is read. Code that later reads
        // AppState.Config therefore sees the same store this snapshot was built from.
        AppState.Config = JsonConfigStore.Load();
        var store = AppState.Config;
        // Device names are ensured before the four device keys are read, so those reads see any
        // names this step filled in. Passing false skips the step.
        if (ensureConfiguredDeviceNames)
        {
            AudioDeviceService.EnsureConfiguredDeviceNames(store);
        }

        // Only these device strings and FontFamily are trimmed on load; other string settings are
        // kept exactly as stored.
        var microphoneSource = store.GetString("MicrophoneSource", string.Empty).Trim();
        var microphoneSourceName = store.GetString("MicrophoneSourceName", string.Empty).Trim();
        var speakerSource = store.GetString("SpeakerSource", string.Empty).Trim();
        var speakerSourceName = store.GetString("SpeakerSourceName", string.Empty).Trim();

        // Key spellings are not uniform: some are upper snake case like MULTILANG_MODEL_MODE, and
        // one starts lowercase (chatMessagePosition). They must be kept exactly as written to read
        // existing configs. Some fallbacks here differ from the property initializers, for example
        // FontSize 16 and HttpClientTimeoutSeconds 180. The initializers apply only when an
        // instance is built without Load.
        return new RuntimeConfiguration
        {
            Templates = store.GetList<TemplateModel>("Templates"),
            InterviewRecordingTemplates = LoadRecordingTemplates(store),
            SelectedAssistantTemplateIndex = store.GetInt("SelectedAssistantTemplateIndex", -1),
            SelectedInterviewRecordingTemplateIndex = store.GetInt("SelectedInterviewRecordingTemplateIndex", 0),
            RecognizeMode = GetEnum(store, "RecognizeMode", ClientDomainSettings.DefaultRecognizeMode),
            AdvisorEnabled = store.GetBool("AdvisorEnabled", true),
            AdvisorMode = GetEnum(store, "AdvisorMode", AdvisorMode.ON_BUTTON),
            MicrophoneSource = microphoneSource,
            MicrophoneSourceName = microphoneSourceName,
            SpeakerSource = speakerSource,
            SpeakerSourceName = speakerSourceName,
            AudioSourceType = GetEnum(store, "AudioSourceType", AudioSourceType.SPEAKER_AND_MICROPHONE),
            AutomaticAudioDeviceSelectionEnabled = AudioDeviceSelectionService.IsEnabled(store),
            SpeakerPriorityWhenBothVoices = store.GetBool("SpeakerPriorityWhenBothVoices", false),
            AppMode = GetEnum(store, "AppMode", ApplicationMode.ASSISTANT),
            SttModel = GetEnum(store, "SttModel", SttModel.MULTI_LANG_STREAM),
            MultiLangModelMode = GetEnum(store, "MULTILANG_MODEL_MODE", MultilLangModelMode.BY_PERIOD),
            MultiLangModelVersion = GetEnum(store, "MULTILANG_MODEL_VERSION", MultilLangModelVersion.WHISPER_TURBO),
            MultiLangModelVadFilter = store.GetBool("MULTILANG_MODEL_VAD_FILTER", true),
            MultiLangManualMaxRecordTimeSec = store.GetInt("MultiLangManualMaxRecordTimeSec", 120),
            MultiLangModelPeriodSec = store.GetInt("MULTILANG_MODEL_PERIOD_SEC", 12),
            MultiLangModelSilenceMsec = store.GetInt("MULTILANG_MODEL_SILENCE_MSEC", 600),
            SonioxUseVad = store.GetBool("SonioxUseVad", true),
            SonioxVadSilenceMsec = Math.Max(500, store.GetInt("SonioxVadSilenceMsec", 500)),
            InterviewMicrophoneThreshold = store.GetInt("InterviewMicrophoneThreshold", 100),
            SaveSessionHistory = store.GetBool("SaveSessionHistory", true),
            SaveRequestHistory = store.GetBool("SaveRequestHistory", false),
            LogSessionToWav = store.GetBool("LogSessionToWav", false),
            SaveAudioSessions = store.GetBool("SaveAudioSessions", false),
            SaveScreenShots = store.GetBool("SaveScreenShots", true),
            AlwaysUseVirtualCursorForRegionShot = store.GetBool("AlwaysUseVirtualCursorForRegionShot", false),
            AutoScrollToEnd = store.GetBool("AutoScrollToEnd", false),
            ShowCpuUsage = store.GetBool("ShowCpuUsage", false),
            ChatType = GetEnum(store, "ChatType", ChatType.WPF),
            CodeColorTheme = store.GetInt("CodeColorTheme", 0),
            HttpClientTimeoutSeconds = store.GetInt("HttpClientTimeoutSeconds", 180),
            ChatDisplayDirection = GetEnum(store, "ChatDisplayDirection", ChatDisplayDirectionSettings.DefaultDirection),
            ChatMessagePosition = GetEnum(store, "chatMessagePosition", ChatMessagePosition.ALL_LEFT),
            ScreenCenterRatio = store.GetDouble("ScreenCenterRatio", 0.5),
            VoiceMessageBackgroundColor = store.GetString("VoiceMessageBackgroundColor", "#FFE9C8"),
            VoiceMessageBackgroundEnabled = ChatBackgroundSettings.IsEnabled(store, "VoiceMessageBackgroundColor"),
            VoiceMessageTextColor = store.GetString("VoiceMessageTextColor", "#000000"),
            MicrophoneVoiceMessageBackgroundColor = store.GetString("MicrophoneVoiceMessageBackgroundColor", "#FFD799"),
            MicrophoneVoiceMessageBackgroundEnabled = ChatBackgroundSettings.IsEnabled(store, "MicrophoneVoiceMessageBackgroundColor"),
            MicrophoneVoiceMessageTextColor = store.GetString("MicrophoneVoiceMessageTextColor", "#000000"),
            AiResponseBackgroundColor = store.GetString("AiResponseBackgroundColor", "#FFFFFF"),
            AiResponseBackgroundEnabled = ChatBackgroundSettings.IsEnabled(store, "AiResponseBackgroundColor"),
            AiResponseTextColor = store.GetString("AiResponseTextColor", "#000000"),
            TranslationMessageBackgroundColor = store.GetString("TranslationMessageBackgroundColor", "#DFF3EA"),
            TranslationMessageBackgroundEnabled = ChatBackgroundSettings.IsEnabled(store, "TranslationMessageBackgroundColor"),
            TranslationMessageTextColor = store.GetString("TranslationMessageTextColor", "#123C2A"),
            SystemMessageBackgroundColor = store.GetString("SystemMessageBackgroundColor", "#C93F3F"),
            SystemMessageBackgroundEnabled = ChatBackgroundSettings.IsEnabled(store, "SystemMessageBackgroundColor"),
            SystemMessageTextColor = store.GetString("SystemMessageTextColor", "#FFFFFF"),
            AiModel = store.GetString("AiModel", "GPT_4_1"),
            AiModelEffort = store.GetString("AiModelEffort", ""),
            CustomAiModelEffort = store.GetString("CustomAiModelEffort", "low"),
            ShotAiModel = store.GetString("ShotAiModel", "GPT_4_1"),
            ShotAiModelEffort = store.GetString("ShotAiModelEffort", ""),
            ShotAiModelMatchesAnswer = store.GetBool("ShotAiModelMatchesAnswer", true),
            ShowAnswerModelSelectorOnMainForm = store.GetBool("ShowAnswerModelSelectorOnMainForm", true),
            ShowAnswerModelChangeToast = store.GetBool("ShowAnswerModelChangeToast", false),
            ShowAiReasoning = store.GetBool("ShowAiReasoning", false),
            KnowledgeEnabled = store.GetBool("KnowledgeEnabled", false),
            ShowKnowledgeButton = store.GetBool("ShowKnowledgeButton", false),
            SendAnswersToTelegram = store.GetBool("SendAnswersToTelegram", false),
            SendAnswersToTelegramMode = GetEnum(store, "SendAnswersToTelegramMode", SendAnswersToTelegramMode.WHEN_HIDDEN),
            TelePrompterEnabled = store.GetBool("TelePrompterEnabled", false),
            TelePrompterHideCode = store.GetBool("TelePrompterHideCode", false),
            TelePrompterWindowWidth = store.GetInt("TelePrompterWindowWidth", 390),
            TelePrompterWindowHeight = store.GetInt("TelePrompterWindowHeight", 310),
            TelePrompterWindowLeft = store.GetDouble("TelePrompterWindowLeft", -1),
            TelePrompterWindowTop = store.GetDouble("TelePrompterWindowTop", -1),
            TelePrompterWindowOpacity = store.GetDouble("TelePrompterWindowOpacity", 0.7),
            TelePrompterFontSize = store.GetInt("TelePrompterFontSize", 32),
            TelePrompterScrollSpeed = store.GetInt("TelePrompterScrollSpeed", 70),
            TelePrompterInitialPause = store.GetDouble("TelePrompterInitialPause", 3.0),
            ShotMonitorIndex = store.GetInt("ShotMonitorIndex", 0),
            DeveloperMode = GetEnum(store, "DEVELOPER_MODE", DeveloperMode.OFF),
            DeveloperModeLlmAdapterUrl = store.GetString("DEVELOPER_MODE_LLM_ADAPTER_URL", "http://localhost:8000"),
            DeveloperModeHistorySize = store.GetInt("DEVELOPER_MODE_HISTORY_SIZE", 100),
            UseCustomApiKey = store.GetBool("UseCustomApiKey", false),
            CustomApiProvider = GetEnum(store, "CustomApiProvider", CustomApiProvider.OpenRouter),
            CustomApiExecutionMode = GetEnum(store, "CustomApiExecutionMode", CustomApiExecutionMode.ViaServer),
            CustomApiKey = store.GetString("CustomApiKey", string.Empty),
            CustomProxySettings = store.GetString("CustomProxySettings", string.Empty),
            CustomApiHistorySize = store.GetInt("CustomApiHistorySize", -1),
            CustomAiModelName = store.GetString("CustomAiModelName", string.Empty),
            CustomShotAiModelName = store.GetString("CustomShotAiModelName", string.Empty),
            Language = store.GetString("Language", "ru"),
            FontFamily = NormalizeFontFamily(store.GetString("FontFamily", "Segoe UI")),
            FontSize = store.GetInt("FontSize", 16),
            AnswerClarificationsEnabled = store.GetBool("AnswerClarificationsEnabled", true),
            AnswerClarificationsOpacity = ClampAnswerClarificationOpacity(store.GetDouble("AnswerClarificationsOpacity", 0.5)),
            AnswerClarificationsPlacement = NormalizeAnswerClarificationsPlacement(store.GetString("AnswerClarificationsPlacement", AnswerClarificationsPlacementCenter)),
            AnswerClarifications = LoadAnswerClarifications(store)
        };
    }

    /// <summary>
    /// The index is stored as given, with no range check; a negative value such as -1 is accepted.
    /// </summary>
    public void SetSelectedAssistantTemplateIndex(int selectedIndex)
    {
        SelectedAssistantTemplateIndex = selectedIndex;
    }

    /// <summary>
    /// Both modes are replaced together, so callers must pass the current value for whichever one
    /// they do not mean to change.
    /// </summary>
    public void SetAnswerModes(RecognizeMode recognizeMode, AdvisorMode advisorMode)
    {
        RecognizeMode = recognizeMode;
        AdvisorMode = advisorMode;
    }

    /// <summary>
    /// A blank or whitespace model keeps the previous AiModel, but the effort is always replaced.
    /// For example, SetAiModel(" ", null) keeps AiModel and sets AiModelEffort to an empty string.
    /// </summary>
    public void SetAiModel(string aiModel, string aiModelEffort)
    {
        if (!string.IsNullOrWhiteSpace(aiModel))
        {
            AiModel = aiModel;
        }

        AiModelEffort = aiModelEffort ?? string.Empty;
    }

    /// <summary>
    /// The change takes effect immediately in all three Effective properties, because they compute
    /// their result on each read.
    /// </summary>
    public void SetShotAiModelMatchesAnswer(bool matchesAnswer)
    {
        ShotAiModelMatchesAnswer = matchesAnswer;
    }

    /// <summary>
    /// This follows the same rules as SetAiModel: a blank model keeps the old ShotAiModel, and a
    /// null effort becomes an empty string.
    /// </summary>
    public void SetShotAiModel(string aiModel, string aiModelEffort)
    {
        if (!string.IsNullOrWhiteSpace(aiModel))
        {
            ShotAiModel = aiModel;
        }

        ShotAiModelEffort = aiModelEffort ?? string.Empty;
    }

    /// <summary>
    /// Copies the current values, including any made by the Set methods, into a new instance. Lists
    /// such as Templates and AnswerClarifications are shared by reference, not cloned. A property
    /// added to the class must also be added here, or the copy gets that property's initializer
    /// default.
    /// </summary>
    public RuntimeConfiguration CreateSecondaryMicrophoneConfig()
    {
        // Four values are forced rather than copied: AudioSourceType MICROPHONE, SttModel
        // MULTI_LANG_STREAM, MultiLangModelMode BY_SILENCE, and MultiLangModelSilenceMsec 600.
        return new RuntimeConfiguration
        {
            Templates = Templates,
            InterviewRecordingTemplates = InterviewRecordingTemplates,
            SelectedAssistantTemplateIndex = SelectedAssistantTemplateIndex,
            SelectedInterviewRecordingTemplateIndex = SelectedInterviewRecordingTemplateIndex,
            RecognizeMode = RecognizeMode,
            AdvisorEnabled = AdvisorEnabled,
            AdvisorMode = AdvisorMode,
            MicrophoneSource = MicrophoneSource,
            MicrophoneSourceName = MicrophoneSourceName,
            SpeakerSource = SpeakerSource,
            SpeakerSourceName = SpeakerSourceName,
            AudioSourceType = AudioSourceType.MICROPHONE,
            AutomaticAudioDeviceSelectionEnabled = AutomaticAudioDeviceSelectionEnabled,
            SpeakerPriorityWhenBothVoices = SpeakerPriorityWhenBothVoices,
            AppMode = AppMode,
            SttModel = SttModel.MULTI_LANG_STREAM,
            MultiLangModelMode = MultilLangModelMode.BY_SILENCE,
            MultiLangModelVersion = MultiLangModelVersion,
            MultiLangModelVadFilter = MultiLangModelVadFilter,
            MultiLangManualMaxRecordTimeSec = MultiLangManualMaxRecordTimeSec,
            MultiLangModelPeriodSec = MultiLangModelPeriodSec,
            MultiLangModelSilenceMsec = 600,
            SonioxUseVad = SonioxUseVad,
            SonioxVadSilenceMsec = SonioxVadSilenceMsec,
            InterviewMicrophoneThreshold = InterviewMicrophoneThreshold,
            SaveSessionHistory = SaveSessionHistory,
            SaveRequestHistory = SaveRequestHistory,
            LogSessionToWav = LogSessionToWav,
            SaveAudioSessions = SaveAudioSessions,
            SaveScreenShots = SaveScreenShots,
            AlwaysUseVirtualCursorForRegionShot = AlwaysUseVirtualCursorForRegionShot,
            AutoScrollToEnd = AutoScrollToEnd,
            ShowCpuUsage = ShowCpuUsage,
            ChatType = ChatType,
            CodeColorTheme = CodeColorTheme,
            HttpClientTimeoutSeconds = HttpClientTimeoutSeconds,
            ChatDisplayDirection = ChatDisplayDirection,
            ChatMessagePosition = ChatMessagePosition,
            ScreenCenterRatio = ScreenCenterRatio,
            VoiceMessageBackgroundColor = VoiceMessageBackgroundColor,
            VoiceMessageBackgroundEnabled = VoiceMessageBackgroundEnabled,
            VoiceMessageTextColor = VoiceMessageTextColor,
            MicrophoneVoiceMessageBackgroundColor = MicrophoneVoiceMessageBackgroundColor,
            MicrophoneVoiceMessageBackgroundEnabled = MicrophoneVoiceMessageBackgroundEnabled,
            MicrophoneVoiceMessageTextColor = MicrophoneVoiceMessageTextColor,
            AiResponseBackgroundColor = AiResponseBackgroundColor,
            AiResponseBackgroundEnabled = AiResponseBackgroundEnabled,
            AiResponseTextColor = AiResponseTextColor,
            TranslationMessageBackgroundColor = TranslationMessageBackgroundColor,
            TranslationMessageBackgroundEnabled = TranslationMessageBackgroundEnabled,
            TranslationMessageTextColor = TranslationMessageTextColor,
            SystemMessageBackgroundColor = SystemMessageBackgroundColor,
            SystemMessageBackgroundEnabled = SystemMessageBackgroundEnabled,
            SystemMessageTextColor = SystemMessageTextColor,
            AiModel = AiModel,
            AiModelEffort = AiModelEffort,
            CustomAiModelEffort = CustomAiModelEffort,
            ShotAiModel = ShotAiModel,
            ShotAiModelEffort = ShotAiModelEffort,
            ShotAiModelMatchesAnswer = ShotAiModelMatchesAnswer,
            ShowAnswerModelSelectorOnMainForm = ShowAnswerModelSelectorOnMainForm,
            ShowAnswerModelChangeToast = ShowAnswerModelChangeToast,
            ShowAiReasoning = ShowAiReasoning,
            KnowledgeEnabled = KnowledgeEnabled,
            ShowKnowledgeButton = ShowKnowledgeButton,
            SendAnswersToTelegram = SendAnswersToTelegram,
            SendAnswersToTelegramMode = SendAnswersToTelegramMode,
            TelePrompterEnabled = TelePrompterEnabled,
            TelePrompterHideCode = TelePrompterHideCode,
            TelePrompterWindowWidth = TelePrompterWindowWidth,
            TelePrompterWindowHeight = TelePrompterWindowHeight,
            TelePrompterWindowLeft = TelePrompterWindowLeft,
            TelePrompterWindowTop = TelePrompterWindowTop,
            TelePrompterWindowOpacity = TelePrompterWindowOpacity,
            TelePrompterFontSize = TelePrompterFontSize,
            TelePrompterScrollSpeed = TelePrompterScrollSpeed,
            TelePrompterInitialPause = TelePrompterInitialPause,
            ShotMonitorIndex = ShotMonitorIndex,
            DeveloperMode = DeveloperMode,
            DeveloperModeLlmAdapterUrl = DeveloperModeLlmAdapterUrl,
            DeveloperModeHistorySize = DeveloperModeHistorySize,
            UseCustomApiKey = UseCustomApiKey,
            CustomApiProvider = CustomApiProvider,
            CustomApiExecutionMode = CustomApiExecutionMode,
            CustomApiKey = CustomApiKey,
            CustomProxySettings = CustomProxySettings,
            CustomApiHistorySize = CustomApiHistorySize,
            CustomAiModelName = CustomAiModelName,
            CustomShotAiModelName = CustomShotAiModelName,
            Language = Language,
            FontFamily = FontFamily,
            FontSize = FontSize,
            AnswerClarificationsEnabled = AnswerClarificationsEnabled,
            AnswerClarificationsOpacity = AnswerClarificationsOpacity,
            AnswerClarificationsPlacement = AnswerClarificationsPlacement,
            AnswerClarifications = AnswerClarifications
        };
    }

    /// <summary>
    /// A null, empty or whitespace value falls back to "Segoe UI"; any other value is trimmed. For
    /// example, "  Arial " becomes "Arial".
    /// </summary>
    private static string NormalizeFontFamily(string? fontFamily)
    {
        return string.IsNullOrWhiteSpace(fontFamily)
            ? "Segoe UI"
            : fontFamily.Trim();
    }

    /// <summary>
    /// Guarantees the returned list is never empty, and puts every template, stored or default,
    /// through Normalize before returning it.
    /// </summary>
    private static List<InterviewRecordingTemplateModel> LoadRecordingTemplates(JsonConfigStore store)
    {
        var result = store.GetList<InterviewRecordingTemplateModel>("InterviewRecordingTemplates");
        // When nothing usable is stored, a single template named "Default" is added, so index 0
        // always exists.
        if (result.Count == 0)
        {
            result.Add(InterviewRecordingTemplateModel.CreateDefault("Default"));
        }

        // Normalize runs after the default is added, so the default template goes through the same
        // normalization as stored ones.
        foreach (var template in result)
        {
            template.Normalize();
        }

        return result;
    }

    /// <summary>
    /// Non-finite input (NaN or either infinity) becomes 0.5 before clamping to the range 0.05 to
    /// 1.0. For example, 0 becomes 0.05, 1.7 becomes 1.0, and NaN becomes 0.5.
    /// </summary>
    internal static double ClampAnswerClarificationOpacity(double value)
    {
        return Math.Clamp(double.IsFinite(value) ? value : 0.5, 0.05, 1.0);
    }

    /// <summary>
    /// Maps any accepted spelling to its canonical constant, and anything unrecognized to Center.
    /// For example, " right " is trimmed and matches "Right" ignoring case, giving "Right". "Top"
    /// or null gives "Center".
    /// </summary>
    internal static string NormalizeAnswerClarificationsPlacement(string? value)
    {
        var normalized = (value ?? string.Empty).Trim();
        foreach (var (stored, aliases) in AnswerClarificationsPlacementAliases)
        {
            if (aliases.Any(alias => string.Equals(alias, normalized, StringComparison.OrdinalIgnoreCase)))
            {
                return stored;
            }
        }

        return AnswerClarificationsPlacementCenter;
    }

    /// <summary>
    /// Each item is normalized before validation, so an entry that Normalize repairs is kept. Items
    /// that are still invalid are dropped, and a new list is returned.
    /// </summary>
    internal static List<AnswerClarificationModel> LoadAnswerClarifications(JsonConfigStore store)
    {
        var result = store.GetList<AnswerClarificationModel>("AnswerClarifications");
        foreach (var clarification in result)
        {
            clarification.Normalize();
        }

        return result.Where(clarification => clarification.IsValid()).ToList();
    }

    /// <summary>
    /// First tries the key's text as an enum name, ignoring case. Enum.TryParse also accepts
    /// numeric text here, even a number with no named member. If that fails, it reads the key as an
    /// integer and converts it only when that number is a defined member. Otherwise it returns the
    /// given default.
    /// </summary>
    private static TEnum GetEnum<TEnum>(JsonConfigStore store, string key, TEnum defaultValue)
        where TEnum : struct, Enum
    {
        if (Enum.TryParse(store.GetString(key, string.Empty), true, out TEnum value))
        {
            return value;
        }

        // int.MinValue marks a missing or non-integer value, so a stored value of exactly
        // int.MinValue is treated the same way and falls through to the default.
        var numericValue = store.GetInt(key, int.MinValue);
        // Undefined numbers are rejected on this path. For example, 99 for an enum with no member
        // 99 returns defaultValue.
        if (numericValue != int.MinValue && Enum.IsDefined(typeof(TEnum), numericValue))
        {
            return (TEnum)Enum.ToObject(typeof(TEnum), numericValue);
        }

        return defaultValue;
    }
}
