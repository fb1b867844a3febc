using System.Collections.Generic;
using TradeSystem.Abstractions.Settings;
using TradeSystem.Core.Market;

namespace TradeSystem.Abstractions.Levels;

/// <summary>
/// Чистая, без UI-зависимостей логика сигнальных уровней инструмента: сопоставляет
/// текущую цену с уровнями и определяет, какие из них только что сработали и какие
/// снова неактивны.
/// </summary>
public static class SignalLevelTriggerEvaluator
{
    /// <summary>
    /// Сравнивает цену с нарисованными уровнями и заносит в <paramref name="activeTriggers"/>
    /// только новые срабатывания: «Самый верхний / Выше» проверяется по <paramref name="ask"/>
    /// (<c>ask &gt;= Price</c>), «Самый нижний / Ниже» — по <paramref name="bid"/>
    /// (<c>bid &lt;= Price</c>). На тот же уровень повторное срабатывание
    /// не происходит, пока он неактивен: <c>Add</c> возвращает <c>false</c>. Уровень, который цена
    /// больше не пересекает, удаляется из <paramref name="activeTriggers"/>.
    /// Возвращает список новых срабатываний.
    /// </summary>
    /// <param name="levels">Нарисованные уровни инструмента (<c>"Above"</c> / <c>"Below"</c>).</param>
    /// <param name="bid">Лучшая цена покупки; цель для уровней «Самый нижний / Ниже».</param>
    /// <param name="ask">Лучшая цена продажи; цель для уровней «Самый верхний / Выше».</param>
    /// <param name="activeTriggers">Множество уже сработавших (неактивных) уровней: вход и выход метода.</param>
    public static List<TriggerEvent> Evaluate(
        IReadOnlyList<SignalLevelEntry> levels,
        decimal bid,
        decimal ask,
        HashSet<decimal> activeTriggers)
    {
        var triggers = new List<TriggerEvent>();
        // With no levels the set of fired triggers is cleared, so levels drawn later start as
        // armed.
        if (levels.Count == 0)
        {
            activeTriggers.Clear();
            return triggers;
        }

        foreach (var level in levels)
        {
            // Any direction other than exactly "Above", including null or a differently cased
            // value, is treated as Below.
            var above = level.Direction == "Above";
            var price = above ? ask : bid;
            var triggered = above ? price >= level.Price : price <= level.Price;
            if (triggered)
            {
                // Triggers are keyed by price only, so an Above and a Below level at the same
                // price share one entry; if both hold only the first fires.
                if (activeTriggers.Add(level.Price))
                {
                    var direction = above ? SignalLevelDirection.Above : SignalLevelDirection.Below;
                    triggers.Add(new TriggerEvent(level.Price, direction, price));
                }
            }
            else
            {
                // Once price moves back, the level is re-armed; with Above at 100, ask 101 fires,
                // 99 re-arms, and 100 fires again.
                activeTriggers.Remove(level.Price);
            }
        }
        return triggers;
    }

    /// <summary>
    /// Сравнивает цену последней сделки с нарисованными уровнями — аналог
    /// <see cref="Evaluate(IReadOnlyList{SignalLevelEntry}, decimal, decimal, HashSet{decimal})"/>
    /// без разделения на bid / ask: уровень «Выше» срабатывает при <c>lastPrice &gt;= Price</c>,
    /// «Ниже» — при <c>lastPrice &lt;= Price</c>. Сработавший уровень повторно не создаётся,
    /// пока он неактивен (как в <c>Evaluate</c>).
    /// </summary>
    public static List<TriggerEvent> Evaluate(
        IReadOnlyList<SignalLevelEntry> levels,
        decimal lastPrice,
        HashSet<decimal> activeTriggers)
    {
        // Same rules as the bid/ask overload, but one last price is used for both directions.
        var triggers = new List<TriggerEvent>();
        if (levels.Count == 0)
        {
            activeTriggers.Clear();
            return triggers;
        }

        foreach (var level in levels)
        {
            var above = level.Direction == "Above";
            var triggered = above ? lastPrice >= level.Price : lastPrice <= level.Price;
            if (triggered)
            {
                if (activeTriggers.Add(level.Price))
                {
                    var direction = above ? SignalLevelDirection.Above : SignalLevelDirection.Below;
                    triggers.Add(new TriggerEvent(level.Price, direction, lastPrice));
                }
            }
            else
            {
                activeTriggers.Remove(level.Price);
            }
        }
        return triggers;
    }

    /// <summary>Одно новое срабатывание уровня, возвращаемое <see cref="Evaluate(IReadOnlyList{SignalLevelEntry}, decimal, decimal, HashSet{decimal})"/>.</summary>
    public readonly record struct TriggerEvent(
        decimal Price,
        SignalLevelDirection Direction,
        decimal CurrentPrice);
}
