using Render.Abstractions.Common.Models;
using Render.Abstractions.Pnl;
using Render.Abstractions.Pnl.Models;
using Microsoft.Extensions.Logging;

namespace TradeSystem.UseCases.Rendering;

/// <summary>
/// PnL 渲染会话.
/// 持有渲染器和上下文的引用，由 Windows 层线程独占使用.
/// </summary>
public sealed class PnlRenderSession : IDisposable
{
    /// <summary>
    /// The session keeps the renderer, the context and the logger for its whole life; none of them
    /// is replaced after construction.
    /// </summary>
    private readonly IPnlRenderer _renderer;
    private readonly IPnlRenderContext _context;
    private readonly ILogger? _logger;
    private bool _disposed;

    /// <summary>
    /// 创建 PnL 渲染会话.
    /// </summary>
    /// <param name="renderer">PnL 图表渲染器。</param>
    /// <param name="context">渲染上下文。</param>
    /// <param name="logger">日志器（可选）。</param>
    public PnlRenderSession(IPnlRenderer renderer, IPnlRenderContext context, ILogger? logger = null)
    {
        _renderer = renderer;
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// PnL 渲染器实例.
    /// </summary>
    public IPnlRenderer Renderer => _renderer;

    /// <summary>
    /// 渲染上下文.
    /// </summary>
    public IPnlRenderContext Context => _context;

    /// <summary>
    /// 是否可见.
    /// </summary>
    public bool IsVisible => _renderer.IsVisible;

    /// <summary>
    /// 当前渲染高度.
    /// </summary>
    public int CurrentHeight => _renderer.CurrentHeight;

    /// <summary>
    /// 可见性变化事件.
    /// </summary>
    public event Action<bool>? VisibilityChanged
    {
        // Handlers are attached directly to the renderer's event, so they stay registered on the
        // renderer rather than on this session.
        add => _renderer.VisibilityChanged += value;
        remove => _renderer.VisibilityChanged -= value;
    }

    /// <summary>
    /// 初始化渲染器.
    /// </summary>
    /// <param name="area">渲染区域。</param>
    /// <param name="settings">渲染设置。</param>
    public void Initialize(RenderArea area, PnlRenderSettings settings)
    {
        _renderer.Initialize(area, settings);
    }

    /// <summary>
    /// 更新 PnL 数据（同时刷新显示缓冲区）.
    /// </summary>
    /// <param name="data">PnL 渲染数据。</param>
    public void Update(PnlRenderData data)
    {
        _renderer.Update(data);
    }

    /// <summary>
    /// 仅更新 PnL 数据（不刷新显示缓冲区）.
    /// </summary>
    /// <param name="data">PnL 渲染数据。</param>
    public void UpdateWithoutRender(PnlRenderData data)
    {
        _renderer.UpdateWithoutRender(data);
    }

    /// <summary>
    /// 执行渲染.
    /// </summary>
    public void Render()
    {
        _renderer.Render();
    }

    /// <summary>
    /// 调整渲染区域大小.
    /// </summary>
    /// <param name="newArea">新的渲染区域。</param>
    public void Resize(RenderArea newArea)
    {
        _renderer.Resize(newArea);
    }

    /// <summary>
    /// 更新渲染设置.
    /// </summary>
    /// <param name="settings">新的 PnL 设置。</param>
    public void UpdateSettings(PnlRenderSettings settings)
    {
        _renderer.UpdateSettings(settings);
    }

    /// <summary>
    /// 更新颜色方案.
    /// </summary>
    /// <param name="colorScheme">PnL 颜色方案。</param>
    public void UpdateColorScheme(PnlColorScheme colorScheme)
    {
        _renderer.UpdateColorScheme(colorScheme);
    }

    /// <summary>
    /// 设置报价量模式.
    /// </summary>
    /// <param name="enabled">是否启用报价量模式。</param>
    public void SetQuoteVolumeMode(bool enabled)
    {
        _renderer.SetQuoteVolumeMode(enabled);
    }

    /// <summary>
    /// 检测鼠标是否在成交量区域.
    /// </summary>
    /// <param name="x">鼠标 X 坐标.</param>
    /// <returns>是否在量区域.</returns>
    public bool IsVolumeZoneHit(int x)
    {
        return _renderer.IsVolumeZoneHit(x);
    }

    /// <summary>
    /// 清除当前数据.
    /// </summary>
    public void Clear()
    {
        _renderer.Clear();
    }

    /// <summary>
    /// 释放渲染会话.
    /// </summary>
    public void Dispose()
    {
        // The flag makes a second Dispose a no-op, so the renderer is never disposed twice through
        // this session.
        if (_disposed)
            return;

        _disposed = true;
        // Only the renderer is disposed here; the context is left to whoever owns it, unlike the
        // trades session, which disposes both.
        _renderer.Dispose();
    }
}
