/*
 * Calls the payment endpoints through BackendRequest. Each method catches every exception, logs it
 * and returns null or false, so a failure looks the same to the caller as an empty reply. The
 * payment type and coupon calls take the user id from AppState, while the link and status calls
 * take it from the caller. Reply bodies bind to small private records, and each method reads only
 * the field it needs.
 */
using System.Net.Http;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Rest;

internal sealed class PaymentStatusResponse
{
    /// <summary>
    /// processing, pending, succeeded or canceled.
    /// </summary>
    public string? Status { get; set; }
}

/// <summary>
/// Billing calls of the balance panel. Every failure gives null/false, never a paid state.
/// </summary>
internal sealed class PaymentApiService
{
    private sealed record CouponResult(bool Success);

    private sealed record PurchaseLink(string? Url);

    public async Task<PaymentTypeResponseDto?> CheckPaymentTypeAsync()
    {
        try
        {
            return await BackendRequest.SendAsync<PaymentTypeResponseDto>(
                HttpMethod.Get, "/api/payment/type" + BackendRequest.Query(("userId", AppState.UserId))).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LogHelper.Log("[Payment] Payment type request failed: " + ex.Message, ex);
            return null;
        }
    }

    public async Task<bool> ApplyCouponAsync(string coupon)
    {
        try
        {
            var result = await BackendRequest.SendAsync<CouponResult>(
                HttpMethod.Post, "/api/payment/coupon", new { userId = AppState.UserId, coupon }).ConfigureAwait(false);
            // False covers a failed request, an empty body and an explicit success of false; only
            // a success of true from the server gives true.
            return result?.Success == true;
        }
        catch (Exception ex)
        {
            LogHelper.Log("[Payment] Coupon request failed: " + ex.Message, ex);
            return false;
        }
    }

    public async Task<string?> GetPurchaseLinkAsync(string userId, string language, bool renewal)
    {
        try
        {
            // Query values are escaped, and renewal is sent as the lowercase text true or false.
            var link = await BackendRequest.SendAsync<PurchaseLink>(HttpMethod.Get, "/api/payment/link" + BackendRequest.Query(
                ("userId", userId), ("lang", language), ("renewal", renewal ? "true" : "false"))).ConfigureAwait(false);
            return link?.Url;
        }
        catch (Exception ex)
        {
            LogHelper.Log("[Payment] Purchase link request failed: " + ex.Message, ex);
            return null;
        }
    }

    public async Task<PaymentStatusResponse?> GetLastPaymentStatusAsync(string userId, long secondsSinceStart)
    {
        try
        {
            // The seconds value is formatted with the invariant culture, so the number text does
            // not depend on the user's locale.
            return await BackendRequest.SendAsync<PaymentStatusResponse>(HttpMethod.Get, "/api/payment/last-status" + BackendRequest.Query(
                ("userId", userId), ("secondsSinceStart", secondsSinceStart.ToString(System.Globalization.CultureInfo.InvariantCulture)))).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LogHelper.Log("[Payment] Payment status request failed: " + ex.Message, ex);
            return null;
        }
    }
}
