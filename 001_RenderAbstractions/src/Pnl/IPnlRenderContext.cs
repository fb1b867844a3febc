using Render.Abstractions.Common;

namespace Render.Abstractions.Pnl;

/// <summary>
/// Контекст рендеринга панели PnL.
/// </summary>
public interface IPnlRenderContext : IRenderContext, IDisposable
{
}
