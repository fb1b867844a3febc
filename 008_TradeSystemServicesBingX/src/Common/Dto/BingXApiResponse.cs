using System.Text.Json.Serialization;

namespace TradeSystem.Services.BingX.Common.Dto;

/// <summary>
/// Обёртка ответов BingX API: { "code": 0, "msg": "success", "data": ... }.
/// </summary>
public sealed class BingXApiResponse<T>
{
	/// <summary>Код ответа. 0 — успешный запрос.</summary>
	[JsonPropertyName("code")]
	[JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
	public long Code { get; set; }

	/// <summary>Сообщение от сервера.</summary>
	[JsonPropertyName("msg")]
	public string? Msg { get; set; }

	/// <summary>Полезная нагрузка ответа.</summary>
	[JsonPropertyName("data")]
	public T? Data { get; set; }
}
