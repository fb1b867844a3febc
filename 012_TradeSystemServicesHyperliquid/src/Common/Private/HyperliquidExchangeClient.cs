using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Core.Credentials;

namespace TradeSystem.Services.Hyperliquid.Common.Private;

/// <summary>
/// Подписанные действия Hyperliquid: POST <c>/exchange</c> с телом
/// <c>{"action", "nonce", "signature", "vaultAddress"}</c>. Действие подписывается
/// <see cref="HyperliquidSigner.SignL1Action"/> ключом API-кошелька (SecretKey) с nonce = время в мс.
/// Запрос проходит через общий бюджет веса REST (<see cref="HyperliquidInfoClient"/>) с высоким приоритетом.
/// </summary>
public sealed class HyperliquidExchangeClient
{
    /// <summary>Путь подписанных действий.</summary>
    public const string ExchangePath = "/exchange";

    private readonly HyperliquidInfoClient _info;
    private readonly bool _isMainnet;
    private readonly ILogger<HyperliquidExchangeClient> _logger;
    private long _lastNonce;

    /// <param name="info">REST-клиент того же хоста: его HttpClient и общий бюджет веса.</param>
    /// <param name="isMainnet">Источник подписи: mainnet ("a") или testnet ("b").</param>
    public HyperliquidExchangeClient(HyperliquidInfoClient info, bool isMainnet, ILogger<HyperliquidExchangeClient> logger)
    {
        _info = info;
        _isMainnet = isMainnet;
        _logger = logger;
    }

    /// <summary>
    /// Подписывает и отправляет действие. Возвращает весь ответ (данные — в <c>response.data</c>).
    /// Ответ <c>{"status":"err"}</c> — <see cref="HyperliquidApiException"/> с Kind «exchange»;
    /// HTTP-статус вне 2xx — с Kind «http» и <see cref="HyperliquidApiException.HttpStatus"/>.
    /// </summary>
    public async Task<JsonDocument> SendAsync(HyperliquidMap action, HyperliquidCredentials creds, CancellationToken ct, int weight = 1)
    {
        var nonce = NextNonce();
        var signature = HyperliquidSigner.SignL1Action(action, nonce, creds.SecretKey, _isMainnet);
        var body = HyperliquidMsgPack.ToJson(new HyperliquidMap()
            .With("action", action)
            .With("nonce", nonce)
            .With("signature", signature.ToMap())
            .With("vaultAddress", null));

        await _info.WaitTurnAsync(weight, HyperliquidRestPriority.High, ct).ConfigureAwait(false);

        using var content = new StringContent(body, Encoding.UTF8);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        using var response = await _info.Http.PostAsync(ExchangePath, content, ct).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            _logger.LogWarning("[REST] [Hyperliquid] /exchange {Status}: {Body}", (int)response.StatusCode,
                text.Length > 300 ? text[..300] + "…" : text);
            throw new HyperliquidApiException("http", string.IsNullOrWhiteSpace(text) ? response.ReasonPhrase ?? "HTTP " + (int)response.StatusCode : text,
                (int)response.StatusCode);
        }

        var document = JsonDocument.Parse(text);
        var root = document.RootElement;
        if (root.ValueKind == JsonValueKind.Object
            && string.Equals(HyperliquidJson.ReadString(root, "status"), "err", StringComparison.Ordinal))
        {
            var message = root.TryGetProperty("response", out var r) ? r.ToString() : text;
            document.Dispose();
            throw new HyperliquidApiException("exchange", message, (int)response.StatusCode);
        }

        return document;
    }

    /// <summary>Nonce — время в мс, строго возрастающее между вызовами.</summary>
    private long NextNonce()
    {
        while (true)
        {
            var last = Interlocked.Read(ref _lastNonce);
            var next = Math.Max(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), last + 1);
            if (Interlocked.CompareExchange(ref _lastNonce, next, last) == last)
                return next;
        }
    }
}
