using App.Strings;
using TradeSystem.Core.Common;
using TradeSystem.Services.Okx.Common.MarketData;
using Microsoft.Extensions.Logging;

namespace TradeSystem.Services.Okx.Spot.MarketData;

/// <summary>
/// OKX 现货 REST K 线数据服务(Spot)。
/// <para>
/// 现货与合约共用同一基类的 REST 拉取逻辑。
/// </para>
/// <para>详见 <see cref="OkxKlineRestServiceBase"/>。</para>
/// </summary>
public sealed class OkxSpotKlineRestService : OkxKlineRestServiceBase
{
    /// <inheritdoc />
    public override string ExchangeId => StringTable.GetString2();

    /// <inheritdoc />
    public override MarketType MarketType => MarketType.Spot;

    /// <inheritdoc />
    protected override string MarketTypeLabel => StringTable.GetString106();

    /// <summary>
    /// 初始化 OkxSpotKlineRestService。
    /// </summary>
    /// <param name="httpClient">共享 HTTP 客户端实例。</param>
    /// <param name="logger">日志记录器。</param>
    public OkxSpotKlineRestService(HttpClient httpClient, ILogger<OkxSpotKlineRestService> logger)
        : base(httpClient, logger)
    {
    }
}
