/*
 * Lets the user pick one local file, sends it to the knowledge service, and then updates the
 * status text, the upload button and status polling from the reply. The click handler stops early
 * if CanUploadKnowledgeFileAsync says no, opens the platform file picker, disables the button and
 * awaits UploadAsync. On success it sets _knowledgeUploadInProgress, starts the status timer and a
 * background status check, then reloads the file list and the remaining request count. On failure
 * it clears the flag, shows a localized error and, for HTTP 429, a message box. A shared control
 * template wraps content in a named, square-cornered Border.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Brushes = Avalonia.Media.Brushes;
using Avalonia.VisualTree;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using System.Net;
using LiveMarkdown.Avalonia;
using Melvalin.Avalonia.Rest;
using System.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Media.Immutable;
using AvaloniaEdit;
using SkiaSharp;
using System.Drawing;
using Color = Avalonia.Media.Color;
using FontFamily = Avalonia.Media.FontFamily;
using Image = Avalonia.Controls.Image;



namespace Melvalin.Avalonia.Views;

public partial class SettingsWindow : ProtectedWindow
{
    /// <summary>
    /// The handler is async void, so an exception thrown after an await is not returned to any
    /// caller.
    /// </summary>
    private async void OnUploadFileClick(object? sender, RoutedEventArgs e)
    {
        if (!await CanUploadKnowledgeFileAsync()) return;
        TopLevel? topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null)
            return;

        IStorageProvider storageProvider = topLevel.StorageProvider;

        FilePickerOpenOptions options = new()
        {
            Title = Tr("knowledge_upload_group"),
            AllowMultiple = false,
            FileTypeFilter = BuildFileTypes("knowledge_file_filter")
        };

        IReadOnlyList<IStorageFile> files = await storageProvider.OpenFilePickerAsync(options);
        // Only the first file is used, and LocalPath turns the picker's URI into a file system
        // path. A cancelled picker gives an empty list, so the path is null and the method returns
        // without a message.
        string? selectedPath = files.FirstOrDefault()?.Path.LocalPath;
        if (string.IsNullOrEmpty(selectedPath))
            return;
        // The file can disappear between picking and this check, so it is reported as not selected
        // before any upload starts.
        if (!File.Exists(selectedPath))
        {
            SetKnowledgeStatus(Tr("knowledge_file_not_selected"), Brushes.DarkRed);
            return;
        }

        SetKnowledgeStatus(Tr("knowledge_uploading"), Brushes.Green);
        UiSafe.Do(_knowledgeUploadButton, () =>
        {
            if (_knowledgeUploadButton != null)
                _knowledgeUploadButton.IsEnabled = false; // Блокируем кнопку во время загрузки
        });

        KnowledgeUploadResponse response = await _knowledgeApiService.UploadAsync(AppState.UserId, selectedPath);
        // A null response fails this test and goes to the error branch.
        if (response?.Success == true)
        {
            SetKnowledgeStatus(Tr("knowledge_uploading"), Brushes.Green);
            _knowledgeUploadInProgress = true; // Устанавливаем флаг загрузки
            UpdateKnowledgeUploadButtonState(); // Обновляем состояние кнопки

            // Автоматическое обновление статуса независимо от того, что делает пользователь.
            StartKnowledgeStatusTimer();
            // Всегда запускаем фоновую поллинг-задачу сразу после успешной загрузки.
            _ = CheckKnowledgeStatusAsync();
            // Обновляем список файлов
            await LoadKnowledgeFilesAsync();
            // После загрузки обновляем оставшиеся запросы
            await CheckKnowledgeRemainingRequestsAsync();
        }
        else
        {
            _knowledgeUploadInProgress = false; // Сбрасываем флаг загрузки
            string errorMessage = GetKnowledgeUploadErrorMessage(response);
            // The same error text fills one of two templates. A response flagged as an exception
            // uses knowledge_upload_exception, and any other failure uses
            // knowledge_error_with_message.
            string displayError = response?.IsException == true
                ? Tf("knowledge_upload_exception", errorMessage)
                : Tf("knowledge_error_with_message", errorMessage);
            SetKnowledgeStatus(displayError, Brushes.DarkRed);
            UpdateKnowledgeUploadButtonState(); // Обновляем состояние кнопки при ошибке
            // Only a 429 status also opens a dialog. Other failures show only the status line.
            if (response?.StatusCode == HttpStatusCode.TooManyRequests)
            {
                await ShowMessageAsync(Tr("knowledge_rate_limit_title"), errorMessage);
            }
            // The remaining request count is refreshed on both branches, so it reflects failed
            // attempts too.
            await CheckKnowledgeRemainingRequestsAsync();
        }
    }

    /// <summary>
    /// The template is built once and shared, and each use creates a new Border and
    /// ContentPresenter. The Border is registered in the name scope as HeaderIconBorder, and its
    /// zero corner radius keeps the corners square.
    /// </summary>
    private static readonly FuncControlTemplate HeaderIconBorderTemplate = new((_, scope) =>
    {
        Border border = new() { Name = "HeaderIconBorder" };
        scope.Register("HeaderIconBorder", border);
        BindToTemplate(border, Border.BackgroundProperty, TemplatedControl.BackgroundProperty);
        BindToTemplate(border, Border.BorderBrushProperty, TemplatedControl.BorderBrushProperty);
        BindToTemplate(border, Border.BorderThicknessProperty, TemplatedControl.BorderThicknessProperty);
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(0), BindingPriority.Template);

        ContentPresenter presenter = new();
        border.Child = presenter;
        // The presenter's content and alignment follow the templated ContentControl's Content and
        // content alignment properties.
        BindToTemplate(presenter, ContentPresenter.ContentProperty, ContentControl.ContentProperty);
        BindToTemplate(presenter, ContentPresenter.HorizontalAlignmentProperty, ContentControl.HorizontalContentAlignmentProperty);
        BindToTemplate(presenter, ContentPresenter.VerticalAlignmentProperty, ContentControl.VerticalContentAlignmentProperty);
        return border;
    });

    /// <summary>
    /// Wraps a TemplateBinding so the target property follows the given property of the templated
    /// parent.
    /// </summary>
    private static void BindToTemplate(AvaloniaObject target, AvaloniaProperty property, AvaloniaProperty source)
    {
        BindingBase binding = new TemplateBinding(source);
        target.Bind(property, binding);
    }
}
