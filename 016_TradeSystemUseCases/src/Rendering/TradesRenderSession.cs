using Render.Abstractions.Common.Models;
using Render.Abstractions.Trades;
using Render.Abstractions.Trades.Models;

namespace TradeSystem.UseCases.Rendering;

/// <summary>
/// 成交点图渲染会话.
/// 持有渲染器和上下文的引用，由 Windows 层线程独占使用.
/// </summary>
public sealed class TradesRenderSession : IDisposable
{
    private readonly ITradesRenderer _renderer;
    private readonly ITradesRenderContext _context;
    private bool _disposed;

    /// <summary>
    /// 创建成交点图渲染会话.
    /// </summary>
    /// <param name="renderer">点图渲染器.</param>
    /// <param name="context">渲染上下文.</param>
    public TradesRenderSession(
        ITradesRenderer renderer,
        ITradesRenderContext context)
    {
        _renderer = renderer;
        _context = context;
    }

    /// <summary>
    /// 点图渲染器实例.
    /// </summary>
    public ITradesRenderer Renderer => _renderer;

    /// <summary>
    /// 渲染上下文.
    /// </summary>
    public ITradesRenderContext Context => _context;

    /// <summary>
    /// 初始化渲染器.
    /// </summary>
    /// <param name="area">渲染区域.</param>
    /// <param name="settings">渲染设置.</param>
    public void Initialize(RenderArea area, TradesRenderSettings settings)
    {
        _renderer.Initialize(area, settings);
    }

    /// <summary>
    /// 添加成交（会触发渲染）.
    /// </summary>
    /// <param name="tick">渲染成交.</param>
    public void AddTick(TradeRenderTick tick)
    {
        _renderer.AddTick(tick);
    }

    /// <summary>
    /// 添加成交（不触发渲染）.
    /// </summary>
    /// <param name="tick">渲染成交.</param>
    public void AddTickWithoutRender(TradeRenderTick tick)
    {
        // This calls the renderer's internal add path, which stores the tick without drawing, so
        // many ticks can be batched before one Render call.
        _renderer.AddTickInternal(tick);
    }

    /// <summary>
    /// 设置对齐状态.
    /// </summary>
    /// <param name="syncState">新的对齐状态，null 表示禁用对齐.</param>
    public void SetSyncState(RenderSyncState? syncState)
    {
        _renderer.SetSyncState(syncState);
    }

    /// <summary>
    /// 设置标尺显示数据.
    /// </summary>
    /// <param name="data">标尺显示数据，null 表示不显示.</param>
    public void SetRulerDisplayData(RulerDisplayData? data)
    {
        _renderer.SetRulerDisplayData(data);
    }

    /// <summary>
    /// 渲染图表.
    /// </summary>
    public void Render()
    {
        _renderer.Render();
    }

    /// <summary>
    /// 调整渲染区域大小.
    /// </summary>
    /// <param name="newArea">新的渲染区域.</param>
    public void Resize(RenderArea newArea)
    {
        _renderer.Resize(newArea);
    }

    /// <summary>
    /// 更新渲染设置.
    /// </summary>
    /// <param name="settings">新的渲染设置.</param>
    public void UpdateSettings(TradesRenderSettings settings)
    {
        _renderer.UpdateSettings(settings);
    }

    /// <summary>
    /// 更新颜色方案.
    /// </summary>
    /// <param name="colorScheme">颜色方案.</param>
    public void UpdateColorScheme(TradesColorScheme colorScheme)
    {
        _renderer.UpdateColorScheme(colorScheme);
    }

    /// <summary>
    /// 更新价位显示.
    /// </summary>
    /// <param name="priceLevels">当前订单簿的價位列表.</param>
    public void UpdateLevels(IReadOnlyList<PriceRenderLevel> priceLevels)
    {
        _renderer.UpdateLevels(priceLevels);
    }

