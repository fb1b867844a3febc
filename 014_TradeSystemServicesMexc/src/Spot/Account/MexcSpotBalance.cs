/*
 * Immutable per-asset balance built from already-parsed decimals. Total is recomputed on each read
 * as free plus locked, e.g. free 2.5 and locked 0.5 give 3.0.
 */
using TradeSystem.Core.Account;

namespace TradeSystem.Services.Mexc.Spot.Account;

/// <summary>
/// MEXC Spot balance implementation holding decimal values directly.
/// </summary>
public sealed class MexcSpotBalance : IBalance
{
    private readonly string _asset;
    private readonly decimal _free;
    private readonly decimal _locked;

    public string Asset => _asset;

    public decimal Free => _free;

    public decimal Locked => _locked;

    public decimal Total => _free + _locked;

    public MexcSpotBalance(string asset, decimal free, decimal locked)
    {
        _asset = asset;
        _free = free;
        _locked = locked;
    }
}
