/*
 * Headless Avalonia tests that drive the template editor window through its real controls, mostly
 * against a backend started per test and an account created for it. One test checks that an empty
 * name is refused, that a saved template reaches the account, and that it appears in the main
 * window's combo. Others check that editing an existing template keeps its mode, that the prompt
 * counter and limit gate Save, and that CV-based description generation handles a good PDF, an
 * empty file and an oversized file. Helpers inject a chosen file through private fields and build
 * a PDF with SkiaSharp.
 */
using Avalonia.Controls;
using System.Reflection;
using Avalonia.Headless.XUnit;
using Avalonia.Platform.Storage;
using ChatWindow.Localization;
using Melvalin.Avalonia;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Rest;
using Melvalin.Avalonia.Services;
using Melvalin.Avalonia.Views;
using SkiaSharp;
using Xunit;

using static Melvalin.Tests.TestUi;

namespace Melvalin.Tests;

public sealed class TemplateEditorTests
{
    /// <summary>
    /// Delegates to Backend.SignUpAsync, so each test signs in as a fresh account under its own
    /// email.
    /// </summary>
    private static Task SignInAsync(string email) => Backend.SignUpAsync(email);

    [AvaloniaFact]
    public async Task Editor_RefusesAnEmptyNameThenSavesToTheAccountAndTheMainWindowComboShowsIt()
    {
        await using var backend = await Backend.StartAsync();
        await SignInAsync("editor@test.dev");
        // A null template starts the editor blank, so the first Save has no name.
        var editor = new TemplateEditorWindow(null, new AssistantTemplateSyncService());
        editor.Show();

        Click(editor.SaveButton);
        Assert.True(editor.ErrorBorder.IsVisible);
        Assert.Equal(TranslationManager.GetUiTranslation("templates_name_required"), editor.ErrorText.Text);

        editor.NameTextBox.Text = "System design";
        editor.DescriptionTextBox.Text = "Distributed systems interview";
        Click(editor.SaveButton);
        // Saving is asynchronous; ServerSnapshot is awaited before ResultTemplate is read for the
        // server-assigned Id.
        await WaitForAsync(() => editor.ServerSnapshot != null);
        Assert.NotNull(editor.ResultTemplate?.Id);

        // A separate sync service reads from the account, so this proves the template reached the
        // server and not just the editor's state.
        var snapshot = await new AssistantTemplateSyncService().SynchronizeAsync();
        Assert.Contains(snapshot.Templates, template => template.Name == "System design");
        var window = new MainWindow();
        window.Show();
        // The combo is reloaded explicitly before its items are checked.
        window.RefreshAssistantTemplatesFromSavedConfig();
        Assert.Contains("System design", window.FindControl<ComboBox>("TemplateComboBox")!.Items.Select(item => item?.ToString()));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Editor_AnEditedLastQuestionPromptKeepsItsModeAndSavesTheChosenAnswerLength()
    {
        await using var backend = await Backend.StartAsync();
        await SignInAsync("mode@test.dev");
        var sync = new AssistantTemplateSyncService();
        var saved = (await sync.SaveTemplateAsync(new TemplateModel
        {
            Name = "Last question",
            AnswerType = TemplateAnswerType.LONG,
            QuestionAnswerMode = TemplateQuestionAnswerMode.LAST_QUESTION
        })).Template;
        var editor = new TemplateEditorWindow(saved, sync);
        editor.Show();

        // The assertions below show that index 1 of this combo is SHORT, replacing the stored
        // LONG.
        editor.AnswerTypeComboBox.SelectedItem = editor.AnswerTypeComboBox.Items[1];
        Click(editor.SaveButton);
        await WaitForAsync(() => editor.ServerSnapshot != null);

        var template = editor.ResultTemplate!;
        // Only the answer length was changed, so the mode must come back unchanged.
        Assert.Equal(TemplateQuestionAnswerMode.LAST_QUESTION, template.QuestionAnswerMode);
        Assert.Equal(TemplateAnswerType.SHORT, template.AnswerType);
    }

    [AvaloniaFact]
    public async Task Editor_TheMainPromptCounterFollowsTypingAndItsLimitDisablesSave()
    {
        // No backend is started, because the counter and Save enablement are local checks.
        var editor = new TemplateEditorWindow(null, new AssistantTemplateSyncService());
        editor.Show();

        editor.DescriptionTextBox.Text = "Backend role";
        // "Backend role" has 12 characters, so the counter reads 12 of 20000. UntilAsync polls
        // because the counter updates after the text changes.
        await UntilAsync(() => editor.DescriptionCounterText.Text == TranslationManager.FormatUi("templates_prompt_counter", 12, 20000));
        Assert.True(editor.SaveButton.IsEnabled);
        // 20001 characters is one over the limit, which must disable Save.
        editor.DescriptionTextBox.Text = new string('x', 20001);
        await UntilAsync(() => !editor.SaveButton.IsEnabled);
        editor.Close();
    }

    [AvaloniaFact]
    public async Task CvSummary_FillsTheDescriptionFromTheCvsTextAndAnEmptyOrOversizedFileIsRefusedWithItsMessage()
    {
        await using var backend = await Backend.StartAsync();
        await SignInAsync("cv@test.dev");
        var editor = new TemplateEditorWindow(null, new AssistantTemplateSyncService());
        editor.Show();
        var folder = Directory.CreateTempSubdirectory().FullName;

        await GenerateFromCvAsync(editor, folder, "cv.pdf", Pdf("Kotlin engineer: Kafka streams and PostgreSQL"));
        await UntilAsync(() => editor.DescriptionTextBox.Text?.Contains("Kafka streams") == true);
        Assert.Contains("Kotlin engineer", editor.DescriptionTextBox.Text);

        // The client leaves the empty file to the server, whose refusal the editor shows.
        await GenerateFromCvAsync(editor, folder, "empty.txt", []);
        await UntilAsync(() => editor.ErrorBorder.IsVisible);
        Assert.Contains("empty.txt", editor.ErrorText.Text);
        // A refused request leaves the earlier description in place.
        Assert.Contains("Kafka streams", editor.DescriptionTextBox.Text);

        // 6 × 1024 × 1024 = 6,291,456 zero bytes. This file is refused with the too-large message.
        await GenerateFromCvAsync(editor, folder, "big.pdf", new byte[6 * 1024 * 1024]);
        await UntilAsync(() => editor.ErrorText.Text == TranslationManager.GetUiTranslation("templates_cv_file_too_large"));
        editor.Close();
        Directory.Delete(folder, true);
    }

    /// <summary>Writes the file, takes it as the editor's picker does, then clicks Generate.</summary>
    private static async Task GenerateFromCvAsync(TemplateEditorWindow editor, string folder, string name, byte[] bytes)
    {
        var path = Path.Combine(folder, name);
        await File.WriteAllBytesAsync(path, bytes);
        // Resolving the path through the window's StorageProvider yields the same kind of storage
        // file a picker would return.
        var file = await editor.StorageProvider.TryGetFileFromPathAsync(path);
        Assert.NotNull(file);
        // Both private fields receive the same file. Renaming either field makes GetField return
        // null and fails here.
        foreach (var field in new[] { "_selectedCvFile", "_selectedCvStorageFile" })
            typeof(TemplateEditorWindow).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(editor, file);
        Click(editor.GenerateCvDescriptionButton);
    }

    /// <summary>A one-page PDF of the text, drawn with SkiaSharp's PDF document.</summary>
    private static byte[] Pdf(string text)
    {
        using var stream = new MemoryStream();
        // The inner block disposes the document, which finishes writing the PDF before ToArray
        // reads the stream.
        using (var document = SKDocument.CreatePdf(stream))
        {
            using var font = new SKFont(SKTypeface.Default, 12);
            using var paint = new SKPaint();
            // The text is drawn at x 10, with its baseline at y 50, on a 400 by 100 page.
            document.BeginPage(400, 100).DrawText(text, 10, 50, font, paint);
            document.EndPage();
        }
        return stream.ToArray();
    }
}
