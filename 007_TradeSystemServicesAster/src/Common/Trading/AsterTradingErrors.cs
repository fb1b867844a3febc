using TradeSystem.Core.Trading;

namespace TradeSystem.Services.Aster.Common.Trading;

/// <summary>
/// 창구 에러 분류 — ADR #18 §L-1. 에러 본문의 숫자 code 기준.
/// </summary>
internal static class AsterTradingErrors
{
    /// <summary>
    /// 이미 끝났거나 취소된 주문.
    /// <list type="bullet">
    /// <item>-2011 — 취소 대상이 이미 없다.</item>
    /// <item>-2013 — 알 수 없는 주문.</item>
    /// </list>
    /// </summary>
    public static bool IsOrderGone(AsterApiException ex)
        => ex.Code is -2013 or -2011;

    /// <summary>
    /// 포지션 모드 불일치 (-4061).
    /// </summary>
    public static bool IsPositionModeMismatch(AsterApiException ex)
        => ex.Code == -4061;

    /// <summary>
    /// 한국말은 최종 표현에만 사용한다 — 키와 포맷 인자를 반환.
    /// </summary>
    public static string ToMessage(AsterApiException ex, string fallbackKey, string exchangeLabel = "Aster")
    {
        // Gone and busy codes are grouped because they need the same handling. Keys without
        // arguments return the bare key. The fallback keeps the raw code and message so that
        // unmapped errors can still be traced.
        return ex.Code switch
        {
            -2019 or -2018 => "Trading.Error.InsufficientFunds",
            -2013 or -2011 => "Trading.Error.OrderAlreadyDone",
            -4142 or -2021 => "Trading.Error.StopWouldTrigger",
            -4164 => "Trading.Error.BelowMinNotional",
            -4023 or -4004 or -1111 => "Trading.Error.VolumeTooSmall",
            -4045 or -2025 or -1003 =>
                TradingError.Key("Trading.Error.ExchangeBusy", ex.Message),
            -4061 => TradingError.Key("Trading.Error.HedgeModeManual", exchangeLabel),
            -2015 or -2014 or -1022 => TradingError.Key("Trading.Error.CredentialsMissing", exchangeLabel),
            -5050 => TradingError.Key("Trading.Error.DepositRequired", exchangeLabel),
            _ => TradingError.Key(fallbackKey, $"{ex.Code}: {ex.Message}")
        };
    }
}
