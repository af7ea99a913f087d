/*
 * Fetches a user's subscriptions from the REST server with retries, decrypts and deserializes the
 * response, and converts end dates from Moscow time to local time. RefreshSubscriptionsAsync
 * stores the result in a static list that the lookup methods read. Until a refresh succeeds, or
 * after one fails, that list is empty.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Rest;

namespace Melvalin.Avalonia.Services;

internal static class SubscriptionService
{
    private static readonly HttpClient HttpClient = HttpClientProvider.GetClient();
    private static List<UserSubscriptionResponse> _subscriptions = new();

    public static async Task<List<UserSubscriptionResponse>> GetSubscriptionsAsync(string userId)
    {
        var response = await HttpRetryHelper.RunWithRetryAsync(() =>
        {
            var url = ServerUriManager.RestServerUri + $"/api/subscriptions/v2/{Uri.EscapeDataString(userId)}";
            return HttpClient.GetAsync(url);
        }).ConfigureAwait(false);
        var json = EncryptionUtils.Decrypt(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        // A response body of JSON null becomes an empty list instead of null.
        var subscriptions = JsonSerializer.Deserialize<List<UserSubscriptionResponse>>(json, options) ?? new();
        ConvertMoscowDatesToLocal(subscriptions);
        return subscriptions;
    }

    public static async Task RefreshSubscriptionsAsync(string userId)
    {
        try
        {
            // A successful refresh replaces the whole list; any failure empties it, so lookups
            // then find no subscription.
            _subscriptions = await GetSubscriptionsAsync(userId).ConfigureAwait(false);
        }
        catch
        {
            _subscriptions = new();
        }
    }

    /// <summary>
    /// Returns the first cached subscription of the given type, or null when none is cached.
    /// </summary>
    public static UserSubscriptionResponse? GetSubscriptionByType(SubscriptionType type) =>
        _subscriptions.FirstOrDefault(x => x.SubscriptionType == type);

    public static bool IsSubscriptionExists(string? userId, SubscriptionType type)
    {
        if (string.IsNullOrWhiteSpace(userId))
            return false;
        // A blank user id gives false. Otherwise a subscription is active only while its EndDate,
        // already converted to local time, is later than the local now.
        return _subscriptions.Any(x => x.SubscriptionType == type && x.EndDate > DateTime.Now);
    }

    private static void ConvertMoscowDatesToLocal(List<UserSubscriptionResponse> subscriptions)
    {
        TimeZoneInfo? moscowTimeZone = null;
        try
        {
            // If this time zone cannot be found, the exception is swallowed and all end dates stay
            // unconverted.
            moscowTimeZone = TimeZoneInfo.FindSystemTimeZoneById("Russian Standard Time");
        }
        catch
        {
        }

        if (moscowTimeZone == null)
            return;

        foreach (var subscription in subscriptions)
        {
            // The kind is forced to Unspecified because ConvertTime throws when a Local or Utc
            // kind does not match the source zone. Example: 12:00 Moscow (UTC+3) becomes 10:00 on
            // a UTC+1 machine.
            var unspecified = DateTime.SpecifyKind(subscription.EndDate, DateTimeKind.Unspecified);
            subscription.EndDate = TimeZoneInfo.ConvertTime(unspecified, moscowTimeZone, TimeZoneInfo.Local);
        }
    }
}
