using Render.Abstractions.Common;

namespace Render.Abstractions.Cluster;

/// <summary>
/// Контекст рендеринга кластерного хитмапа.
/// </summary>
public interface IClusterRenderContext : IRenderContext, IDisposable
{
}
