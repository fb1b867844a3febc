using System;

namespace TradeSystem.Abstractions.WebSocket
{
    /// <summary>
    /// WebSocket-клиент для подключения к бирже.
    /// </summary>
    public interface IWebSocketClient
    {
        /// <summary>
        /// Подписаться на стрим; возвращает объект, освобождение которого отменяет подписку.
        /// </summary>
        IDisposable Subscribe(string stream, Action<string> onMessage);

        /// <summary>
        /// Прединициализация соединения до первой подписки.
        /// Дефолт — no-op.
        /// </summary>
        public void Prewarm() { }

        /// <summary>
        /// Повторно отправить подписку на указанный стрим без переподключения сокета.
        /// Дефолт ничего не делает.
        /// </summary>
        /// <param name="stream">Полное имя стрима (как в Subscribe).</param>
        public void ResendSubscribe(string stream) { }
    }
}
