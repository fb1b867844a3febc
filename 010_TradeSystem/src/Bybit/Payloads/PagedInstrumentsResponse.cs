/*
 * Deserialization shapes for a paged instruments reply: a status code plus a result that holds a
 * list of linear instrument records and a cursor string for fetching the next page.
 */
namespace Bybit.Payloads;

internal sealed class PagedInstrumentsResult
{
    [System.Text.Json.Serialization.JsonPropertyName("list")]
    public List<LinearInstrumentInfo>? List { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("nextPageCursor")]
    public string? NextPageCursor { get; set; }
}

internal sealed class PagedInstrumentsResponse
{
    [System.Text.Json.Serialization.JsonPropertyName("retCode")]
    public int RetCode { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("result")]
    public PagedInstrumentsResult? Result { get; set; }
}
