/*
 * Tests of local pieces that need no backend: the JSON config store, interface translations chosen
 * by the Language setting, the teleprompter text built from several answer parts, the JWT validity
 * check and the start-up sign-in gate. Jwt builds tokens from a header, a payload with sub and
 * exp, and a fixed third segment, so only their form and expiry vary. The gate test saves a user
 * and clears it in finally, so later tests start with no stored user.
 */
using System.Text;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using ChatWindow.Localization;
using Melvalin.Avalonia;
using Melvalin.Avalonia.Chat;
using Melvalin.Avalonia.Rest;
using Melvalin.Avalonia.Services;
using Xunit;

namespace Melvalin.Tests;

public sealed class CoreTests
{
    private static string Jwt(DateTimeOffset expires)
    {
        // Base64url form: padding removed, + and / replaced by - and _.
        static string Part(string json) => Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // exp is the expiry in Unix seconds, so the validity check turns on the expires argument.
        return $"{Part("{\"alg\":\"HS256\"}")}.{Part($"{{\"sub\":\"u-7\",\"exp\":{expires.ToUnixTimeSeconds()}}}")}.c2ln";
    }

    [Fact]
    public void Settings_AreSavedToConfigJsonAndReadBack()
    {
        var config = JsonConfigStore.Load();
        config.SetString("Theme", "Dark");
        config.SetInt("FontSize", 17);
        config.SetList("InterviewRecordingTemplates", new[] { new { Name = "Acme", FrameRate = 20 } });
        config.Save();

        var reloaded = JsonConfigStore.Load();
        Assert.Equal("Dark", reloaded.GetString("Theme", "Light"));
        Assert.Equal(17, reloaded.GetInt("FontSize", 14));
        Assert.Equal(20, Assert.Single(reloaded.GetList<Melvalin.Avalonia.Models.InterviewRecordingTemplateModel>("InterviewRecordingTemplates")).FrameRate);
        Assert.Equal("fallback", reloaded.GetString("Missing", "fallback"));
        // Malformed JSON is refused and reported through a non-empty error instead of throwing.
        Assert.False(reloaded.TrySetRawJson("Broken", "{not json", out var error));
        Assert.NotEmpty(error);
    }

    [Fact]
    public void InterfaceLanguage_LoadsItsTranslationFile()
    {
        // The interface language follows the Language setting.
        AppState.RuntimeConfig = null;
        AppState.Config.SetString("Language", "en");
        var english = TranslationManager.GetUiTranslation("login");
        AppState.Config.SetString("Language", "ru");
        var russian = TranslationManager.GetUiTranslation("login");
        Assert.NotEqual("login", english);
        Assert.NotEqual(english, russian);
    }

    [AvaloniaFact]
    public void TeleprompterText_UpdatesTheGrownMessageEvenWhenAnEarlierOneHoldsItsOldText()
    {
        var accumulator = new TeleprompterAnswerAccumulator();
        Border answer = new(), code = new();
        accumulator.UpdateCurrentAnswerTextForTeleprompter(answer, "Take the lock");
        accumulator.UpdateCurrentAnswerTextForTeleprompter(code, "lock");
        // The grown code part replaces its earlier text while the first part keeps its own, joined
        // by a blank line.
        Assert.Equal("Take the lock\n\nlock (x) { }", accumulator.UpdateCurrentAnswerTextForTeleprompter(code, "lock (x) { }"));
    }

    [Theory]
    [InlineData("not-a-token", false)]
    [InlineData("expired", false)]
    [InlineData("valid", true)]
    public void Jwt_IsValidOnlyWhenWellFormedAndNotExpired(string kind, bool expected)
    {
        // Any kind without a case, such as not-a-token, is passed on unchanged as a malformed
        // token.
        var token = kind switch
        {
            "expired" => Jwt(DateTimeOffset.UtcNow.AddMinutes(-1)),
            "valid" => Jwt(DateTimeOffset.UtcNow.AddDays(1)),
            _ => kind
        };
        Assert.Equal(expected, JwtTokenHelper.IsTokenValid(token));
    }

    [Fact]
    public async Task SignInGate_LetsAStoredUserWithAValidTokenStraightIn()
    {
        UserInfoStore.SaveUserInfo(new UserInfo { UserId = "u-7", Email = "a@b.c", Nickname = "n", Token = Jwt(DateTimeOffset.UtcNow.AddDays(1)) });
        try
        {
            Assert.True(await AuthStartupService.EnsureAuthenticatedAsync());
            Assert.Equal("u-7", AppState.UserId);
            Assert.True(AppState.IsAuthenticated);
        }
        finally
        {
            // Cleared in finally so no later test starts signed in as u-7.
            UserInfoStore.ClearUserInfo();
        }
    }
}
