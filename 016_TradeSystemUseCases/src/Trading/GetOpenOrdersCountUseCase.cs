/*
 * Keeps a running total of active exchange orders plus stop/take entries, and raises CountChanged
 * only when that total differs from the last announced value. The constructor seeds order keys
 * from the store's active orders, then subscribes to the store's Changed event and the stop-take
 * manager's Changes stream. Each handler edits one of two key sets under syncRoot and then calls
 * NotifyIfCountChanged. Dispose detaches both subscriptions, and events that arrive after it are
 * ignored.
 */
namespace TradeSystem.UseCases.Trading
{
    using System;
    using System.Collections.Generic;

    using Microsoft.Extensions.Logging;

    using TradeSystem.Abstractions.Trading;
    using TradeSystem.Core.Common;
    using TradeSystem.Core.Trading;

    /// <summary>
    /// Счётчик активных заявок.
    /// </summary>
    public sealed class GetOpenOrdersCountUseCase : IDisposable
    {
        private readonly IActiveOrderStore activeOrderStore;
        private readonly IStopTakeManager stopTakeManager;
        private readonly ILogger<GetOpenOrdersCountUseCase> logger;
        private readonly IDisposable stopTakeSubscription;
        private readonly object syncRoot = new object();
        /// <summary>
        /// The key is exchange, market type, symbol and order id, so a repeated Added event for one
        /// order does not raise the count.
        /// </summary>
        private readonly HashSet<(string, MarketType, string, long)> activeOrderKeys = new HashSet<(string, MarketType, string, long)>();
        /// <summary>
        /// There is one key per instrument and stop/take type. A stop and a take on one symbol
        /// count as 2, and a second Set of the same type still counts as 1.
        /// </summary>
        private readonly HashSet<(string, MarketType, string, StopTakeType)> stopTakeKeys = new HashSet<(string, MarketType, string, StopTakeType)>();

        /// <summary>
        /// Holds the total last announced through CountChanged, so NotifyIfCountChanged can skip
        /// changes that leave the total as it was.
        /// </summary>
        private int lastCount;
        private bool disposed;

        public event Action CountChanged;

        /// <summary>
        /// Создаёт счётчик активных заявок.
        /// </summary>
        /// <param name="activeOrderStore">Активные биржевые заявки.</param>
        /// <param name="stopTakeManager">Менеджер стоп-заявок.</param>
        /// <param name="logger">Логгер.</param>
        public GetOpenOrdersCountUseCase(
            IActiveOrderStore activeOrderStore,
            IStopTakeManager stopTakeManager,
            ILogger<GetOpenOrdersCountUseCase> logger)
        {
            this.activeOrderStore = activeOrderStore;
            this.stopTakeManager = stopTakeManager;
            this.logger = logger;

            // Only orders flagged active are seeded. stopTakeKeys is still empty here, so
            // lastCount equals the seeded order count.
            lock (this.syncRoot)
            {
                foreach (var order in this.activeOrderStore.GetAll())
                {
                    if (order.IsActive)
                        this.activeOrderKeys.Add(GetOrderKey(order));
                }

                this.lastCount = this.activeOrderKeys.Count + this.stopTakeKeys.Count;
            }

            this.activeOrderStore.Changed += this.OnActiveOrderChanged;
            // The handle is kept so Dispose can end this subscription, while the store event is
            // detached with -=.
            this.stopTakeSubscription = this.stopTakeManager.Changes.Subscribe(this.OnStopTakeChanged);

            this.logger.LogInformation(c.hg.cdl(), this.lastCount);
        }

        /// <summary>
        /// Количество всех активных заявок.
        /// </summary>
        public int Count
        {
            get
            {
                // The total is computed fresh rather than returned from lastCount, so it can run
                // ahead of the last announced value.
                lock (this.syncRoot)
                    return this.activeOrderKeys.Count + this.stopTakeKeys.Count;
            }
        }

        private void OnActiveOrderChanged(ActiveOrderStoreChangedEventArgs args)
        {
            if (this.disposed)
                return;

            var key = GetOrderKey(args.Order);

            switch (args.ChangeType)
            {
                case ActiveOrderChangeType.Added:
                    if (!args.Order.IsActive)
                        return;

                    // The order must still be found in the store by id and symbol. Otherwise the
                    // event is dropped before NotifyIfCountChanged.
                    if (!this.activeOrderStore.Get(args.Order.OrderId, args.Order.Symbol).HasValue)
                        return;

                    lock (this.syncRoot)
                        this.activeOrderKeys.Add(key);

                    break;
                case ActiveOrderChangeType.Updated:
                    lock (this.syncRoot)
                    {
                        // Updated only adds keys and never removes them. An order that was
                        // inactive when seeded or added is counted once it turns active and is
                        // present in the store.
                        if (!this.activeOrderKeys.Contains(key)
                            && args.Order.IsActive
                            && this.activeOrderStore.Get(args.Order.OrderId, args.Order.Symbol).HasValue)
                        {
                            this.activeOrderKeys.Add(key);
                        }
                    }

                    break;
                case ActiveOrderChangeType.Removed:
                    // Removing an absent key does nothing, so duplicate Removed events leave the
                    // count unchanged.
                    lock (this.syncRoot)
                        this.activeOrderKeys.Remove(key);

                    break;
            }

            this.NotifyIfCountChanged();
        }

        private void OnStopTakeChanged(StopTakeChangedEvent change)
        {
            if (this.disposed)
                return;

            var key = GetStopTakeKey(change);

            switch (change.Reason)
            {
                case StopTakeChangeReason.Set:
                case StopTakeChangeReason.QuantityUpdated:
                    // Set and QuantityUpdated without an order are ignored, so the key is
                    // neither added nor removed.
                    if (change.Order is null)
                        return;

                    lock (this.syncRoot)
                        this.stopTakeKeys.Add(key);

                    break;
                case StopTakeChangeReason.Triggered:
                case StopTakeChangeReason.Cancelled:
                case StopTakeChangeReason.PositionClosed:
                    // Each of these reasons drops the key for that instrument and type, whether or
                    // not Order is set.
                    lock (this.syncRoot)
                        this.stopTakeKeys.Remove(key);

                    break;
            }

            this.NotifyIfCountChanged();
        }

        /// <summary>
        /// The compare-and-store runs under the lock, but the event is raised after the lock is
        /// released. For example, 3 orders plus 1 stop gives 4, and if lastCount is 4, nothing
        /// fires.
        /// </summary>
        private void NotifyIfCountChanged()
        {
            lock (this.syncRoot)
            {
                var count = this.activeOrderKeys.Count + this.stopTakeKeys.Count;
                if (count == this.lastCount)
                    return;

                this.lastCount = count;
            }

            this.CountChanged?.Invoke();
        }

        private static (string, MarketType, string, long) GetOrderKey(ActiveOrder order)
            => (order.ExchangeId, order.MarketType, order.Symbol, order.OrderId);

        private static (string, MarketType, string, StopTakeType) GetStopTakeKey(StopTakeChangedEvent change)
            => (
                change.Instrument.ExchangeId,
                change.Instrument.MarketType,
                change.Instrument.Symbol.Value,
                change.Type);

        /// <summary>
        /// Отписывает обработчики.
        /// </summary>
        public void Dispose()
        {
            if (this.disposed)
                return;

            // The flag is set first so that a second Dispose returns at once and the handlers
            // ignore later events.
            this.disposed = true;
            this.activeOrderStore.Changed -= this.OnActiveOrderChanged;
            this.stopTakeSubscription?.Dispose();
            this.logger.LogDebug(c.hg.cdm());
        }
    }
}
