/*
 * Holds the account's position mode, Hedge or OneWay, which it fetches with a signed GET through
 * the base signed HTTP service. InitializeAsync fetches unconditionally, while RefreshIfStaleAsync
 * fetches only after 30 seconds have passed since the last successful fetch. A semaphore taken
 * without waiting lets only one fetch run at a time, and a separate lock guards the cached fields
 * for readers. Missing credentials and failed requests are logged and leave the cached state
 * unchanged, so Current reports Hedge until the first success. A nested converter accepts the mode
 * as a number, a string or an object.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using App.Strings;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Services.Mexc.Common;

namespace TradeSystem.Services.Mexc.Futures.Trading;

/// <summary>
/// Кэширует текущий режим позиций аккаунта на бирже: hedge (двусторонний) или one-way.
/// Через <see cref="RefreshIfStaleAsync" /> обновляется не чаще, чем раз в 30 секунд.
/// </summary>
public sealed class MexcFuturesPositionModeCache(
    System.Net.Http.HttpClient httpClient,
    ICredentialStorage credentialStorage,
    ILogger<MexcFuturesPositionModeCache> logger,
    IServerTimeSynchronizer timeSynchronizer) : BaseMexcFuturesSignedHttpService(httpClient, logger, timeSynchronizer)
{
    /// <inheritdoc />
    protected override string MarketTypeLabel => StringTable.GetString510();

    /// <summary>Hedge: одновременно длинная и короткая позиция.</summary>
    public const int Hedge = 1;

    /// <summary>One-way: единственная позиция по символу.</summary>
    public const int OneWay = 2;

    /// <summary>
    /// Example: after a successful fetch at t=0, a call at t=20s skips the fetch and a call from
    /// t=30s fetches again.
    /// </summary>
    private static readonly TimeSpan Lifetime = TimeSpan.FromSeconds(30);

    private readonly object _gate = new();
    private readonly ICredentialStorage _credentialStorage = credentialStorage;
    /// <summary>
    /// Serves as a try-lock in place of _gate, because a monitor lock cannot be held across the
    /// awaits in RefreshAsync.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);
    private bool _isInitialized;
    private int _current = Hedge;
    /// <summary>
    /// MinValue makes the first RefreshIfStaleAsync call always stale; the field changes only on
    /// success, so a failed fetch is retried on the next call.
    /// </summary>
    private DateTimeOffset _lastRefreshAt = DateTimeOffset.MinValue;

    /// <summary>Текущий кэшированный режим. Возвращает <see cref="Hedge" />, если ещё не инициализирован.</summary>
    public int Current
    {
        get
        {
            lock (_gate)
            {
                return _current;
            }
        }
    }

    /// <summary>Признак, что текущий режим — hedge.</summary>
    public bool IsHedge => Current == Hedge;

    /// <summary>True, если кэш уже загружен (была хотя бы одна успешная выборка с биржи).</summary>
    public bool IsInitialized
    {
        get
        {
            lock (_gate)
            {
                return _isInitialized;
            }
        }
    }

    /// <summary>Загружает режим с биржи. Ошибка запроса логируется и подавляется.</summary>
    /// <param name="cancellationToken">Токен отмены.</param>
    /// <returns>Задача.</returns>
    public Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        return RefreshAsync(cancellationToken);
    }

    /// <summary>
    /// Обновляет кэш, если прошло не менее <see cref="Lifetime" /> с момента последнего обновления.
    /// </summary>
    /// <param name="cancellationToken">Токен отмены.</param>
    /// <returns>Задача.</returns>
    public async Task RefreshIfStaleAsync(CancellationToken cancellationToken = default)
    {
        DateTimeOffset lastRefreshAt;
        lock (_gate)
        {
            lastRefreshAt = _lastRefreshAt;
        }

        // Two callers can pass this check at the same time; the semaphore in RefreshAsync makes
        // the later one return without sending a second request.
        if (DateTimeOffset.UtcNow - lastRefreshAt < Lifetime)
        {
            return;
        }

        await RefreshAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task RefreshAsync(CancellationToken cancellationToken)
    {
        // A zero timeout returns false at once when another refresh holds the semaphore, so this
        // caller finishes without waiting for that refresh's result; a token that is already
        // cancelled throws here, before the try block.
        if (!await _refreshLock.WaitAsync(0, cancellationToken).ConfigureAwait(false))
        {
            return;
        }

        try
        {
            try
            {
                TradeSystem.Core.Credentials.ExchangeCredentials? credentials = await _credentialStorage.Get(StringTable.GetString1()).ConfigureAwait(false);
                // Returning here skips the state update, including _lastRefreshAt, so the next
                // stale check tries again.
                if (credentials is null || !credentials.IsValid)
                {
                    Logger.LogDebug(StringTable.CachedString783());
                    return;
                }

                PositionModeResponse response = await GetSigned<PositionModeResponse>(
                        StringTable.CachedString784(),
                        string.Empty,
                        credentials,
                        cancellationToken)
                    .ConfigureAwait(false);

                // Only an exact OneWay value selects one-way mode; 0 from an unparseable reply, or
                // any unknown number, becomes Hedge.
                int next = response.PositionMode == OneWay ? OneWay : Hedge;
                // Mode, initialized flag and timestamp are written in one locked block; a change
                // of mode is logged at Information level and an unchanged mode at Debug.
                lock (_gate)
                {
                    int previous = _current;
                    _current = next;
                    _isInitialized = true;
                    _lastRefreshAt = DateTimeOffset.UtcNow;
                    if (previous != next)
                    {
                        Logger.LogInformation(StringTable.CachedString785(), previous == Hedge ? StringTable.CachedString787() : StringTable.CachedString786(), next == Hedge ? StringTable.CachedString787() : StringTable.CachedString786(), next == Hedge ? StringTable.CachedString787() : StringTable.CachedString786());
                    }
                    else
                    {
                        Logger.LogDebug(StringTable.CachedString788(), next == Hedge ? StringTable.CachedString787() : StringTable.CachedString786());
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including cancellation during the request, is logged and
                // swallowed here, and the previous mode and timestamp stay in place.
                Logger.LogWarning(ex, StringTable.CachedString789());
            }
        }
        finally
        {
            // The release sits in finally so that the early return for missing credentials also
            // frees the semaphore.
            _ = _refreshLock.Release();
        }
    }

    [JsonConverter(typeof(PositionModeResponseConverter))]
    private sealed class PositionModeResponse
    {
        public int PositionMode { get; set; }
    }

    /// <summary>
    /// Принимает <c>positionMode</c> в разных формах: число, строка или объект с полем режима.
    /// </summary>
    private sealed class PositionModeResponseConverter : JsonConverter<PositionModeResponse>
    {
        public override PositionModeResponse? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            switch (reader.TokenType)
            {
                case JsonTokenType.Number:
                    {
                        // GetInt32 throws for a non-integer or out-of-range number such as 1.5,
                        // and that exception reaches the catch in RefreshAsync.
                        return new PositionModeResponse { PositionMode = reader.GetInt32() };
                    }

                case JsonTokenType.String:
                    {
                        string? s = reader.GetString();
                        // For example, "2" gives 2, while "abc" or a null string gives 0, which is
                        // later treated as Hedge.
                        return new PositionModeResponse { PositionMode = int.TryParse(s, out int v) ? v : 0 };
                    }

                case JsonTokenType.StartObject:
                    {
                        int parsed = 0;
                        while (reader.Read())
                        {
                            if (reader.TokenType == JsonTokenType.EndObject)
                            {
                                break;
                            }

                            if (reader.TokenType == JsonTokenType.PropertyName)
                            {
                                // The name is compared before Read moves the reader onto the
                                // property's value. Skip then passes over a non-matching value,
                                // including nested objects or arrays, so their inner property
                                // names are not scanned.
                                bool isProp = reader.ValueTextEquals(StringTable.CachedString782());
                                _ = reader.Read();
                                if (!isProp)
                                {
                                    reader.Skip();
                                    continue;
                                }

                                // If the mode property appears more than once, the last occurrence
                                // wins; a value that is neither a string nor a number gives 0.
                                parsed = reader.TokenType switch
                                {
                                    JsonTokenType.String => int.TryParse(reader.GetString(), out int s) ? s : 0,
                                    JsonTokenType.Number => reader.GetInt32(),
                                    _ => 0,
                                };
                            }
                        }

                        return new PositionModeResponse { PositionMode = parsed };
                    }

                default:
                    {
                        // Arrays, booleans and other tokens raise JsonException, which
                        // RefreshAsync logs as a failed refresh.
                        throw new JsonException($"{StringTable.GetString308()}{reader.TokenType}{StringTable.CachedString781()}");
                    }
            }
        }

        public override void Write(Utf8JsonWriter writer, PositionModeResponse value, JsonSerializerOptions options)
        {
            // Writes the object form with the same property name the reader matches, so the
            // written output reads back through the StartObject branch.
            writer.WriteStartObject();
            writer.WriteNumber(StringTable.CachedString782(), value.PositionMode);
            writer.WriteEndObject();
        }
    }
}
