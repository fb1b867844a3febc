using System.Globalization;
using TradeSystem.Core.UserData;

namespace TradeSystem.Services.Aster.Common.Trading;

/// <summary>
/// 전략 ↔ 거래소 Trading API 값 변환 — 수량 절사와 10진 문자열 포맷.
/// </summary>
internal static class AsterTradingMath
{
    /// <summary>
    /// stepSize 정밀도에 맞춰 절사.
    /// </summary>
    public static decimal TruncateToStepSize(decimal value, int precision)
    {
        // A negative precision is clamped to zero, which cuts the value to a whole number.
        // Truncate rounds toward zero, so negatives are cut upward: 1.23456 at 3 gives 1.234, and
        // -1.23456 gives -1.234.
        if (precision < 0) precision = 0;
        var scale = Pow10(precision);
        return Math.Truncate(value * scale) / scale;
    }

    /// <summary>
    /// 10진 고정소수 문자열 — 과학 표기(E)를 쓰지 않는다.
    /// 불변 문화 — ko-KR 에서 콤마 삽입 방지. "-0" 은 "0" 으로 정규화.
    /// </summary>
    public static string FormatDecimal(decimal value)
    {
        // The format keeps at most 12 fractional digits and rounds anything beyond that. For
        // example, 0.00000000000049 becomes "0" and 1.50 becomes "1.5".
        var text = value.ToString("0.############", CultureInfo.InvariantCulture);
        // A negative value that rounds to nothing formats as "-0", which is rewritten as "0".
        return text == "-0" ? "0" : text;
    }

    /// <summary>주문 방향을 거래소 문자열로 변환한다.</summary>
    public static string Side(OrderSide side)
        => side == OrderSide.Sell ? "SELL" : "BUY";

    /// <summary>거래소 주문 방향을 엔진 표준으로 변환한다.</summary>
    public static OrderSide ParseSide(string side)
        => string.Equals(side, "SELL", StringComparison.OrdinalIgnoreCase) ? OrderSide.Sell : OrderSide.Buy;

    /// <summary>
    /// The loop multiplies decimals, which stays exact where Math.Pow with a double would not. A
    /// precision above 28 overflows decimal.
    /// </summary>
    private static decimal Pow10(int precision)
    {
        decimal result = 1m;
        for (var i = 0; i < precision; i++) result *= 10m;
        return result;
    }
}
