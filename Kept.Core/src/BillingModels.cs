/*
 * Records for billing products, prices, promo redemptions and entitlement status. Only
 * BillingPrice carries logic: it formats its minor-unit amount as a display string.
 */
using System;
using System.Collections.Generic;

namespace Kept.Core;

public sealed record BillingProduct(
    string Code,
    string Name,
    string Description,
    int SeatLimit,
    IReadOnlyList<BillingPrice> Prices);

public sealed record BillingPrice(
    string Period,
    long AmountMinor,
    string Currency,
    int TrialDays,
    bool Available)
{
    public string Display()
    {
        // A null currency is treated as USD.
        var code = (Currency ?? "USD").ToUpperInvariant();
        var zeroDecimal = code is "JPY" or "KRW" or "VND" or "CLP" or "ISK" or "UGX";
        var decimals = zeroDecimal ? 0 : 2;
        // AmountMinor is in the currency's smallest unit, so 1999 in USD gives 19.99 and shows as
        // $19.99. The same 1999 in JPY has no decimals and shows as JPY 1,999.
        var value = AmountMinor / (decimal)Math.Pow(10, decimals);
        var symbol = code switch
        {
            "USD" => "$",
            "EUR" => "€",
            "GBP" => "£",
            _ => code + " " // no sensible symbol known — show the code, keep the space
        };
        return symbol + value.ToString("N" + decimals, System.Globalization.CultureInfo.InvariantCulture);
    }
}

public sealed record PromoRedemption(string Kind, int? Percent = null, DateTimeOffset? ExpiresAt = null);

public sealed record EntitlementResponse(
    bool Active,
    string? Plan = null,
    string? Role = null,
    string? Status = null);
