using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using ChatWindow.Localization;
using Melvalin.Avalonia;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Rest;
using Melvalin.Avalonia.Services;
using Melvalin.Avalonia.Views;
using Xunit;

using static Melvalin.Tests.TestUi;

namespace Melvalin.Tests;

public sealed class TemplateEditorTests
{
    private static Task SignInAsync(string email) => Backend.SignUpAsync(email);

    [AvaloniaFact]
    public async Task Editor_RefusesAnEmptyNameThenSavesToTheAccountAndTheMainWindowComboShowsIt()
    {
        await using var backend = await Backend.StartAsync();
        await SignInAsync("editor@test.dev");
        var editor = new TemplateEditorWindow(null, new AssistantTemplateSyncService());
        editor.Show();

        Click(editor.SaveButton);
        Assert.True(editor.ErrorBorder.IsVisible);
        Assert.Equal(TranslationManager.GetUiTranslation("templates_name_required"), editor.ErrorText.Text);

        editor.NameTextBox.Text = "System design";
        editor.DescriptionTextBox.Text = "Distributed systems interview";
        Click(editor.SaveButton);
        await WaitForAsync(() => editor.ServerSnapshot != null, 50);
        Assert.NotNull(editor.ResultTemplate?.Id);

        var snapshot = await new AssistantTemplateSyncService().SynchronizeAsync();
        Assert.Contains(snapshot.Templates, template => template.Name == "System design");
        var window = new MainWindow();
        window.Show();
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

        editor.AnswerTypeComboBox.SelectedItem = editor.AnswerTypeComboBox.Items[1];
        Click(editor.SaveButton);
        await WaitForAsync(() => editor.ServerSnapshot != null, 50);

        var template = editor.ResultTemplate!;
        Assert.Equal(TemplateQuestionAnswerMode.LAST_QUESTION, template.QuestionAnswerMode);
        Assert.Equal(TemplateAnswerType.SHORT, template.AnswerType);
    }

    [AvaloniaFact]
    public async Task Editor_TheMainPromptCounterFollowsTypingAndItsLimitDisablesSave()
    {
        var editor = new TemplateEditorWindow(null, new AssistantTemplateSyncService());
        editor.Show();

        editor.DescriptionTextBox.Text = "Backend role";
        await UntilAsync(() => editor.DescriptionCounterText.Text == TranslationManager.FormatUi("templates_prompt_counter", 12, 20000));
        Assert.True(editor.SaveButton.IsEnabled);
        editor.DescriptionTextBox.Text = new string('x', 20001);
        await UntilAsync(() => !editor.SaveButton.IsEnabled);
        editor.Close();
    }

    [Fact]
    public async Task CvSummary_FillsTheDescriptionFromTheUploadedFileAndAnOversizedFileIsRefused()
    {
        await using var backend = await Backend.StartAsync();
        await SignInAsync("cv@test.dev");
        var api = new AssistantTemplateApiService();

        var summary = await api.GenerateDescriptionFromCvAsync("cv.pdf", new MemoryStream("%PDF-1.4 candidate"u8.ToArray()), "en", CancellationToken.None);
        Assert.Contains("cv.pdf", summary);
        Assert.Contains("PDF", summary);

        await Assert.ThrowsAsync<InvalidDataException>(() =>
            api.GenerateDescriptionFromCvAsync("big.pdf", new MemoryStream(new byte[6 * 1024 * 1024]), "en", CancellationToken.None));
    }
}
