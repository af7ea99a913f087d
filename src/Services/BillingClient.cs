/*
 * Calls the REST server's billing endpoints to start a user's billing session, end it, and read
 * the last billing history entry. Each request is handed as a delegate to HttpRetryHelper and uses
 * the shared client from HttpClientProvider. Every failure, including a non-success status, is
 * logged and returned as false or null rather than thrown, so callers must check the result.
 */
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Rest;
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace Melvalin.Avalonia.Services;

internal sealed class BillingClient
{
    private readonly HttpClient _httpClient = HttpClientProvider.GetClient();

    public async Task<bool> StartSessionAsync(string userId, SttModel sttModel)
    {
        try
        {
            // userId is URL-escaped, while the STT model and domain are inserted by their ToString
            // names.
            using var response = await HttpRetryHelper.RunWithRetryAsync(() =>
            _httpClient.PostAsync(
                $"{Const.REST_SERVER_URI}/billing/session/start?userId={Uri.EscapeDataString(userId)}&sttModel={sttModel}&domain={ClientDomainSettings.CurrentDomain}",
                content: null)).ConfigureAwait(false);
            // A non-2xx reply becomes an exception here, so it reaches the catch and yields false.
            response.EnsureSuccessStatusCode();
            return true;
        }
        catch (Exception ex)
        {
            LogHelper.Log("Billing session start failed: " + ex.Message);
            return false;
        }
    }

    public async Task<bool> EndSessionAsync(string userId, ApplicationMode appMode, string clientVersion)
    {
        try
        {
            // userId and clientVersion are escaped; appMode and the domain go in by name.
            using var response = await HttpRetryHelper.RunWithRetryAsync(() =>
            _httpClient.PostAsync(
                $"{Const.REST_SERVER_URI}/billing/session/end?userId={Uri.EscapeDataString(userId)}&appMode={appMode}&clientVersion={Uri.EscapeDataString(clientVersion)}&domain={ClientDomainSettings.CurrentDomain}",
                content: null)).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            return true;
        }
        catch (Exception ex)
        {
            LogHelper.Log("Billing session end failed: " + ex.Message);
            return false;
        }
    }

    public async Task<LastBillingHistoryDto?> GetLastHistoryAsync(string userId, string action, string mode)
    {
        try
        {
            using var response = await HttpRetryHelper.RunWithRetryAsync(() =>
            _httpClient.GetAsync(
                $"{Const.REST_SERVER_URI}/billing/last_history?userId={Uri.EscapeDataString(userId)}&action={Uri.EscapeDataString(action)}&mode={Uri.EscapeDataString(mode)}")).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            // With no options the body is read with web defaults, so property names match
            // case-insensitively; a JSON null body also gives null.
            return await response.Content.ReadFromJsonAsync<LastBillingHistoryDto>().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LogHelper.Log("Last billing history load failed: " + ex.Message);
            return null;
        }
    }
}

/// <summary>
/// The two second counts read from the last_history reply.
/// </summary>
internal sealed class LastBillingHistoryDto
{
    public long ActualSeconds { get; set; }
    public long BillingSeconds { get; set; }
}
