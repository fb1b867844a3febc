/*
 * Creates a renderer paired with the drawing context it draws through, sharing the font provider
 * given at construction. Each CreateRenderer call builds a new ClusterSkiaRenderContext and passes
 * it into a new ClusterRenderer. The same context object is returned alongside the renderer.
 */
using Microsoft.Extensions.Logging;
using Render.Wpf.Common;

namespace Render.Wpf.Cluster;

/// <summary>
/// Cluster 渲染工厂 - 创建 WriteableBitmap 渲染器
/// </summary>
public sealed class ClusterRenderFactory : Abstractions.Cluster.IClusterRenderFactory
{
    private readonly SharedFontProvider _fontProvider;
    private readonly ILogger<ClusterRenderer>? _logger;

    public ClusterRenderFactory(SharedFontProvider fontProvider, ILogger<ClusterRenderer>? logger = null)
    {
        // A missing font provider fails here rather than at the first CreateRenderer call.
        _fontProvider = fontProvider ?? throw new ArgumentNullException(nameof(fontProvider));
        _logger = logger;
    }

    /// <summary>
    /// 创建 WriteableBitmap 渲染器和上下文
    /// </summary>
    public (Abstractions.Cluster.IClusterRenderer Renderer, Abstractions.Cluster.IClusterRenderContext Context) CreateRenderer()
    {
        var context = new ClusterSkiaRenderContext(_fontProvider);
        var renderer = new ClusterRenderer(context, _fontProvider, _logger);
        return (renderer, context);
    }
}
