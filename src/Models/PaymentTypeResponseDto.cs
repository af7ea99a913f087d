namespace Melvalin.Avalonia.Models;

/// <summary>
/// How the user pays: Coupon means a coupon code is asked for (Message is the prompt text)
/// instead of opening the purchase page.
/// </summary>
internal sealed class PaymentTypeResponseDto
{
    public bool Coupon { get; set; }

    public string? Message { get; set; }
}
