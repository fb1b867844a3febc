/*
 * Describes the JSON shapes of Bybit instruments-info and closed-PnL responses, which
 * System.Text.Json fills by property name. An instruments response nests an envelope, a result and
 * a list of InstrumentInfo; each entry keeps its price and lot filters as raw strings. A
 * closed-PnL response deserializes into RawClosedPnlRecord rows plus a nextPageCursor string.
 * ClosedPnlRecord then turns each row into typed, non-null values behind IClosedPnl.
 */
namespace Bybit.Payloads;

using System.Text.Json.Serialization;
using TradeSystem.Abstractions.Position;

// ─── Response models ──────────────────────────────────────────────────────────

internal sealed class InstrumentsEnvelope
{
    [JsonPropertyName("retCode")]
    public int RetCode { get; set; }

    [JsonPropertyName("result")]
    public InstrumentsResult? Result { get; set; }
}

internal sealed class InstrumentsResult
{
    [JsonPropertyName("list")]
    public List<InstrumentInfo>? List { get; set; }
}

internal sealed class InstrumentInfo
{
    [JsonPropertyName("symbol")]
    public string? Symbol { get; set; }

    [JsonPropertyName("baseCoin")]
    public string? BaseCoin { get; set; }

    [JsonPropertyName("quoteCoin")]
    public string? QuoteCoin { get; set; }

    [JsonPropertyName("status")]
    public string? Status { get; set; }

    /// <summary>
    /// The filter values stay as text here and no numeric parsing happens in these classes, so
    /// callers must parse tickSize and the precisions themselves.
    /// </summary>
    [JsonPropertyName("priceFilter")]
    public PriceFilterInfo? PriceFilter { get; set; }

    [JsonPropertyName("lotSizeFilter")]
    public LotSizeFilterInfo? LotSizeFilter { get; set; }
}

internal sealed class PriceFilterInfo
{
    [JsonPropertyName("tickSize")]
    public string? TickSize { get; set; }
}

internal sealed class LotSizeFilterInfo
{
    [JsonPropertyName("basePrecision")]
    public string? BasePrecision { get; set; }

    [JsonPropertyName("quotePrecision")]
    public string? QuotePrecision { get; set; }
}

/// <summary>Closed PnL entry from Bybit v5 closed-pnl endpoint.</summary>
internal sealed class ClosedPnlRecord : IClosedPnl
{
    public string Symbol { get; }
    public string Side { get; }
    public decimal Qty { get; }
    public decimal ClosedSize { get; }
    public decimal AvgEntryPrice { get; }
    public decimal AvgExitPrice { get; }
    public decimal ClosedPnl { get; }
    public decimal Leverage { get; }
    public decimal OpenFee { get; }
    public decimal CloseFee { get; }
    public long CreatedTime { get; }
    public string OrderType { get; }

    /// <summary>
    /// Null strings become empty and missing or unparseable numbers become 0. Consumers never see
    /// null, but they cannot tell an absent field from a real zero.
    /// </summary>
    public ClosedPnlRecord(RawClosedPnlRecord raw)
    {
        Symbol = raw.Symbol ?? string.Empty;
        Side = raw.Side ?? string.Empty;
        OrderType = raw.OrderType ?? string.Empty;
        Qty = Decimal(raw.Qty);
        ClosedSize = Decimal(raw.ClosedSize);
        AvgEntryPrice = Decimal(raw.AvgEntryPrice);
        AvgExitPrice = Decimal(raw.AvgExitPrice);
        ClosedPnl = Decimal(raw.ClosedPnl);
        Leverage = Decimal(raw.Leverage);
        OpenFee = Decimal(raw.OpenFee);
        CloseFee = Decimal(raw.CloseFee);
        // The TryParse result is ignored, so a missing or non-numeric timestamp leaves ts at its
        // default and CreatedTime becomes 0. For example, "12345" gives 12345 and "abc" gives 0.
        long.TryParse(raw.CreatedTime, out var ts);
        CreatedTime = ts;
    }

    /// <summary>
    /// NumberStyles.Any with the invariant culture accepts a sign, an exponent and thousands
    /// separators. For example, "-1.5E2" gives -150, "1,234.5" gives 1234.5, and null or "" give 0.
    /// </summary>
    private static decimal Decimal(string? s) =>
        decimal.TryParse(s, System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0m;
}

/// <summary>
/// Unlike InstrumentsEnvelope, this response also captures retMsg, the text sent with retCode.
/// </summary>
internal sealed class ClosedPnlResponse
{
    [JsonPropertyName("retCode")]
    public int RetCode { get; set; }

    [JsonPropertyName("retMsg")]
    public string? RetMsg { get; set; }

    [JsonPropertyName("result")]
    public ClosedPnlResult? Result { get; set; }
}

internal sealed class ClosedPnlResult
{
    /// <summary>
    /// Raw rows are RawClosedPnlRecord. They become ClosedPnlRecord only through its constructor.
    /// </summary>
    [JsonPropertyName("list")]
    public List<RawClosedPnlRecord>? List { get; set; }

    /// <summary>
    /// This is carried as the raw string from the response and is not interpreted here.
    /// </summary>
    [JsonPropertyName("nextPageCursor")]
    public string? NextPageCursor { get; set; }

    [JsonPropertyName("category")]
    public string? Category { get; set; }
}
