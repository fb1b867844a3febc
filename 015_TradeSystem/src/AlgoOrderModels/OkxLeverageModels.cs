/*
 * Defines the JSON shapes for a leverage-setting call and its reply. A LeverageRequest is
 * serialized under the listed property names. The reply deserializes into ApiListResponse, whose
 * Data holds one LeverageItem per returned entry. ApiStatus carries only the code and message
 * pair.
 */
namespace AlgoOrderModels
{
    using System.Collections.Generic;
    using System.Text.Json.Serialization;
    using App.Strings;

    /// <summary>
    /// 杠杆请求。
    /// </summary>
    internal sealed class LeverageRequest
    {
        /// <summary>
        /// Defaults to empty rather than null, so a request built without an instrument still
        /// writes a string value.
        /// </summary>
        [JsonPropertyName("instId")]
        public string InstId { get; set; } = string.Empty;

        [JsonPropertyName("lever")]
        public string Lever { get; set; } = StringTable.GetString45();

        [JsonPropertyName("mgnMode")]
        public string MgnMode { get; set; } = StringTable.GetString46();

        /// <summary>
        /// Only this request property is dropped from the JSON when null; the others start with
        /// non-null defaults and are written.
        /// </summary>
        [JsonPropertyName("posSide")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? PosSide { get; set; }
    }

    /// <summary>
    /// 应答状态。
    /// </summary>
    internal sealed class ApiStatus
    {
        [JsonPropertyName("code")]
        public string? Code { get; set; }

        [JsonPropertyName("msg")]
        public string? Msg { get; set; }
    }

    /// <summary>
    /// 杠杆设置应答。
    /// </summary>
    internal sealed class ApiListResponse
    {
        [JsonPropertyName("code")]
        public string? Code { get; set; }

        [JsonPropertyName("msg")]
        public string? Msg { get; set; }

        /// <summary>
        /// Null when the reply has no data array, so readers must check before iterating.
        /// </summary>
        [JsonPropertyName("data")]
        public List<LeverageItem>? Data { get; set; }
    }

    /// <summary>
    /// 杠杆设置应答数据。
    /// </summary>
    internal sealed class LeverageItem
    {
        [JsonPropertyName("instId")]
        public string? InstId { get; set; }

        [JsonPropertyName("lever")]
        public string? Lever { get; set; }

        [JsonPropertyName("mgnMode")]
        public string? MgnMode { get; set; }

        [JsonPropertyName("posSide")]
        public string? PosSide { get; set; }
    }
}
