namespace Melvalin.Avalonia.Services;

// Палитра темы приложения по умолчанию держит значения тёмной темы.
internal sealed record ApplicationThemePalette
{
    /// <summary>
    /// Возвращает основной фон окна. Используется корнем верхнего уровня.
    /// </summary>
    public string WindowBackground { get; init; } = "#1E1E1E";

    /// <summary>
    /// Возвращает основной фон диалогов. Используется окнами настроек и модальными панелями.
    /// </summary>
    public string DialogBackground { get; init; } = "#1E1E1E";

    /// <summary>
    /// Возвращает фон заголовков и системного chrome диалогов. Используется заголовочными полосами.
    /// </summary>
    public string DialogHeaderBackground { get; init; } = "#252525";

    /// <summary>
    /// Возвращает фон тренировочных диалогов. Используется тренировочными панелями и их вкладками.
    /// </summary>
    public string TrainingDialogBackground { get; init; } = "#252525";

    /// <summary>
    /// Возвращает основной цвет текста. Используется общими подписями и крупными заголовками.
    /// </summary>
    public string Foreground { get; init; } = "#FFFFFF";

    /// <summary>
    /// Возвращает фон кнопок. Используется общим button-стилем.
    /// </summary>
    public string ButtonBackground { get; init; } = "#3A3A3A";

    /// <summary>
    /// Возвращает обводку кнопок и полей ввода. Используется общими формами ввода.
    /// </summary>
    public string ButtonBorder { get; init; } = "#505050";

    /// <summary>
    /// Возвращает обводку нижних компактных кнопок. Используется Translate, AI и Minimize.
    /// </summary>
    public string BottomControlBorder { get; init; } = "#505050";

    /// <summary>
    /// Возвращает hover-фон нижних компактных кнопок в темной теме. Используется неактивными нижними кнопками.
    /// </summary>
    public string BottomControlHoverBackground { get; init; } = "#4A4A4A";

    /// <summary>
    /// Возвращает pressed-фон нижних компактных кнопок. Используется кратким feedback после клика.
    /// </summary>
    public string BottomControlPressedBackground { get; init; } = "#2A2A2A";

    /// <summary>
    /// Возвращает фон header-блоков. Используется статусным блоком верхней полосы.
    /// </summary>
    public string HeaderBackground { get; init; } = "#252525";

    /// <summary>
    /// Возвращает фон sidebar. Используется левой панелью истории.
    /// </summary>
    public string SidebarBackground { get; init; } = "#2A2A2A";

    /// <summary>
    /// Возвращает фон контентной области. Используется правой панелью сообщений.
    /// </summary>
    public string ContentBackground { get; init; } = "#1E1E1E";

    /// <summary>
    /// Возвращает фон карточек сообщений. Используется общим message-card стилем.
    /// </summary>
    public string CardBackground { get; init; } = "#252525";

    /// <summary>
    /// Возвращает фон полей ввода. Используется хвостом transcript и overlay-вопросом.
    /// </summary>
    public string InputBackground { get; init; } = "#2A2A2A";

    /// <summary>
    /// Возвращает hover-фон кнопок. Используется общей hover-визуализацией.
    /// </summary>
    public string ButtonHoverBackground { get; init; } = "#4A4A4A";

    /// <summary>
    /// Возвращает pressed-фон кнопок. Используется общей pressed-визуализацией.
    /// </summary>
    public string ButtonPressedBackground { get; init; } = "#2A2A2A";

    /// <summary>
    /// Возвращает основной акцент приложения. Используется выбранными пунктами и подсказками.
    /// </summary>
    public string Accent { get; init; } = "#0078D4";

    /// <summary>
    /// Возвращает hover-акцент приложения. Используется выбранными пунктами и акцентными кнопками.
    /// </summary>
    public string AccentHover { get; init; } = "#1A8FE0";

    /// <summary>
    /// Возвращает ярко-жёлтый цвет для маркировки низкого качества модели в списках. Используется пунктами выбора моделей AI overlay и выбора моделей распознавания при состоянии Hint или Low.
    /// </summary>
    public string ModelQualityLowForeground { get; init; } = "#EAB308";

    /// <summary>
    /// Возвращает черный фон окна речевого распознавания. Используется фоном chat ListBox только режима Text в SpeechRecognitionOverlayView.
    /// </summary>
    public string ChatBackground { get; init; } = "#000000";

    /// <summary>
    /// Возвращает фоновый тон аудио-сообщений окна речевого распознавания. Используется фоном строк сообщений с голосом, распознанным из монопотока; не используется MicrophoneMessageBackground и AiMessageBackground.
    /// </summary>
    public string VoiceMessageBackground { get; init; } = "#ADD8E6";

    /// <summary>
    /// Возвращает текст аудио-сообщений окна речевого распознавания. Используется строками сообщений с голосом и текстом msgItem.Text так, чтобы читать ровно одни и те же слова, что попали в контекст транскрибирования; Foreground не используется.
    /// </summary>
    public string VoiceMessageText { get; init; } = "#000000";

