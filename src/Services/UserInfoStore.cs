using System.IO;
using System.Text.Json;
using Melvalin.Avalonia.Rest;

namespace Melvalin.Avalonia.Services;

/// <summary>
/// Keeps the signed-in user in &lt;local app data&gt;/Melvalin/user.json, so the next start can skip
/// the sign-in window while the token is valid.
/// </summary>
internal static class UserInfoStore
{
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Const.APP_NAME, "user.json");

    public static UserInfo? LoadUserInfo()
    {
        try
        {
            return File.Exists(FilePath) ? JsonSerializer.Deserialize<UserInfo>(File.ReadAllText(FilePath)) : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            LogHelper.Log($"[UserInfo] Could not read {FilePath}: {ex.Message}", ex);
            return null;
        }
    }

    public static void SaveUserInfo(UserInfo userInfo)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(userInfo));
    }

    public static void ClearUserInfo()
    {
        if (File.Exists(FilePath))
            File.Delete(FilePath);
    }
}
