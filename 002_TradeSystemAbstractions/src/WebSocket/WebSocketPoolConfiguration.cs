namespace TradeSystem.Abstractions.WebSocket
{
    /// <summary>
    /// Limits for a pool that spreads stream subscriptions across several sockets.
    /// </summary>
    public sealed class WebSocketPoolConfiguration
    {
        /// <summary>
        /// At most this many streams share one socket. Once the limit is hit, another socket is
        /// needed, so 90 streams at the default of 30 means three sockets.
        /// </summary>
        public int MaxStreamsPerSocket { get; init; } = 30;
        /// <summary>
        /// Delay in milliseconds between successive subscribe sends. It spaces out bursts of
        /// subscriptions.
        /// </summary>
        public int SubscribeIntervalMs { get; init; } = 250;

        /// <summary>
        /// Grace-период (мс) для пустого сокета в пуле: сокет со всеми
        /// отменёнными подписками не закрывается сразу, а ждёт этот интервал — если за это время
        /// появится новый стрим, тот же сокет переиспользуется.
        /// </summary>
        public int EmptySocketGracePeriodMs { get; init; } = 15000;
    }
}