    /// <summary>
    /// Возвращает цвет микрофонных сообщений окна речевого распознавания. Используется полями распознанного текста, которые приходят из ASR по микрофонному потоку звука; не обозначает отпущенную кнопку записи монопотока и не обозначает сообщения AI overlay.
    /// </summary>
    public string MicrophoneMessageBackground { get; init; } = "#2E5C5C";

    /// <summary>
    /// Возвращает текст сообщений микрофона окна речевого распознавания. Используется текстом распознанных реплик из микрофонного потока звука; не используется текстом AI overlay и текстом статуса.
    /// </summary>
    public string MicrophoneMessageText { get; init; } = "#FFFFFF";

    /// <summary>
    /// Возвращает черный цвет AI-сообщений overlay на вкладке транскрибирования. Используется ответами client API LLM в метках AI overlay; не используется панелью ответа AI overlay и msgItem.Color.
    /// </summary>
    public string AiMessageBackground { get; init; } = "#000000";

    /// <summary>
    /// Возвращает текст AI-сообщений overlay на вкладке транскрибирования. Используется ответами client API LLM в метках AI overlay; Gray не используется.
    /// </summary>
    public string AiMessageText { get; init; } = "#FFFFFF";

    /// <summary>
    /// Возвращает светло-зелёный цвет для переведённых сообщений. Используется фоном переведённых строк в окне верхнего медиа в режиме Split и Text.
    /// </summary>
    public string TranslationMessageBackground { get; init; } = "#E8F5E9";

    /// <summary>
    /// Возвращает черный цвет для переведённых сообщений. Используется текстом переведённых строк в окне верхнего медиа в режиме Split и Text.
    /// </summary>
    public string TranslationMessageText { get; init; } = "#000000";

    /// <summary>
    /// Возвращает светло-красный системный цвет. Используется фоном системных сообщений последней синхронизации в окне верхнего медиа в режиме Split и Text.
    /// </summary>
    public string SystemMessageBackground { get; init; } = "#EF5350";

    /// <summary>
    /// Возвращает белый цвет для системных сообщений. Используется текстом системных сообщений последней синхронизации в окне верхнего медиа в режиме Split и Text.
    /// </summary>
    public string SystemMessageText { get; init; } = "#FFFFFF";

    /// <summary>
    /// Возвращает полупрозрачный фон поля ввода вопроса в темной теме. Используется shell вопроса AI overlay.
    /// </summary>
    public string QuestionInputBackground { get; init; } = "#32C8C8C8";

    /// <summary>
    /// Возвращает фон круглых кнопок поверх video overlay. Используется Paste, Copy и Mute, что соответствует MainWindow.MutedButtonColor "#000000".
    /// </summary>
    public string OverlayButtonBackground { get; init; } = "#000000";

    /// <summary>
    /// Возвращает цвет символов круглых кнопок поверх video overlay. Используется иконками Paste, Copy и Mute, что соответствует MainWindow.MutedContentColor "#FFFFFF".
    /// </summary>
    public string OverlayButtonForeground { get; init; } = "#FFFFFF";

    /// <summary>
    /// Возвращает цвет обводки круглых кнопок поверх video overlay. Используется рамкой Paste, Copy и Mute, что соответствует MainWindow.MutedButtonColor "#000000".
    /// </summary>
    public string OverlayButtonBorder { get; init; } = "#000000";

    /// <summary>
    /// Возвращает цвет приглушенного вторичного текста. Используется подсказками и описаниями в компактных меню.
    /// </summary>
    public string MutedForeground { get; init; } = "#B8C0CC";

    /// <summary>
    /// Возвращает цвет подсказок resize-ручек. Используется AI overlay, Settings и System Audio окнами изменения размера.
    /// </summary>
    public string ResizeHintForeground { get; init; } = "#8A8A8A";

    /// <summary>
    /// Возвращает фон неактивных вкладок аудио и транскрибирования. Используется левой вкладкой аудио и правой вкладкой AI overlay.
    /// </summary>
    public string TabBackground { get; init; } = "#1E1E1E";

    /// <summary>
    /// Возвращает цвет неактивных вкладок аудио и транскрибирования. Используется названиями вкладок до выбора.
    /// </summary>
    public string TabForeground { get; init; } = "#FFFFFF";

    /// <summary>
    /// Возвращает серый фон выбранных вкладок аудио и транскрибирования. Используется выбранным состоянием вкладок аудио и AI overlay.
    /// </summary>
    public string TabSelectedBackground { get; init; } = "#778899";

    /// <summary>
    /// Возвращает цвет выбранных вкладок аудио и транскрибирования. Используется названиями выбранных вкладок.
    /// </summary>
    public string TabSelectedForeground { get; init; } = "#FFFFFF";

    /// <summary>
    /// Возвращает основной фон отключенных кнопок. Используется настройками и системными окнами.
    /// </summary>
    public string DisabledButtonBackground { get; init; } = "#3A3A3A";

    /// <summary>
    /// Возвращает фон отключенных кнопок AI overlay. Используется действием ответа когда MainWindow.ApplyActionButtonStyle кладет "#4A4A4A" в Background.
    /// </summary>
    public string ActionButtonDisabledBackground { get; init; } = "#4A4A4A";

