using TradeSystem.Core.Account;

namespace TradeSystem.Services.KuCoin.Common.UserData;

/// <summary>Баланс одного актива KuCoin: свободно, в ордерах, всего.</summary>
public sealed record KuCoinBalance(string Asset, decimal Free, decimal Locked, decimal Total) : IBalance;
