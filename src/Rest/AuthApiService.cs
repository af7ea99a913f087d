/*
 * Signs users in, registers them and requests password resets against the auth REST API, sending
 * and reading the JSON request and response types defined alongside the service. Each public
 * method logs with a masked email and posts through SendWithFailoverAsync, which may move to
 * another host on connection errors or timeouts. Every outcome inside the try block becomes a
 * response object: non-success statuses take their text from ReadErrorMessageAsync, and exceptions
 * from sending or reading become Success = false with a readable message. Failures are therefore
 * reported by result rather than thrown. Registration also runs a virtual-machine check and may
 * include a configured API address.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net.Http;
using Melvalin.Avalonia.Services;
using Melvalin.Avalonia.Utils;

namespace Melvalin.Avalonia.Rest;

internal sealed class LoginRequest
{
    public string Email { get; set; } = string.Empty;

    public string Password { get; set; } = string.Empty;

    /// <summary>
    /// Set from the current domain when the object is created; LoginAsync also assigns it
    /// explicitly.
    /// </summary>
    public Models.Domain Domain { get; set; } = ClientDomainSettings.CurrentDomain;
}

/// <summary>
/// Filled from the server JSON; ErrorMessage and Message may both be set, and LoginAsync copies
/// Message into an empty ErrorMessage.
/// </summary>
internal sealed class LoginResponse
{
    public bool Success { get; set; }

    public string ErrorMessage { get; set; } = string.Empty;

    public string Message { get; set; } = string.Empty;

    public string UserId { get; set; } = string.Empty;

    public string Email { get; set; } = string.Empty;

    public string Token { get; set; } = string.Empty;
}

internal sealed class RegisterRequest
{
    public string Email { get; set; } = string.Empty;

    public string Password { get; set; } = string.Empty;

    public string ConfirmPassword { get; set; } = string.Empty;

    /// <summary>
    /// Carries the result of the virtual-machine check run at the start of RegisterAsync.
    /// </summary>
    public bool VmDetected { get; set; }

    /// <summary>
    /// Left out of the serialized body when null, which RegisterAsync arranges for the two known
    /// hosts and for a blank address.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ApiWithUserData { get; set; }

    public string Language { get; set; } = string.Empty;

    public Models.Domain Domain { get; set; } = ClientDomainSettings.CurrentDomain;
}

internal sealed class RegisterResponse
{
    public bool Success { get; set; }

    public string Message { get; set; } = string.Empty;

    public string Email { get; set; } = string.Empty;

    public string UserId { get; set; } = string.Empty;

    public string Token { get; set; } = string.Empty;
}

internal sealed class PasswordResetRequest
{
    public string Email { get; set; } = string.Empty;

    public Models.Domain Domain { get; set; } = ClientDomainSettings.CurrentDomain;
}

internal sealed class PasswordResetResponse
{
    public bool Success { get; set; }

    public string Message { get; set; } = string.Empty;
}

/// <summary>
/// All instances share one static client from HttpClientProvider; the base address is not set on
/// the client but supplied per attempt from ServerUriManager.
/// </summary>
internal sealed class AuthApiService
{
    private static readonly HttpClient HttpClient = HttpClientProvider.GetClient();

    public async Task<LoginResponse> LoginAsync(string email, string password)
    {
        // Only a masked email goes into the log, here and in every later log line of these
        // methods.
        LogHelper.Log($"[Auth] Login request started. email={LogSanitizer.MaskEmail(email)}, host={ServerUriManager.RestServerUri}");

        var request = new LoginRequest
        {
            Email = email,
            Password = password,
            Domain = ClientDomainSettings.CurrentDomain
        };

        try
        {
            // PostAsJsonAsync serializes with the web defaults (camelCase names); a non-success
            // status is returned rather than thrown, so it never triggers failover.
            var response = await SendWithFailoverAsync(
                    baseUri => HttpClient.PostAsJsonAsync(new Uri(new Uri(baseUri), "/api/auth/login"), request));

            LogHelper.Log($"[Auth] Login HTTP response. email={LogSanitizer.MaskEmail(email)}, status={(int)response.StatusCode} ({response.StatusCode}), host={ServerUriManager.RestServerUri}");

            if (!response.IsSuccessStatusCode)
            {
                // Both fields get the same text so callers reading either one see it.
                var message = await ReadErrorMessageAsync(response, "Ошибка входа. Попробуйте позже.");
                LogHelper.Log($"[Auth] Login failed by HTTP status. email={LogSanitizer.MaskEmail(email)}, message={LogSanitizer.Truncate(message, 200)}");
                return new LoginResponse
                {
                    Success = false,
                    ErrorMessage = message,
                    Message = message
                };
            }

            // ReadFromJsonAsync matches names case-insensitively; a JSON null body yields null and
            // is handled below.
            var loginResponse = await response.Content.ReadFromJsonAsync<LoginResponse>();
            if (loginResponse is null)
            {
                LogHelper.Log($"[Auth] Login failed: empty response body. email={LogSanitizer.MaskEmail(email)}");
                return new LoginResponse
                {
                    Success = false,
                    ErrorMessage = "Не удалось получить данные пользователя."
                };
            }

            // A body with message "x" and no errorMessage ends up with ErrorMessage "x", so
            // callers can read ErrorMessage alone.
            if (!string.IsNullOrEmpty(loginResponse.Message) && string.IsNullOrEmpty(loginResponse.ErrorMessage))
            {
                loginResponse.ErrorMessage = loginResponse.Message;
            }

            LogHelper.Log($"[Auth] Login result received. " +
                          $"success={loginResponse.Success}, userId={LogSanitizer.ShortId(loginResponse.UserId)}, " +
                          $"email={LogSanitizer.MaskEmail(loginResponse.Email)}, " +
                          $"message={LogSanitizer.Truncate(string.IsNullOrWhiteSpace(loginResponse.ErrorMessage) ? loginResponse.Message : loginResponse.ErrorMessage, 200)}");

            return loginResponse;
        }
        catch (TaskCanceledException ex)
        {
            // An HttpClient timeout surfaces as TaskCanceledException and is reported here as a
            // server timeout.
            LogHelper.Log($"[Auth] Login timeout. email={LogSanitizer.MaskEmail(email)}", ex);
            return new LoginResponse
            {
                Success = false,
                ErrorMessage = "Превышено время ожидания ответа от сервера."
            };
        }
        catch (HttpRequestException ex)
        {
            LogHelper.Log($"[Auth] Login connection error. email={LogSanitizer.MaskEmail(email)}", ex);
            return new LoginResponse
            {
                Success = false,
                ErrorMessage = "Ошибка подключения к серверу. Проверьте интернет-соединение."
            };
        }
        catch (Exception ex)
        {
            // Anything else, such as invalid JSON in a success body, ends here and the exception
            // text is included in the message.
            LogHelper.Log($"[Auth] Login unexpected error. email={LogSanitizer.MaskEmail(email)}", ex);
            return new LoginResponse
            {
                Success = false,
                ErrorMessage = $"Ошибка при входе: {ex.Message}"
            };
        }
    }

    public async Task<RegisterResponse> RegisterAsync(string email, string password, string confirmPassword)
    {
        // Runs before the try block, so a failure here propagates to the caller instead of
        // becoming a RegisterResponse; the result is also stored on AppState.
        AppState.VmDetected = await ComputerDataUtils.IsRunningInVirtualMachineAsync().ConfigureAwait(false);
        LogHelper.Log($"[Auth] Register request started. " +
                      $"email={LogSanitizer.MaskEmail(email)}, " +
                      $"vmDetected={AppState.VmDetected}, " +
                      $"host={ServerUriManager.RestServerUri}");

        // A configured ApiWithUserData takes precedence; when it is blank, the current REST host
        // is used instead.
        var apiField = AppState.Config.GetString("ApiWithUserData", string.Empty);
        if (string.IsNullOrWhiteSpace(apiField))
        {
            apiField = ServerUriManager.RestServerUri;
        }

        // Case-insensitive substring checks; the second name is not contained in the first, so
        // both tests are needed.
        var isMelvalinHost = apiField.Contains("api.melvalin.example", StringComparison.OrdinalIgnoreCase) ||
                             apiField.Contains("api1.melvalin.example", StringComparison.OrdinalIgnoreCase);

        // ApiWithUserData ends up null for the two known hosts and for a blank address, which
        // drops the field from the JSON; any other address is sent as is.
        var request = new RegisterRequest
        {
            Email = email,
            Password = password,
            ConfirmPassword = confirmPassword,
            VmDetected = AppState.VmDetected,
            ApiWithUserData = isMelvalinHost ? null : (string.IsNullOrWhiteSpace(apiField) ? null : apiField),
            Language = ChatWindow.Localization.TranslationManager.GetCurrentLanguageTag(),
            Domain = ClientDomainSettings.CurrentDomain
        };

        try
        {
            var response = await SendWithFailoverAsync(
                    baseUri => HttpClient.PostAsJsonAsync(new Uri(new Uri(baseUri), "/api/auth/register"), request));

            LogHelper.Log($"[Auth] Register HTTP response. email={LogSanitizer.MaskEmail(email)}, status={(int)response.StatusCode} ({response.StatusCode}), host={ServerUriManager.RestServerUri}");

            if (!response.IsSuccessStatusCode)
            {
                var message = await ReadErrorMessageAsync(response, "Ошибка регистрации. Попробуйте позже.");
                LogHelper.Log($"[Auth] Register failed by HTTP status. email={LogSanitizer.MaskEmail(email)}, message={LogSanitizer.Truncate(message, 200)}");
                return new RegisterResponse
                {
                    Success = false,
                    Message = message
                };
            }

            // A JSON null body becomes a failed response instead of null, so the log line and the
            // caller always get an object.
            var registerResponse = await response.Content.ReadFromJsonAsync<RegisterResponse>()
                                   ?? new RegisterResponse
                                   {
                                       Success = false,
                                       Message = "Не удалось получить данные регистрации."
                                   };

            LogHelper.Log($"[Auth] Register result received. " +
                          $"success={registerResponse.Success}, userId={LogSanitizer.ShortId(registerResponse.UserId)}, " +
                          $"email={LogSanitizer.MaskEmail(registerResponse.Email)}, " +
                          $"message={LogSanitizer.Truncate(registerResponse.Message, 200)}");

            return registerResponse;
        }
        catch (TaskCanceledException ex)
        {
            LogHelper.Log($"[Auth] Register timeout. email={LogSanitizer.MaskEmail(email)}", ex);
            return new RegisterResponse
            {
                Success = false,
                Message = "Превышено время ожидания ответа от сервера."
            };
        }
        catch (HttpRequestException ex)
        {
            LogHelper.Log($"[Auth] Register connection error. email={LogSanitizer.MaskEmail(email)}", ex);
            return new RegisterResponse
            {
                Success = false,
                Message = "Ошибка подключения к серверу. Проверьте интернет-соединение."
            };
        }
        catch (Exception ex)
        {
            LogHelper.Log($"[Auth] Register unexpected error. email={LogSanitizer.MaskEmail(email)}", ex);
            return new RegisterResponse
            {
                Success = false,
                Message = $"Ошибка при регистрации: {ex.Message}"
            };
        }
    }

    public async Task<PasswordResetResponse> RequestPasswordResetAsync(string email)
    {
        LogHelper.Log($"[Auth] Password reset request started. email={LogSanitizer.MaskEmail(email)}, host={ServerUriManager.RestServerUri}");

        var request = new PasswordResetRequest
        {
            Email = email,
            Domain = ClientDomainSettings.CurrentDomain
        };

        try
        {
            // Same failover path as login: only connection and timeout errors can move the request
            // to another host.
            var response = await SendWithFailoverAsync(
                    baseUri => HttpClient.PostAsJsonAsync(new Uri(new Uri(baseUri), "/api/auth/forgot-password"), request));

            LogHelper.Log($"[Auth] Password reset HTTP response. email={LogSanitizer.MaskEmail(email)}, status={(int)response.StatusCode} ({response.StatusCode}), host={ServerUriManager.RestServerUri}");

            if (!response.IsSuccessStatusCode)
            {
                var message = await ReadErrorMessageAsync(response, "Ошибка при запросе восстановления пароля.");
                LogHelper.Log($"[Auth] Password reset failed by HTTP status. email={LogSanitizer.MaskEmail(email)}, message={LogSanitizer.Truncate(message, 200)}");
                return new PasswordResetResponse
                {
                    Success = false,
                    Message = message
                };
            }

            var result = await response.Content.ReadFromJsonAsync<PasswordResetResponse>()
                         ?? new PasswordResetResponse
                         {
                             Success = false,
                             Message = "Не удалось получить ответ сервера."
                         };

            LogHelper.Log($"[Auth] Password reset result received. email={LogSanitizer.MaskEmail(email)}, success={result.Success}, message={LogSanitizer.Truncate(result.Message, 200)}");

            return result;
        }
        catch (TaskCanceledException ex)
        {
            LogHelper.Log($"[Auth] Password reset timeout. email={LogSanitizer.MaskEmail(email)}", ex);
            return new PasswordResetResponse
            {
                Success = false,
                Message = "Превышено время ожидания ответа от сервера."
            };
        }
        catch (HttpRequestException ex)
        {
            LogHelper.Log($"[Auth] Password reset connection error. email={LogSanitizer.MaskEmail(email)}", ex);
            return new PasswordResetResponse
            {
                Success = false,
                Message = "Ошибка подключения к серверу. Проверьте интернет-соединение."
            };
        }
        catch (Exception ex)
        {
            // Unlike login and registration, this unexpected-error message does not include the
            // exception text.
            LogHelper.Log($"[Auth] Password reset unexpected error. email={LogSanitizer.MaskEmail(email)}", ex);
            return new PasswordResetResponse
            {
                Success = false,
                Message = "Ошибка при запросе восстановления пароля. Попробуйте позже."
            };
        }
    }

    /// <summary>
    /// Calls sender with the current base URI and retries only for an HttpRequestException or
    /// TaskCanceledException that ServerUriManager classes as a connection or timeout error, and
    /// only when it accepts an alternate host.
    /// </summary>
    private static async Task<HttpResponseMessage> SendWithFailoverAsync(
        Func<string, Task<HttpResponseMessage>> sender)
    {
        // At least one attempt is made even when no hosts are counted.
        var maxAttempts = Math.Max(1, ServerUriManager.HostsCount);
        Exception? lastHttpException = null;

        for (var attempt = 0; attempt < maxAttempts; attempt++)
        {
            // Read anew on each attempt, so the next try uses whatever host ServerUriManager
            // reports after TryUseAlternateHost.
            var baseUri = ServerUriManager.RestServerUri;
            try
            {
                LogHelper.Log($"[Auth] HTTP attempt {attempt + 1}/{maxAttempts}. host={baseUri}");
                return await sender(baseUri).ConfigureAwait(false);
            }
            catch (HttpRequestException ex)
            {
                lastHttpException = ex;
                LogHelper.Log($"[Auth] HTTP attempt {attempt + 1}/{maxAttempts} failed: {ex.Message}");

                // Rethrows when the error is not a connection or timeout, when no alternate host
                // is accepted, or on the last attempt; TryUseAlternateHost is still called on the
                // last attempt because the count is tested after it. With two hosts, attempt 1
                // fails with a connection error, the switch succeeds and attempt 2 runs; if that
                // also fails, its exception is rethrown.
                if (!ServerUriManager.IsConnectionOrTimeout(ex) ||
                    !ServerUriManager.TryUseAlternateHost(baseUri, "Auth API HTTP error", ex) ||
                    attempt + 1 >= maxAttempts)
                {
                    throw;
                }
            }
            catch (TaskCanceledException ex)
            {
                lastHttpException = ex;
                LogHelper.Log($"[Auth] HTTP attempt {attempt + 1}/{maxAttempts} timed out or was canceled: {ex.Message}");

                // Same rule for timeouts and cancellations, with its own reason text passed to
                // TryUseAlternateHost.
                if (!ServerUriManager.IsConnectionOrTimeout(ex) ||
                    !ServerUriManager.TryUseAlternateHost(baseUri, "Auth API timeout", ex) ||
                    attempt + 1 >= maxAttempts)
                {
                    throw;
                }
            }
        }

        throw lastHttpException ?? new InvalidOperationException("HTTP request failed.");
    }

    /// <summary>
    /// Returns the fallback for an empty or whitespace body, the top-level message or errorMessage
    /// string from a JSON body, and the raw text when the body is not JSON.
    /// </summary>
    private static async Task<string> ReadErrorMessageAsync(HttpResponseMessage response, string fallback)
    {
        var raw = await response.Content.ReadAsStringAsync();

        if (string.IsNullOrWhiteSpace(raw))
            return fallback;

        try
        {
            using var doc = JsonDocument.Parse(raw);
            // message is tried before errorMessage, and the names match case-sensitively, so a
            // property spelled Message is not found.
            if (doc.RootElement.TryGetProperty("message", out var messageProp))
            {
                return messageProp.GetString() ?? fallback;
            }

            if (doc.RootElement.TryGetProperty("errorMessage", out var errorProp))
            {
                return errorProp.GetString() ?? fallback;
            }
        }
        catch (JsonException)
        {
            // return raw text if JSON parsing fails
            return raw;
        }

        // Valid JSON without either property, such as {"code":1}, yields the fallback.
        return fallback;
    }
}