    /// <summary>
    /// Возвращает основной цвет отключенных кнопок. Используется приглушенным текстом и стрелками отключенных кнопок.
    /// </summary>
    public string DisabledButtonForeground { get; init; } = "#8A8A8A";

    /// <summary>
    /// Возвращает цвет обводки отключенных кнопок. Используется общим стилем DisabledButtonForeground в первом блоке disabled-стилей.
    /// </summary>
    public string DisabledButtonBorder { get; init; } = "#505050";

    /// <summary>
    /// Возвращает прозрачность отключенных кнопок. Используется общим стилем DisabledButtonForeground в первом блоке disabled-стилей.
    /// </summary>
    public double DisabledButtonOpacity { get; init; } = 0.5;

    /// <summary>
    /// Возвращает положительный цвет состояния. Используется зеленым латентной меткой и галочкой выбранной позиции.
    /// </summary>
    public string PositiveForeground { get; init; } = "#90EE90";

    /// <summary>
    /// Возвращает предупредительный цвет состояния. Используется желтым временным статусом sync и drag-подсказкой закрытия.
    /// </summary>
    public string WarningForeground { get; init; } = "#FFD166";

    /// <summary>
    /// Возвращает фон предупредительного статуса вопроса AI overlay. Используется панелью статуса оптимизации вопроса.
    /// </summary>
    public string WarningBackground { get; init; } = "#3A2A0A";

    /// <summary>
    /// Возвращает цвет ошибок и удаления. Используется красным статусом вопроса вкладки транскрибирования, кнопкой удаления в настройках, popup-сообщением ошибки API и красными метками в Client API.
    /// </summary>
    public string ErrorForeground { get; init; } = "#FFCCCC";

    /// <summary>
    /// Возвращает светло-серый цвет слайдеров. Используется заполненной частью управляющих прозрачностью и высотой текста.
    /// </summary>
    public string SliderAccent { get; init; } = "#CCCCCC";

    /// <summary>
    /// Возвращает приглушенный цвет ползунков слайдеров. Используется ручкой управляющих прозрачностью и высотой текста.
    /// </summary>
    public string SliderThumb { get; init; } = "#888888";

    /// <summary>
    /// Возвращает hover-цвет светлого слайдера. Используется заполненной частью слайдеров при наведении.
    /// </summary>
    public string SliderAccentHover { get; init; } = "#AAAAAA";

    /// <summary>
    /// Возвращает pressed-цвет ползунка слайдера. Используется ручкой слайдеров pressed-состояния.
    /// </summary>
    public string SliderThumbPressed { get; init; } = "#999999";

    /// <summary>
    /// Возвращает цвет дорожки слайдеров. Используется незаполненной частью управляющих прозрачностью и высотой текста.
    /// </summary>
    public string SliderTrack { get; init; } = "#666666";

    /// <summary>
    /// Возвращает фон grouped-окна MainWindow. Используется внешним корнем основного окна и gap-полосой между sidebar-блоками.
    /// </summary>
    public string MainChromeBackground { get; init; } = "#000000";

    /// <summary>
    /// Возвращает фон основных блоков боковой панели MainWindow. Используется самой нижней кнопкой AI и минималистичными звуковыми индикаторами.
    /// </summary>
    public string MainSidebarBlockBackground { get; init; } = "#161616";

    /// <summary>
    /// Возвращает основной текст header-блока MainWindow. Используется временем, датой и текстом длительности сессии.
    /// </summary>
    public string MainHeaderForeground { get; init; } = "#EEF2FF";

    /// <summary>
    /// Возвращает нейтральный цвет активного header-элемента MainWindow. Используется кнопками, возвратом к исходному размеру ресайзера и маркером режима удержания кнопки Transcript.
    /// </summary>
    public string MainHeaderNeutralAccent { get; init; } = "#EEF2FF";

    /// <summary>
    /// Возвращает цвет аудио-индикаторов header-блока MainWindow. Используется броадкастом, Stereo-индикатором и заполненной полосой Audio Level.
    /// </summary>
    public string MainHeaderAudioAccent { get; init; } = "#00BFFF";

    /// <summary>
    /// Возвращает цвет иконки recording-индикатора header-блока MainWindow. Используется иконкой круга записи.
    /// </summary>
    public string MainHeaderAudioIcon { get; init; } = "#FFFFFF";

    /// <summary>
    /// Возвращает акцент ответа header-блока MainWindow. Используется подсветкой Ans во время длительности ответа.
    /// </summary>
    public string MainHeaderAnswerAccent { get; init; } = "#9B7BFF";

    /// <summary>
    /// Возвращает акцент кнопки Start header-блока MainWindow. Используется зеленым вариантом Start при разрешенной транскрибации.
    /// </summary>
    public string MainHeaderStartAccent { get; init; } = "#23C483";

    /// <summary>
    /// Возвращает акцент скриншота header-блока MainWindow. Используется фиолетовой подсветкой Shot в таймере после нажатия ScreenshotButton.
    /// </summary>
    public string MainHeaderShotAccent { get; init; } = "#9B7BFF";
}
