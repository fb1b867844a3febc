/*
 * Holds the display settings that the WPF views share: the selected SkiaSharp typeface, a base
 * font size, paddings, a scroll step, grid flags and two sets of ruler flags. The constructor
 * creates a per-user fonts folder under local application data and copies each embedded font file
 * into it if absent. It then selects Verdana, so a current font exists before any caller reads it.
 * Each setter normalizes its input and returns early when the stored value would not change;
 * otherwise it stores the value and raises a change event so listeners can redraw. Typefaces are
 * loaded once per font id and stay cached until Dispose releases them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using SkiaSharp;

namespace Render.Wpf.Common;

public sealed class SharedFontProvider : IDisposable
{
    /// <summary>
    /// Manifest resource names are built by appending the file name to this prefix, so it must
    /// match the namespace the embedded fonts are compiled under.
    /// </summary>
    private const string ResourcePrefix = "Render.Wpf.Fonts.";

    public const string DefaultFontId = "Verdana";
    public const int DefaultFontSize = 11;
    public const int MinFontSize = 8;
    public const int MaxFontSize = 24;
    public const int DefaultRowVerticalPadding = 0;
    public const int MinRowVerticalPadding = 0;
    public const int MaxRowVerticalPadding = 20;
    public const int DefaultOrderBookRightPadding = 15;
    public const int MinOrderBookRightPadding = 0;
    public const int MaxOrderBookRightPadding = 60;
    public const int DefaultOrderBookScrollRowsPerWheelClick = 5;
    public const int MinOrderBookScrollRowsPerWheelClick = 1;
    public const int MaxOrderBookScrollRowsPerWheelClick = 20;
    public const bool DefaultShowOrderBookGrid = true;
    public const int DefaultRoundLevelGridStep = 0;
    public const bool DefaultShowClusterIntervalBorder = true;
    public const bool DefaultRulerShowTicks = true;
    public const bool DefaultRulerShowPercent = true;
    public const bool DefaultRulerShowPnl = false;
    public const bool DefaultRulerShowVolumeSum = false;

    public const bool DefaultHoverRulerShowTicks = false;
    public const bool DefaultHoverRulerShowPercent = true;
    public const bool DefaultHoverRulerShowPnl = false;
    public const bool DefaultHoverRulerShowVolumeSum = false;

    /// <summary>
    /// SetRoundLevelGridStep accepts only these values; any other step is stored as
    /// DefaultRoundLevelGridStep (0).
    /// </summary>
    public static readonly IReadOnlyList<int> AllowedRoundLevelGridSteps = new[] { 0, 10, 100, 1000 };

    /// <summary>
    /// Fixed font catalogue in menu order. Verdana has no file or resource and is matched by family
    /// name from the installed fonts. Every other entry is read from an embedded resource and also
    /// copied to the fonts folder.
    /// </summary>
    private static readonly FontOption[] BundledFonts =
    [
        new FontOption("Verdana", "Verdana", string.Empty, string.Empty),
        new FontOption("AnonymousPro", "Anonymous Pro", "AnonymousPro.ttf", ResourcePrefix + "AnonymousPro.ttf"),
        new FontOption("AzeretMono", "Azeret Mono", "AzeretMono.ttf", ResourcePrefix + "AzeretMono.ttf"),
        new FontOption("B612Mono", "B612 Mono", "B612Mono.ttf", ResourcePrefix + "B612Mono.ttf"),
        new FontOption("CascadiaCode", "Cascadia Code", "CascadiaCode.ttf", ResourcePrefix + "CascadiaCode.ttf"),
        new FontOption("CourierPrime", "Courier Prime", "CourierPrime.ttf", ResourcePrefix + "CourierPrime.ttf"),
        new FontOption("Cousine", "Cousine", "Cousine.ttf", ResourcePrefix + "Cousine.ttf"),
        new FontOption("FiraCode", "Fira Code", "FiraCode.ttf", ResourcePrefix + "FiraCode.ttf"),
        new FontOption("GeistMono", "Geist Mono", "GeistMono.ttf", ResourcePrefix + "GeistMono.ttf"),
        new FontOption("IBMPlexMono", "IBM Plex Mono", "IBMPlexMono.ttf", ResourcePrefix + "IBMPlexMono.ttf"),
        new FontOption("Inconsolata", "Inconsolata", "Inconsolata.ttf", ResourcePrefix + "Inconsolata.ttf"),
        new FontOption("JetBrainsMono", "JetBrains Mono", "JetBrainsMono.ttf", ResourcePrefix + "JetBrainsMono.ttf"),
        new FontOption("Lekton", "Lekton", "Lekton.ttf", ResourcePrefix + "Lekton.ttf"),
        new FontOption("MartianMono", "Martian Mono", "MartianMono.ttf", ResourcePrefix + "MartianMono.ttf"),
        new FontOption("Overpass", "Overpass", "Overpass.ttf", ResourcePrefix + "Overpass.ttf"),
        new FontOption("OverpassMono", "Overpass Mono", "OverpassMono.ttf", ResourcePrefix + "OverpassMono.ttf"),
        new FontOption("RedHatMono", "Red Hat Mono", "RedHatMono.ttf", ResourcePrefix + "RedHatMono.ttf"),
        new FontOption("RedHatText", "Red Hat Text", "RedHatText.ttf", ResourcePrefix + "RedHatText.ttf"),
        new FontOption("RedditMono", "Reddit Mono", "RedditMono.ttf", ResourcePrefix + "RedditMono.ttf"),
        new FontOption("RedditSans", "Reddit Sans", "RedditSans.ttf", ResourcePrefix + "RedditSans.ttf"),
        new FontOption("Roboto", "Roboto", "Roboto.ttf", ResourcePrefix + "Roboto.ttf"),
        new FontOption("RobotoMono", "Roboto Mono", "RobotoMono.ttf", ResourcePrefix + "RobotoMono.ttf"),
        new FontOption("SometypeMono", "Sometype Mono", "SometypeMono.ttf", ResourcePrefix + "SometypeMono.ttf"),
        new FontOption("Sono", "Sono", "Sono.ttf", ResourcePrefix + "Sono.ttf"),
        new FontOption("SourceCodePro", "Source Code Pro", "SourceCodePro.ttf", ResourcePrefix + "SourceCodePro.ttf"),
        new FontOption("SpaceMono", "Space Mono", "SpaceMono.ttf", ResourcePrefix + "SpaceMono.ttf"),
        new FontOption("SplineSans", "Spline Sans", "SplineSans.ttf", ResourcePrefix + "SplineSans.ttf"),
        new FontOption("SplineSansMono", "Spline Sans Mono", "SplineSansMono.ttf", ResourcePrefix + "SplineSansMono.ttf"),
        new FontOption("Ubuntu", "Ubuntu", "Ubuntu.ttf", ResourcePrefix + "Ubuntu.ttf"),
        new FontOption("UbuntuMono", "Ubuntu Mono", "UbuntuMono.ttf", ResourcePrefix + "UbuntuMono.ttf"),
        new FontOption("VictorMono", "Victor Mono", "VictorMono.ttf", ResourcePrefix + "VictorMono.ttf"),
    ];

    private readonly string _fontsDirectory;
    /// <summary>
    /// Keyed by FontOption.Id and filled lazily by GetCachedTypeface. Switching back to an earlier
    /// font reuses its typeface instead of loading it again.
    /// </summary>
    private readonly Dictionary<string, SKTypeface> _typefaceCache = new();
    private SKTypeface _typeface;
    /// <summary>
    /// Always set by the constructor through SetFontInternal, which SetFont and CurrentFontId rely
    /// on, since both read _currentFont.Id.
    /// </summary>
    private FontOption _currentFont;
    private int _baseFontSize = DefaultFontSize;
    /// <summary>
    /// Has no initializer, so it starts at int's default 0, which equals DefaultRowVerticalPadding.
    /// </summary>
    private int _rowVerticalPadding;
    private int _orderBookRightPadding = DefaultOrderBookRightPadding;
    private int _orderBookScrollRowsPerWheelClick = DefaultOrderBookScrollRowsPerWheelClick;
    private bool _showOrderBookGrid = DefaultShowOrderBookGrid;
    private bool _showClusterIntervalBorder = DefaultShowClusterIntervalBorder;
    private int _roundLevelGridStep = DefaultRoundLevelGridStep;
    private bool _rulerShowTicks = DefaultRulerShowTicks;
    private bool _rulerShowPercent = DefaultRulerShowPercent;
    private bool _rulerShowPnl = DefaultRulerShowPnl;
    private bool _rulerShowVolumeSum = DefaultRulerShowVolumeSum;
    private bool _hoverRulerShowTicks = DefaultHoverRulerShowTicks;
    private bool _hoverRulerShowPercent = DefaultHoverRulerShowPercent;
    private bool _hoverRulerShowPnl = DefaultHoverRulerShowPnl;
    private bool _hoverRulerShowVolumeSum = DefaultHoverRulerShowVolumeSum;
    /// <summary>
    /// Guards Dispose so that a second call does nothing.
    /// </summary>
    private bool _disposed;

    public SharedFontProvider()
    {
        _fontsDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TradeSystem", "fonts");
        // CreateDirectory does nothing if the folder already exists, so this is safe on every
        // start, and it must run before extraction writes files there.
        Directory.CreateDirectory(_fontsDirectory);

        ExtractBundledFonts();
        // Selecting the default font here fills _currentFont and _typeface without raising
        // FontChanged, because no listener can be attached during construction.
        SetFontInternal(DefaultFontId);
    }

    /// <summary>
    /// Exposes the static array itself, so every instance reports the same list in the same order.
    /// </summary>
    public IReadOnlyList<FontOption> AvailableFonts => BundledFonts;
    public SKTypeface Typeface => _typeface;
    public string CurrentFontId => _currentFont.Id;
    public string CurrentFontDisplayName => _currentFont.DisplayName;
    public int BaseFontSize => _baseFontSize;
    public int RowVerticalPadding => _rowVerticalPadding;
    public int OrderBookRightPadding => _orderBookRightPadding;
    public int OrderBookScrollRowsPerWheelClick => _orderBookScrollRowsPerWheelClick;
    public bool ShowOrderBookGrid => _showOrderBookGrid;
    public bool ShowClusterIntervalBorder => _showClusterIntervalBorder;
    public int RoundLevelGridStep => _roundLevelGridStep;
    public bool RulerShowTicks => _rulerShowTicks;
    public bool RulerShowPercent => _rulerShowPercent;
    public bool RulerShowPnl => _rulerShowPnl;
    public bool RulerShowVolumeSum => _rulerShowVolumeSum;
    public bool HoverRulerShowTicks => _hoverRulerShowTicks;
    public bool HoverRulerShowPercent => _hoverRulerShowPercent;
    public bool HoverRulerShowPnl => _hoverRulerShowPnl;
    public bool HoverRulerShowVolumeSum => _hoverRulerShowVolumeSum;
    public string FontsDirectory => _fontsDirectory;
    /// <summary>
    /// Each event is raised synchronously by its setter after the new value is stored, so handlers
    /// read the updated property.
    /// </summary>
    public event EventHandler FontChanged;
    public event EventHandler FontSizeChanged;
    public event EventHandler RowVerticalPaddingChanged;
    public event EventHandler OrderBookRightPaddingChanged;
    public event EventHandler OrderBookScrollRowsPerWheelClickChanged;
    public event EventHandler ShowOrderBookGridChanged;
    public event EventHandler ShowClusterIntervalBorderChanged;
    public event EventHandler RoundLevelGridStepChanged;
    public event EventHandler RulerSettingsChanged;
    public event EventHandler HoverRulerSettingsChanged;

    public void SetFont(string fontId)
    {
        // A null or empty id, or the id already selected, is ignored and raises no event.
        if (string.IsNullOrEmpty(fontId) || fontId == _currentFont.Id)
            return;

        // An unknown id resolves to Verdana in SetFontInternal, and the event is still raised with
        // Verdana selected.
        if (SetFontInternal(fontId))
            FontChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Resets only the font, font size, row padding, order book right padding and scroll step. The
    /// grid, round level and ruler settings keep their values. Each setter raises its own event
    /// only if its value actually changes.
    /// </summary>
    public void ResetToDefaults()
    {
        SetFont(DefaultFontId);
        SetBaseFontSize(DefaultFontSize);
        SetRowVerticalPadding(DefaultRowVerticalPadding);
        SetOrderBookRightPadding(DefaultOrderBookRightPadding);
        SetOrderBookScrollRowsPerWheelClick(DefaultOrderBookScrollRowsPerWheelClick);
    }

    public void SetBaseFontSize(int size)
    {
        // Out-of-range input is clamped, not rejected: 30 becomes 24 and 5 becomes 8. If the
        // clamped value equals the current size, no event fires.
        int clamped = Math.Clamp(size, MinFontSize, MaxFontSize);
        if (clamped == _baseFontSize) return;
        _baseFontSize = clamped;
        FontSizeChanged?.Invoke(this, EventArgs.Empty);
    }

    public void SetRowVerticalPadding(int padding)
    {
        int clamped = Math.Clamp(padding, MinRowVerticalPadding, MaxRowVerticalPadding);
        if (clamped == _rowVerticalPadding) return;
        _rowVerticalPadding = clamped;
        RowVerticalPaddingChanged?.Invoke(this, EventArgs.Empty);
    }

    public void SetOrderBookRightPadding(int padding)
    {
        int clamped = Math.Clamp(padding, MinOrderBookRightPadding, MaxOrderBookRightPadding);
        if (clamped == _orderBookRightPadding) return;
        _orderBookRightPadding = clamped;
        OrderBookRightPaddingChanged?.Invoke(this, EventArgs.Empty);
    }

    public void SetOrderBookScrollRowsPerWheelClick(int rows)
    {
        // Same clamp-then-compare pattern as the other numeric setters: 0 becomes 1, 50 becomes
        // 20.
        int clamped = Math.Clamp(rows, MinOrderBookScrollRowsPerWheelClick,
            MaxOrderBookScrollRowsPerWheelClick);
        if (clamped == _orderBookScrollRowsPerWheelClick) return;
        _orderBookScrollRowsPerWheelClick = clamped;
        OrderBookScrollRowsPerWheelClickChanged?.Invoke(this, EventArgs.Empty);
    }

    public void SetShowOrderBookGrid(bool show)
    {
        // Boolean setters compare first so that repeated calls with the same value raise no event.
        if (show == _showOrderBookGrid) return;
        _showOrderBookGrid = show;
        ShowOrderBookGridChanged?.Invoke(this, EventArgs.Empty);
    }

    public void SetShowClusterIntervalBorder(bool show)
    {
        if (show == _showClusterIntervalBorder) return;
        _showClusterIntervalBorder = show;
        ShowClusterIntervalBorderChanged?.Invoke(this, EventArgs.Empty);
    }

    public void SetRoundLevelGridStep(int step)
    {
        // For example, 100 is kept, while 50 becomes 0; if the current step is already 0, that
        // call changes nothing and raises no event.
        int normalized = AllowedRoundLevelGridSteps.Contains(step) ? step : DefaultRoundLevelGridStep;
        if (normalized == _roundLevelGridStep) return;
        _roundLevelGridStep = normalized;
        RoundLevelGridStepChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The four ruler setters share RulerSettingsChanged, so a handler cannot tell which flag
    /// changed and should re-read all four.
    /// </summary>
    public void SetRulerShowTicks(bool show)
    {
        if (_rulerShowTicks == show) return;
        _rulerShowTicks = show;
        RulerSettingsChanged?.Invoke(this, EventArgs.Empty);
    }

    public void SetRulerShowPercent(bool show)
    {
        if (_rulerShowPercent == show) return;
        _rulerShowPercent = show;
        RulerSettingsChanged?.Invoke(this, EventArgs.Empty);
    }

    public void SetRulerShowPnl(bool show)
    {
        if (_rulerShowPnl == show) return;
        _rulerShowPnl = show;
        RulerSettingsChanged?.Invoke(this, EventArgs.Empty);
    }

    public void SetRulerShowVolumeSum(bool show)
    {
        if (_rulerShowVolumeSum == show) return;
        _rulerShowVolumeSum = show;
        RulerSettingsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The hover ruler flags mirror the ruler flags but are stored separately and report through
    /// HoverRulerSettingsChanged.
    /// </summary>
    public void SetHoverRulerShowTicks(bool show)
    {
        if (_hoverRulerShowTicks == show) return;
        _hoverRulerShowTicks = show;
        HoverRulerSettingsChanged?.Invoke(this, EventArgs.Empty);
    }

    public void SetHoverRulerShowPercent(bool show)
    {
        if (_hoverRulerShowPercent == show) return;
        _hoverRulerShowPercent = show;
        HoverRulerSettingsChanged?.Invoke(this, EventArgs.Empty);
    }

    public void SetHoverRulerShowPnl(bool show)
    {
        if (_hoverRulerShowPnl == show) return;
        _hoverRulerShowPnl = show;
        HoverRulerSettingsChanged?.Invoke(this, EventArgs.Empty);
    }

    public void SetHoverRulerShowVolumeSum(bool show)
    {
        if (_hoverRulerShowVolumeSum == show) return;
        _hoverRulerShowVolumeSum = show;
        HoverRulerSettingsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Matches the id exactly, case included, and returns null when no bundled font has that id.
    /// </summary>
    public FontOption FindFont(string fontId)
    {
        return BundledFonts.FirstOrDefault(f => f.Id == fontId);
    }

    private bool SetFontInternal(string fontId)
    {
        // Falls back to the default entry when the id is unknown, so an invalid saved id still
        // yields Verdana.
        var option = FindFont(fontId) ?? FindFont(DefaultFontId);
        // Only reached if the default id were missing from BundledFonts; the current font is then
        // left unchanged and the caller is told nothing was set.
        if (option == null) return false;

        // The typeface is resolved before either field is assigned, so _currentFont and _typeface
        // are updated together.
        var newTypeface = GetCachedTypeface(option);
        _currentFont = option;
        _typeface = newTypeface;
        return true;
    }

    private SKTypeface GetCachedTypeface(FontOption option)
    {
        // A cache hit skips both system lookup and resource loading, including for entries that
        // earlier fell back to the default typeface.
        if (_typefaceCache.TryGetValue(option.Id, out var cached))
            return cached;

        SKTypeface typeface;
        if (option.IsSystem)
        {
            // The system font is looked up by display name, not id; if no installed family
            // matches, SkiaSharp's default typeface is used instead.
            typeface = SKFontManager.Default.MatchFamily(option.DisplayName) ?? SKTypeface.Default;
        }
        else
        {
            // Bundled fonts load from the assembly's embedded resource rather than from the copied
            // file, so rendering works even if extraction to disk failed.
            typeface = LoadTypefaceFromResource(option.ResourceName) ?? SKTypeface.Default;
        }

        // The result is cached even when it is the fallback, so a missing font is not looked up
        // again on later switches.
        _typefaceCache[option.Id] = typeface;
        return typeface;
    }

    private static SKTypeface LoadTypefaceFromResource(string resourceName)
    {
        var assembly = typeof(SharedFontProvider).Assembly;
        // GetManifestResourceStream returns null when no resource has that name, and this method
        // then returns null for the caller to replace.
        using var stream = assembly.GetManifestResourceStream(resourceName);
        return stream != null ? SKTypeface.FromStream(stream) : null;
    }

    private void ExtractBundledFonts()
    {
        var assembly = typeof(SharedFontProvider).Assembly;
        foreach (var font in BundledFonts)
        {
            // System fonts have no file to copy.
            if (font.IsSystem) continue;

            string fontPath = Path.Combine(_fontsDirectory, font.FileName);
            // An existing file is never overwritten, so extraction only writes on a first run or
            // after a file was deleted.
            if (File.Exists(fontPath)) continue;

            using var stream = assembly.GetManifestResourceStream(font.ResourceName);
            // A font whose resource is missing is skipped without an error.
            if (stream == null) continue;
            // A failed file creation or copy is swallowed so that one font cannot stop the rest
            // from being extracted or the provider from starting.
            try
            {
                using var file = File.Create(fontPath);
                stream.CopyTo(file);
            }
            catch { }
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Releases every cached typeface, including the one currently exposed through Typeface, so
        // it must not be used after Dispose.
        foreach (var kvp in _typefaceCache)
            kvp.Value.Dispose();
        _typefaceCache.Clear();
    }
}
