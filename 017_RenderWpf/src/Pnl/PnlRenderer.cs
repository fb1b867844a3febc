using Microsoft.Extensions.Logging;
using Render.Abstractions.Common.Models;
using Render.Abstractions.Pnl;
using Render.Abstractions.Pnl.Models;
using Render.Wpf.Common;
using TradeSystem.Abstractions.Settings;

namespace Render.Wpf.Pnl;

/// <summary>
/// Рендерер панели P&amp;L: слева блок объёма позиции (фон лонга или шорта), затем основное
/// значение (PrimaryMode) и за разделителем дополнительные строки из EnabledModes.
/// Панель видима, пока в данных есть позиция (PnlRenderData.IsVisible).
/// </summary>
public sealed class PnlRenderer : IPnlRenderer
{
    #region Fields

    private readonly IPnlRenderContext _context;
    private readonly ILogger<PnlRenderer>? _logger;

    private RenderArea _area;
    private PnlRenderSettings _settings = PnlRenderSettings.Default;
    private PnlColorScheme _colorScheme;
    private PnlRenderData _currentData = PnlRenderData.Empty();

    private bool _initialized;
    private bool _isVisible;
    private bool _quoteVolumeMode;
    private bool _disposed;

    /// <summary>
    /// X range of the volume block drawn in the last frame; empty (start == end) when nothing was drawn.
    /// </summary>
    private int _volumeZoneStartX;
    private int _volumeZoneEndX;

    /// <summary>
    /// Order of the additional lines after the primary value.
    /// </summary>
    private static readonly PnlDisplayMode[] ModeOrder =
    {
        PnlDisplayMode.Percent,
        PnlDisplayMode.Currency,
        PnlDisplayMode.Points
    };

    #endregion

    #region Constructor

