namespace TradeSystem.Services.Bitget.UsdtFutures.Trading;

/// <summary>
/// ビットゲットUSDT先物(USDT-M)の設定を表すレコードクラス
/// </summary>
public sealed record BitgetUsdtFuturesSettings(
    string MarginMode,
    string PosMode,
    int Leverage);
