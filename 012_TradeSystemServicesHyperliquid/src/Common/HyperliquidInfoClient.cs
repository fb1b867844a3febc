using System.Net.Http.Headers;
using System.Text;
using Microsoft.Extensions.Logging;

namespace TradeSystem.Services.Hyperliquid.Common;

/// <summary>
/// REST-клиент Hyperliquid: POST <see cref="HyperliquidExchange.InfoPath"/> с JSON-телом
/// (эндпоинт выбирается полем <c>type</c>). Все запросы — и <c>/info</c>, и подписанные
/// <c>/exchange</c> — проходят через общий бюджет веса (<see cref="WeightPerMinute"/> в минуту):
/// запрос с весом ждёт, пока бюджет восстановится, а ожидающие с более высоким
/// <see cref="HyperliquidRestPriority"/> проходят первыми.
/// </summary>
public sealed class HyperliquidInfoClient
{
    /// <summary>Бюджет веса REST-запросов биржи в минуту (на IP).</summary>
    public const int WeightPerMinute = 1200;

    private const double RefillPerMs = WeightPerMinute / 60_000.0;

    private readonly HttpClient _http;
    private readonly ILogger<HyperliquidInfoClient> _logger;
    private readonly object _sync = new();
    private readonly SortedSet<(HyperliquidRestPriority Priority, long Seq)> _waiting = new();
    private double _tokens = WeightPerMinute;
    private long _lastRefillTicks = Environment.TickCount64;
    private long _seq;

    /// <param name="http">HttpClient с BaseAddress REST-хоста (https://api.hyperliquid.xyz).</param>
    public HyperliquidInfoClient(HttpClient http, ILogger<HyperliquidInfoClient> logger)
    {
        _http = http;
        _logger = logger;
    }

    /// <summary>HttpClient REST-хоста (общий с <c>/exchange</c>).</summary>
    internal HttpClient Http => _http;

    /// <summary>
    /// POST <c>/info</c> с телом <paramref name="body"/>; возвращает текст ответа.
    /// Статус вне 2xx — <see cref="HttpRequestException"/> со статусом.
    /// </summary>
    public async Task<string> PostAsync(string body, int weight, HyperliquidRestPriority priority, CancellationToken cancellationToken)
    {
        await WaitTurnAsync(weight, priority, cancellationToken).ConfigureAwait(false);

        using var content = new StringContent(body, Encoding.UTF8);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        using var response = await _http.PostAsync(HyperliquidExchange.InfoPath, content, cancellationToken).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            _logger.LogWarning("[REST] [Hyperliquid] /info {Status}: {Body}", (int)response.StatusCode,
                text.Length > 300 ? text[..300] + "…" : text);
            throw new HttpRequestException($"Hyperliquid /info {(int)response.StatusCode}: {text}", null, response.StatusCode);
        }

        return text;
    }

    /// <summary>
    /// Ждёт, пока в общем бюджете наберётся <paramref name="weight"/> (не больше всего бюджета),
    /// и списывает его. Очередь упорядочена по приоритету, затем по времени прихода.
    /// </summary>
    internal async Task WaitTurnAsync(int weight, HyperliquidRestPriority priority, CancellationToken cancellationToken)
    {
        var cost = Math.Clamp(weight, 1, WeightPerMinute);
        var ticket = (priority, Interlocked.Increment(ref _seq));
        lock (_sync)
            _waiting.Add(ticket);

        try
        {
            while (true)
            {
                TimeSpan delay;
                lock (_sync)
                {
                    var now = Environment.TickCount64;
                    _tokens = Math.Min(WeightPerMinute, _tokens + (now - _lastRefillTicks) * RefillPerMs);
                    _lastRefillTicks = now;

                    if (_waiting.Min == ticket)
                    {
                        if (_tokens >= cost)
                        {
                            _tokens -= cost;
                            _waiting.Remove(ticket);
                            return;
                        }

                        delay = TimeSpan.FromMilliseconds(Math.Ceiling((cost - _tokens) / RefillPerMs));
                    }
                    else
                    {
                        // Впереди есть запрос важнее или раньше — ждём своей очереди.
                        delay = TimeSpan.FromMilliseconds(20);
                    }
                }

                await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
            }
        }
        catch
        {
            lock (_sync)
                _waiting.Remove(ticket);
            throw;
        }
    }
}