    public PnlRenderer(IPnlRenderContext context, PnlColorScheme colorScheme, ILogger<PnlRenderer>? logger = null)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _colorScheme = colorScheme;
        _logger = logger;
    }

    #endregion

    #region IPnlRenderer Implementation

    /// <inheritdoc />
    public bool IsVisible => _isVisible;

    /// <inheritdoc />
    public int CurrentHeight => _isVisible ? _settings.PanelHeight : 0;

    /// <inheritdoc />
    public event Action<bool>? VisibilityChanged;

    /// <inheritdoc />
    public void Initialize(RenderArea area, PnlRenderSettings settings)
    {
        _area = area;
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _initialized = true;

        _logger?.LogInformation(
            "PnlRenderer initialized with area: {Width}x{Height}, panelHeight={PanelHeight}",
            area.Width, area.Height, settings.PanelHeight);
    }

    /// <inheritdoc />
    public void Update(PnlRenderData data)
    {
        UpdateWithoutRender(data);

        if (_initialized)
            Render();
    }

    /// <inheritdoc />
    public void UpdateWithoutRender(PnlRenderData data)
    {
        _currentData = data ?? PnlRenderData.Empty();
        SetVisible(_currentData.IsVisible);
    }

    /// <inheritdoc />
    public void Resize(RenderArea newArea)
    {
        _area = newArea;
    }

    /// <inheritdoc />
    public void UpdateSettings(PnlRenderSettings settings)
    {
        var oldHeight = CurrentHeight;
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));

        // A new panel height changes the space the host gives the panel, like a visibility change.
        if (_isVisible && oldHeight != CurrentHeight)
            VisibilityChanged?.Invoke(_isVisible);
    }

    /// <inheritdoc />
    public void UpdateColorScheme(PnlColorScheme colorScheme)
    {
        _colorScheme = colorScheme;
    }

    /// <inheritdoc />
    public void SetQuoteVolumeMode(bool enabled)
    {
        _quoteVolumeMode = enabled;
    }

    /// <inheritdoc />
    public bool IsVolumeZoneHit(int x)
    {
        return _isVisible && x >= _volumeZoneStartX && x < _volumeZoneEndX;
    }

    /// <inheritdoc />
    public void Render()
    {
        if (_disposed || !_initialized)
            return;

        try
        {
            _context.BeginFrame();
            _context.Clear(_colorScheme.Background);

            _volumeZoneStartX = 0;
            _volumeZoneEndX = 0;

            if (_isVisible)
                DrawPanel(_currentData);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error rendering PnL panel");
        }
        finally
        {
            _context.EndFrame();
        }
    }

    /// <inheritdoc />
    public void Clear()
    {
        _currentData = PnlRenderData.Empty();
        SetVisible(false);
        Render();
    }

    #endregion

    #region Drawing

    private void DrawPanel(PnlRenderData data)
    {
        int panelHeight = Math.Min(_settings.PanelHeight, _area.Height);
        if (panelHeight <= 0 || _area.Width <= 0)
            return;

        int padding = _settings.Padding;
        int spacing = _settings.ItemSpacing;
        int border = _settings.BorderThickness;
        int centerY = _area.Y + panelHeight / 2;

        // Blocks keep a small inset from the top and bottom of the panel.
        int blockInset = Math.Max(2, padding / 4);
        int blockY = _area.Y + blockInset;
        int blockHeight = panelHeight - blockInset * 2;

        int x = _area.X + padding;

        // === Объём позиции на фоне лонга/шорта ===
        int volumeFontSize = ToFontSize(_settings.VolumeFontSize);
        string volumeText = FormatVolume(data);
        int volumeTextWidth = _context.MeasureText(volumeText, volumeFontSize).Width;
        int volumeBlockWidth = volumeTextWidth + padding * 2;
        var directionBackground = data.IsLong ? _colorScheme.LongBackground : _colorScheme.ShortBackground;

        _context.DrawRoundedRectangle(x, blockY, volumeBlockWidth, blockHeight, directionBackground, true, 4);
        if (border > 0)
            _context.DrawRoundedRectangle(x, blockY, volumeBlockWidth, blockHeight, _colorScheme.Border, false, 4);
        DrawTextCenteredVertically(volumeText, x + padding, centerY, _colorScheme.Text, volumeFontSize);

        _volumeZoneStartX = x;
        _volumeZoneEndX = x + volumeBlockWidth;
        x += volumeBlockWidth + spacing;

        // === Основное значение ===
        var primaryMode = NormalizePrimaryMode(data.PrimaryMode);
        int primaryFontSize = ToFontSize(_settings.PrimaryFontSize);
        var (primaryText, primaryValue) = FormatValue(data, primaryMode);
        DrawTextCenteredVertically(primaryText, x, centerY, GetValueColor(primaryValue), primaryFontSize);
        x += _context.MeasureText(primaryText, primaryFontSize).Width + spacing;

        // === Дополнительные строки ===
        // The other enabled modes stand as lines one under another in a column after the primary
        // value, as many as the panel height holds.
        int secondaryFontSize = ToFontSize(_settings.SecondaryFontSize);
        const int lineGap = 2;
        int maxLines = Math.Max(0, (blockHeight + lineGap) / (secondaryFontSize + lineGap));
        var lines = new List<(string Text, decimal Value)>();
        foreach (var mode in ModeOrder)
        {
            if (lines.Count >= maxLines)
                break;
            if (mode == primaryMode || (data.EnabledModes & mode) == 0)
                continue;
            lines.Add(FormatValue(data, mode));
        }

        if (lines.Count == 0)
            return;

        _context.DrawLine(x, blockY + blockInset, x, blockY + blockHeight - blockInset, _colorScheme.Separator, Math.Max(1, border));
        x += border + spacing;

        int columnHeight = lines.Count * (secondaryFontSize + lineGap) - lineGap;
        int lineY = centerY - columnHeight / 2;
        foreach (var (text, value) in lines)
        {
            _context.DrawText(text, RenderPosition.FromPoint(x, lineY), GetValueColor(value), secondaryFontSize);
            lineY += secondaryFontSize + lineGap;
        }
    }

    /// <summary>
    /// DrawText takes the top of the text; half the font size above the centre line centres digits.
    /// </summary>
    private void DrawTextCenteredVertically(string text, int x, int centerY, RenderColor color, int fontSize)
    {
        _context.DrawText(text, RenderPosition.FromPoint(x, centerY - fontSize / 2), color, fontSize);
    }

    private RenderColor GetValueColor(decimal value)
    {
        if (value > 0m) return _colorScheme.ProfitText;
        if (value < 0m) return _colorScheme.LossText;
        return _colorScheme.SecondaryText;
    }

    #endregion

    #region Formatting

    /// <summary>
    /// Base mode shows the position size with QuantityPrecision; quote mode shows its value in
    /// dollars at the current price, or at the entry price when no current price is known.
    /// </summary>
    private string FormatVolume(PnlRenderData data)
    {
        var amount = Math.Abs(data.PositionAmount);
        if (_quoteVolumeMode)
        {
            var price = data.CurrentPrice > 0m ? data.CurrentPrice : data.EntryPrice;
            return NumberFormatter.FormatDollarQuantity(amount * price);
        }

        return NumberFormatter.FormatPrice(amount, data.QuantityPrecision);
    }

    /// <summary>
    /// A primary mode with several flags shows the first of them in ModeOrder; one with none of
    /// them shows percent.
    /// </summary>
    private static PnlDisplayMode NormalizePrimaryMode(PnlDisplayMode mode)
    {
        foreach (var candidate in ModeOrder)
        {
            if ((mode & candidate) != 0)
                return candidate;
        }
        return PnlDisplayMode.Percent;
    }

    private static (string Text, decimal Value) FormatValue(PnlRenderData data, PnlDisplayMode mode)
    {
        switch (mode)
        {
            case PnlDisplayMode.Currency:
                return (WithSign(data.UnrealizedProfit, NumberFormatter.FormatPrice(data.UnrealizedProfit, data.PricePrecision)) + "$",
                    data.UnrealizedProfit);
            case PnlDisplayMode.Points:
                return (WithSign(data.UnrealizedProfitPoints, NumberFormatter.FormatPrice(data.UnrealizedProfitPoints, data.PricePrecision)) + " pt",
                    data.UnrealizedProfitPoints);
            default:
                return (WithSign(data.UnrealizedProfitPercent, NumberFormatter.FormatPrice(data.UnrealizedProfitPercent, 2)) + "%",
                    data.UnrealizedProfitPercent);
        }
    }

    private static string WithSign(decimal value, string formatted)
    {
        return value > 0m ? "+" + formatted : formatted;
    }

    private static int ToFontSize(float size)
    {
        return Math.Max(1, (int)Math.Round(size));
    }

    #endregion

    #region Visibility

    private void SetVisible(bool visible)
    {
        if (_isVisible == visible)
            return;

        _isVisible = visible;
        VisibilityChanged?.Invoke(visible);
    }

    #endregion

    #region IDisposable

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        // The renderer owns its context, as the trades renderer does.
        _context.Dispose();
    }

    #endregion
}
