using System.Net.Http;

namespace TradeSystem.Services.Mexc.Common;

/// <summary>
/// MEXC 선물 REST(`api/v1/*`) 가 HTTP 200 + body `"success": false` / `code != 0` 으로
/// 돌려준 논리 실패를 표현한다.
/// <para>
/// <see cref="HttpRequestException"/> 계열이며 StatusCode 는 항상 null 이므로
/// 본 예외의 <see cref="Code"/> 가 실패 사유의 판별 수단이다.
/// </para>
/// </summary>
public sealed class MexcFuturesApiException : HttpRequestException
{
    /// <summary>
    /// Built from the message only, so the StatusCode inherited from HttpRequestException stays
    /// null.
    /// </summary>
    public MexcFuturesApiException(int code, string message)
        : base(message)
    {
        Code = code;
    }

    /// <summary>MEXC 선물 응답 body 의 `code` (정수, 0 = 정상). 실패 사유 매핑 키.</summary>
    public int Code { get; }
}