    /// <summary>
    /// 根据 Y 坐标获取価位.
    /// </summary>
    /// <param name="y">垂直坐标.</param>
    /// <returns>価位，null 表示未命中任何価位.</returns>
    public decimal? GetLevelAtY(int y)
    {
        // The 4 passed here is a fixed argument to the renderer's level hit test; the same value
        // is used for signal levels below.
        return _renderer.GetLevelAtY(y, 4);
    }

    /// <summary>
    /// 设置悬停的価位.
    /// </summary>
    /// <param name="price">価位，传 null 清除.</param>
    public void SetHoveredLevel(decimal? price)
    {
        _renderer.SetHoveredLevel(price);
    }

    /// <summary>
    /// 根据 Y 坐标获取价格.
    /// </summary>
    /// <param name="y">垂直坐标.</param>
    /// <returns>价格，null 表示无效坐标.</returns>
    public decimal? ConvertYToPrice(int y)
    {
        return _renderer.ConvertYToPrice(y);
    }

    /// <summary>
    /// 更新点图上显示的信号价位集合.
    /// </summary>
    public void UpdateSignalLevels(IReadOnlyList<SignalRenderLevel> signalLevels)
    {
        _renderer.UpdateSignalLevels(signalLevels);
    }

    /// <summary>
    /// 根据 Y 坐标获取信号价位.
    /// </summary>
    public decimal? GetSignalLevelAtY(int y)
    {
        // This uses the same fixed 4 as GetLevelAtY, so hit testing for signal levels and price
        // levels stays consistent.
        return _renderer.GetSignalLevelAtY(y, 4);
    }

    /// <summary>
    /// 设置悬停的信号价位.
    /// </summary>
    public void SetHoveredSignalLevel(decimal? price)
    {
        _renderer.SetHoveredSignalLevel(price);
    }

    /// <summary>
    /// 设置新创建信号的颜色.
    /// </summary>
    public void SetSignalLevelColor(RenderColor color)
    {
        _renderer.SetSignalLevelColor(color);
    }

    /// <summary>
    /// 设置价位预览线（开挂单时跟随鼠标显示）.
    /// </summary>
    public void SetLevelPreview(decimal? price, RenderColor color, int width, bool dashed)
    {
        _renderer.SetLevelPreview(price, color, width, dashed);
    }

    /// <summary>
    /// 获取指定价格在当前缓冲区中对应的 Y 坐标.
    /// </summary>
    public int? GetYForLevelPrice(decimal price)
    {
        return _renderer.GetYForLevelPrice(price);
    }

    /// <summary>
    /// 获取当前所有信号价位的 Y 坐标和颜色.
    /// </summary>
    public IReadOnlyList<(decimal Price, int Y, RenderColor? Color)> GetSignalLevelPositions()
    {
        return _renderer.GetSignalLevelPositions();
    }

    /// <summary>
    /// 触发指定信号的跳动动画.
    /// </summary>
    public void TriggerSignalLevel(decimal price)
    {
        _renderer.TriggerSignalLevel(price);
    }

    /// <summary>
    /// 是否有活跃的动画效果.
    /// </summary>
    public bool HasActiveSignalAnimation => _renderer.HasActiveSignalAnimation;

    /// <summary>
    /// 清除当前图表.
    /// </summary>
    public void Clear()
    {
        _renderer.Clear();
    }

    /// <summary>
    /// 设置刻度网格步距.
    /// </summary>
    public void SetRoundLevelGridStep(int step)
    {
        _renderer.SetRoundLevelGridStep(step);
    }

    /// <summary>
    /// 释放渲染会话.
    /// </summary>
    public void Dispose()
    {
        // The guard makes repeated Dispose calls safe; the renderer is released first, then the
        // context.
        if (_disposed)
            return;

        _disposed = true;
        _renderer.Dispose();
        // Unlike PnlRenderSession, this session owns its context and disposes it as well.
        _context.Dispose();
    }
}
