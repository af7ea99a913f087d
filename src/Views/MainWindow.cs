/*
 * Holds the state of the main window, a partial class that derives from ProtectedWindow and
 * implements IModalDialogCursorProtectionOwner, and declares no methods or logic of its own. The
 * fields are of three kinds: constants for key codes, sizes, colors and Russian hint texts; plain
 * flags that record pending or saved window states; and nullable references to services and
 * controllers. Those services cover speech recognition, screenshots, screen recording, global
 * hotkeys, a virtual cursor and a Chrome WebSocket link. The references start as null. Four helper
 * objects are readonly, so they are fixed once construction ends.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Melvalin.Avalonia.Rest;
using System.Net.Http;
using System.Text.Json.Nodes;
using Melvalin.Avalonia.Services;
using Melvalin.Avalonia.Controls;
using Melvalin.Avalonia.Chat;
using Melvalin.Avalonia.Recognize;
using Melvalin.Avalonia.Training;

namespace Melvalin.Avalonia.Views;

public partial class MainWindow : ProtectedWindow, IModalDialogCursorProtectionOwner
{
    private AskedQuestionsWindow? _askedQuestionsWindow;
    private const int DefaultQuestionMaxLength = 100;

    /// <summary>
    /// Avalonia path geometry for one 10 by 10 square that spans 7 to 17 on both axes.
    /// </summary>
    private const string WindowMaximizeIconData = "M7,7 L17,7 L17,17 L7,17 Z";

    /// <summary>
    /// This path has two parts. The first is an L-shaped piece of a back square from 9,7 to 17,15,
    /// covering only what the front square leaves visible. The second is a whole front square from
    /// 7,9 to 15,17. The two squares are offset by 2 units.
    /// </summary>
    private const string WindowRestoreIconData =
        "M9,7 L17,7 L17,15 L15,15 L15,9 L9,9 Z M7,9 L15,9 L15,17 L7,17 Z";

    /// <summary>
    /// These values match the Win32 virtual-key codes for Backspace, Enter, Escape, End, Home,
    /// Left, Right and Delete, and for the letter keys A, C, V and X. A letter's code equals the
    /// ASCII code of its uppercase form, so A is 0x41 and X is 0x58.
    /// </summary>
    private const int VkBack = 0x08;
    private const int VkEnter = 0x0D;
    private const int VkEscape = 0x1B;
    private const int VkEnd = 0x23;
    private const int VkHome = 0x24;
    private const int VkLeft = 0x25;
    private const int VkRight = 0x27;
    private const int VkDelete = 0x2E;
    private const int VkA = 0x41;
    private const int VkC = 0x43;
    private const int VkV = 0x56;
    private const int VkX = 0x58;
    private const double QuestionInputDoubleClickMaxDistance = 5.0;
    /// <summary>
    /// With the 1.25 line height multiplier, this base size of 12 works out to 15 units per line.
    /// </summary>
    private const int QuestionInputBaseFontSize = 12;
    private const double QuestionInputMinControlHeight = 24.0;
    private const double QuestionInputLineHeightMultiplier = 1.25;
    private const double QuestionInputVerticalPadding = 8.0;
    private const double QuestionInputBorderHeight = 2.0;
    private const double QuestionInputBaseCounterPadding = 60.0;
    private const double QuestionInputCounterPaddingPerExtraFontPixel = 3.5;
    /// <summary>
    /// The hint strings are in Russian. They read: clearing the context, clearing the chat, scroll
    /// to the end of the chat, screenshot, and code review from the screen. The audio source hint
    /// further down reads: change the sound source for recognition.
    /// </summary>
    private const string ClearContextHintText = "Очистка контекста";
    private const string ClearChatHintText = "Очистка чата";
    private const string ScrollToBottomHintText = "Промотать в конец чата";
    private const string ScreenshotHintText = "Снимок экрана";
    private const string CodeReviewHintText = "Код-ревью с экрана";
    private const double AnswerModelPopupPreferredWidth = 820.0;
    private const double AnswerModelPopupWindowMargin = 12.0;
    /// <summary>
    /// A list at this 430 maximum plus the 48 units of chrome height comes to 478 units in total.
    /// </summary>
    private const double AnswerModelPopupMaximumListHeight = 430.0;
    private const double AnswerModelPopupChromeHeight = 48.0;
    private const string AudioSourceHintText = "Смена источника звука для распознавания";

    private bool _questionCounterWired;
    private bool _transparencySliderWired;
    private bool _syncingTransparencySlider;
    private ProtectedSliderDragController? _protectedToolbarSliderDragController;
    private bool _mouseCursorProtectionEnabled;
    private bool _resizeEnabled;
    private bool _templateComboBoxWired;
    private bool _syncingTemplateComboBox;
    private bool _answerModelPickerWired;
    private bool _syncingAnswerModelComboBox;
    private AnswerModelComboOption? _selectedAnswerModelOption;
    private bool _closingAfterStop;
    private bool _closingStopInProgress;
    private bool _restoreMouseCursorProtectionAfterNotes;
    private bool _restoreNonActivatingAfterNotes;
    /// <summary>
    /// This is readonly, like the combo box controller, the hint controller and the animator
    /// declared below. Each of them can be assigned only during construction and never replaced
    /// afterwards.
    /// </summary>
    private readonly WindowBoundsMaximizer _windowBoundsMaximizer;
    private RuntimeTemplateProvider? _templateProvider;
    private AvaloniaChatMessageHandler? _chatMessageHandler;
    private SessionHistoryPersistenceService? _sessionHistoryPersistenceService;
    private AnswerProcessor? _answerProcessor;
    private RecognizeService? _recognizeService;
    private SttRestService? _sttRestService;
    private SessionController? _sessionController;
    private RecordingStatusController? _recordingStatusController;
    private AudioSourceToggleController? _audioSourceToggleController;
    private ScreenShotService? _screenShotService;
    private ScreenRecordingService? _screenRecordingService;
    private CpuUsageHeaderIndicator? _cpuUsageHeaderIndicator;
    /// <summary>
    /// The chat tab is the selected tab until something else changes it.
    /// </summary>
    private MainTabKind _selectedMainTab = MainTabKind.Chat;
    private bool _miniInterfaceMode;
    private bool _notesEditing;
    private bool _skipNextNotesLostFocusForContextMenu;
    private bool _updatesCheckedOnStart;
    private bool _startupAudioDeviceAvailabilityChecked;
    private bool _deferredStartupServicesStarted;
    private bool _startupNoSubscriptionMessageShown;
    private bool _startupSubscriptionRemainingMessageShown;
    private HoverActionController? _hoverActionController;
    private readonly ProtectedComboBoxController _protectedComboBoxController;
    private readonly PopupHintController _popupHintController;
    private readonly TrainingHighlightAnimator _trainingHighlightAnimator;
    private Control? _activeDiagramPanningControl;
    private IDiagramPanZoomView? _activeDiagramPanningView;
    private Control? _activeDiagramHoverControl;
    private IDiagramHoverView? _activeDiagramHoverView;
    /// <summary>
    /// Because the field is volatile, every read sees the latest write from any thread. The
    /// compiler and runtime also may not cache or reorder access to it.
    /// </summary>
    private volatile bool _questionInputCaptureActive;
    private bool _questionInputFocusClearPendingOnMouseUp;
    private bool _questionInputFocusClearPendingAfterOutsideClick;
    private bool _questionInputWindowMovedAfterPendingFocusClear;
    private bool _answerModePopupOpenBeforeHeaderClick;
    private PixelPoint _questionInputFocusClearStartPosition;
    private PixelPoint _lastQuestionInputClickPoint;
    private Point _lastQuestionInputClickWindowPoint;
    private int? _questionInputSelectionAnchor;
    /// <summary>
    /// The type is long rather than int, so a balance above about 2.1 billion still fits without
    /// overflow.
    /// </summary>
    private long _currentShotBalance;
    private int _externalPageWindowPositionSaveSuspendCount;
    private ExternalPageParkingSession? _externalPageParkingSession;
    private const double HotkeyWindowStep = 50.0;
    private const double HotkeyMinWindowSize = 100.0;
    private const string BrowserPluginComplexMode = "smart";
    /// <summary>
    /// This is a violet, the CSS named color BlueViolet. The next constant is a red. Both are
    /// written as hex color strings.
    /// </summary>
    private const string PhantomWindowHeaderColor = "#8A2BE2";
    private const string InvisibilityDisabledHeaderColor = "#DC2626";
    private GlobalHotkeyService? _hotkeyService;
    private bool _restoreMouseCursorProtectionAfterVisibility;
    private bool _phantomWindowEnabled;
    private bool _mouseCursorProtectionBeforePhantom;
    private bool _invisibilityDisabledVisualState;
    private IBrush? _headerBackgroundBeforePhantom;
    private RenderTargetBitmapMirrorWindow? _clickThroughMirrorWindow;
    private bool _clickThroughMirrorSourceOpaque;
    private bool _sourceWindowCloakedForCursorProtection;
    private bool _virtualCursorEnabled;
    private bool _pendingVirtualCursorHotkeyShotRestore;
    private bool _chromeWebSocketStarting;
    private VirtualCursorService? _virtualCursorService;
    private ChromeWebSocketService? _chromeWebSocketService;
    private VelbedexSessionButtonContent? _velbedexSessionButtonContent;
    private bool _velbedexWelcomeDismissed;
    private const double VelbedexHeaderControlHeight = 28.0;
    private VelbedexMenuWindow? _velbedexMenuWindow;
    private const string VelbedexToolbarVisibleKey = "VelbedexToolbarVisible";
    /// <summary>
    /// Null means no override, so the stored VelbedexToolbarVisible setting applies.
    /// </summary>
    private bool? _velbedexToolbarVisibleOverride;
}
