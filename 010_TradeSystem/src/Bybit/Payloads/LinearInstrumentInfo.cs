/*
 * Shapes for reading linear instrument metadata from JSON with System.Text.Json, each property
 * bound to its camelCase key. Price, quantity and leverage limits hang off the instrument as three
 * nested filter objects. All values, numeric limits included, stay as nullable strings, so a
 * missing key leaves null and any number parsing falls to the caller.
 */
namespace Bybit.Payloads;

using System.Text.Json.Serialization;

internal sealed class LinearInstrumentInfo
{
    [JsonPropertyName("symbol")]
    public string? Symbol { get; set; }

    [JsonPropertyName("baseCoin")]
    public string? BaseCoin { get; set; }

    [JsonPropertyName("quoteCoin")]
    public string? QuoteCoin { get; set; }

    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("contractType")]
    public string? ContractType { get; set; }

    [JsonPropertyName("symbolType")]
    public string? SymbolType { get; set; }

    /// <summary>
    /// Null when the payload has no "priceFilter" object, so readers must check before reaching
    /// TickSize.
    /// </summary>
    [JsonPropertyName("priceFilter")]
    public LinearPriceFilterInfo? PriceFilter { get; set; }

    [JsonPropertyName("lotSizeFilter")]
    public LinearLotSizeFilterInfo? LotSizeFilter { get; set; }

    [JsonPropertyName("leverageFilter")]
    public LeverageFilterInfo? LeverageFilter { get; set; }
}

internal sealed class LinearPriceFilterInfo
{
    [JsonPropertyName("tickSize")]
    public string? TickSize { get; set; }
}

internal sealed class LinearLotSizeFilterInfo
{
    [JsonPropertyName("qtyStep")]
    public string? QtyStep { get; set; }
}

internal sealed class LeverageFilterInfo
{
    /// <summary>
    /// Kept as text, so a value such as "1.00" reaches the caller unparsed.
    /// </summary>
    [JsonPropertyName("minLeverage")]
    public string? MinLeverage { get; set; }

    [JsonPropertyName("maxLeverage")]
    public string? MaxLeverage { get; set; }

    [JsonPropertyName("leverageStep")]
    public string? LeverageStep { get; set; }
}
