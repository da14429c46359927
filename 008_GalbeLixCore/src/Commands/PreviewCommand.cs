using System.Globalization;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>PREVIEW</c> — preview of the current drawing/page as it will be plotted.
///
/// <para><b>Interaction.</b> Starting the command marks the document
/// preview-active and writes the plot summary (page setup, paper size, scale,
/// plot area, orientation) and the resolved plot frame to the transcript.
/// Typing a plot area (Display/Extents/Limits/Window or one of the short
/// aliases) switches the area and refreshes the summary. <c>Window</c> asks for
/// two corners when no usable plot window has been picked yet.
/// </para>
///
/// <para><b>Settings contract.</b> PREVIEW reads the effective page-setup
/// record of the document, with the session annotation scale as the scale
/// fallback. Apart from the plot area, the plot window and the preview flag
/// it writes no state.
/// </para>
///
/// <para><b>How to use it</b> — start <c>PREVIEW</c>. <c>Enter</c> or
/// <c>OFF</c> closes the preview. Esc backs out and restores the plot area
/// that was in use before a window pick.
/// </para>
/// </summary>
public sealed class PreviewCommand : CadCommandBase
{
    /// <summary>Default paper size when no page setup is found: <b>A3</b>.</summary>
    public const string DefaultPaperSize = "A3";

    /// <summary>
    /// Default plot scale denominator (1:n): <b>100</b> (1:100).
    /// </summary>
    public const double DefaultScaleDenominator = 100;

    /// <summary>Default plot-area name: <b>Display</b>.</summary>
    public const string DefaultPlotArea = "Display";

    /// <summary>First corner of the AutoCAD-style <c>WINDOW</c> plot-area pick.</summary>
    private Vec2? _windowFirst;

    /// <summary>True while waiting for the two window-plot-area pick points.</summary>
    private bool _pickingWindow;

    /// <summary>Plot-area input before a window pick; restored on Esc (null = never picked).</summary>
    private string? _areaBeforeWindow;

    /// <inheritdoc/>
    public override string Name => "PREVIEW";

    /// <inheritdoc/>
    public override void Start(CommandContext ctx)
    {
        // Pick state is reset on every start so a command object reused after an earlier run does
        // not resume a half-done window pick.
        _windowFirst = null;
        _pickingWindow = false;
        _areaBeforeWindow = null;
        Prompt = "PREVIEW (Enter=đóng / OFF=tắt):";
        ShowPreview(ctx);
    }

    /// <inheritdoc/>
    public override CommandResult OnEnter(CommandContext ctx)
    {
        // While a window pick is pending Enter does not close; only two points or Esc end the
        // pick.
        if (_pickingWindow)
        {
            ctx.Msg("PREVIEW: cần hai góc cửa sổ plot (Esc để bỏ).");
            return CommandResult.Continue;
        }

        ClearPreview(ctx);
        return CommandResult.Completed;
    }

    /// <inheritdoc/>
    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Unlike the settings commands, text is not null-guarded here.
        string trimmed = text.Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        // OFF closes the preview.
        if (IsOff(trimmed))
        {
            // Closing through OFF leaves the plot area and window as they are; only the preview
            // flag drops.
            ClearPreview(ctx);
            ctx.Msg("PREVIEW: đã tắt.");
            return CommandResult.Completed;
        }

        // Plot-area names are checked after OFF, so "0" always closes rather than being read as an
        // area.
        if (TryParsePlotArea(trimmed, out string area))
        {
            // Window asks for two corners only when no usable window is
            // already picked; a re-run with one keeps it with no second ask.
            if (IsWindow(area) && ctx.Document.PlotWindow is not { IsUsable: true })
            {
                // The previous area is saved before it is overwritten so Esc can put it back.
                _areaBeforeWindow = ctx.Document.PlotArea;
                _windowFirst = null;
                _pickingWindow = true;
                // The area switches to Window at once, before any corner is picked.
                ctx.Document.PlotArea = area;
                Prompt = "Góc thứ nhất cửa sổ plot:";
                ctx.Msg("PREVIEW Window: chỉ hai góc cửa sổ plot.");
                return CommandResult.Continue;
            }

            // Non-window areas, or Window with a usable window already stored, apply at once and
            // refresh the summary.
            ctx.Document.PlotArea = area;
            ShowPreview(ctx);
            return CommandResult.Continue;
        }

        ctx.Msg("PREVIEW: Enter=đóng, OFF=tắt, hoặc Display/Extents/Limits/Window.");
        return CommandResult.Continue;
    }

    /// <inheritdoc/>
    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // Points arriving outside a window pick are ignored.
        if (!_pickingWindow)
            return CommandResult.Continue;

        if (_windowFirst is not { } first)
        {
            // The first point only starts the rectangle; nothing is written to the document until
            // the second.
            _windowFirst = point;
            // The window rectangle follows the cursor as the rubber band
            // until the opposite corner lands.
            RubberBandFrom = point;
            Prompt = "Góc đối diện cửa sổ plot:";
            return CommandResult.Continue;
        }

        // FromCorners takes the two points in either order, for example (10,0) then (0,5) gives
        // the same window as (0,0) then (10,5).
        ctx.Document.PlotWindow = PlotRect.FromCorners(first, point);
        _windowFirst = null;
        _pickingWindow = false;
        // Once a window is stored there is nothing to restore on Esc.
        _areaBeforeWindow = null;
        RubberBandFrom = null;
        Prompt = "PREVIEW (Enter=đóng / OFF=tắt):";
        ShowPreview(ctx);
        return CommandResult.Continue;
    }

    /// <inheritdoc/>
    public override void OnCancel(CommandContext ctx)
    {
        // The saved area is restored only mid-pick; after a completed pick Esc keeps the new
        // window and area.
        if (_pickingWindow && _areaBeforeWindow is not null)
            ctx.Document.PlotArea = _areaBeforeWindow;

        _pickingWindow = false;
        _windowFirst = null;
        _areaBeforeWindow = null;
        ClearPreview(ctx);
        base.OnCancel(ctx);
    }

    /// <summary>
    /// Emit the current plot summary through the command transcript and mark
    /// the document preview-active.
    /// </summary>
    public static CommandResult ShowPreview(CommandContext ctx)
    {
        // The summary is built before the flag is set.
        PlotPreviewSummary summary = Resolve(ctx.Document, ctx.Settings);
        ctx.Document.PlotPreviewActive = true;
        foreach (string line in FormatSummaryLines(summary))
            ctx.Msg(line);
        foreach (string line in FormatScopeLines(ctx.Document))
            ctx.Msg(line);
        return CommandResult.Continue;
    }

    /// <summary>
    /// Transcript lines for the <b>resolved plot frame</b>: the rectangle and
    /// its size in document units, plus the applied area and reason when a
    /// fallback was used (<see cref="PlotAreaResolution"/>).
    /// </summary>
    public static IEnumerable<string> FormatScopeLines(ProjectDocument doc)
    {
        // The frame comes from the document geometry, so it may use a fallback area different from
        // the one named in the summary.
        PlotAreaResolution scope = PlotAreaGeometry.Resolve(doc);
        yield return $"  Khung thật: {scope.Rect.Describe()} ({scope.Rect.Width:0.###}×{scope.Rect.Height:0.###} {doc.Units})";
        if (scope.IsFallback)
            yield return "  Áp dụng: " + scope.Applied + " — " + scope.FallbackReason;
    }

    /// <summary>True for the <c>Window</c> plot area; case-insensitive.</summary>
    public static bool IsWindow(string area) => string.Equals(area, "Window", StringComparison.OrdinalIgnoreCase);

    /// <summary>Drop the preview signal.</summary>
    public static void ClearPreview(CommandContext ctx)
    {
        ctx.Document.PlotPreviewActive = false;
    }

    /// <summary>A page-setup record plus the defaults (paper/scale/area).</summary>
    public readonly record struct PlotPreviewSummary(
        string? PageSetupName,
        string PaperSize,
        double ScaleDenominator,
        string PlotArea,
        bool Landscape);

    /// <summary>The closed set of canonical plot areas.</summary>
    public static IReadOnlyList<string> SupportedPlotAreas { get; } = ["Display", "Extents", "Limits", "Window"];

    /// <summary>Pure: read the effective plot summary off the document (page-setup record wins) and session settings (defaults).</summary>
    public static PlotPreviewSummary Resolve(ProjectDocument doc, DraftingSettings settings)
    {
        PageSetupRecord? record = ResolvePageSetup(doc);
        // A blank paper size on the record counts as missing and falls back to A3.
        string paperSize = string.IsNullOrWhiteSpace(record?.PaperSize) ? DefaultPaperSize : record!.PaperSize!;
        bool landscape = record?.Landscape ?? false;
        // A zero or negative record scale is ignored and the session fallback is used.
        double scale = record?.Scale is { } recordScale && recordScale > 0
            ? recordScale
            : ResolveDefaultScaleDenominator(settings);
        // An unknown stored area is shown as Display, but the document value itself is not
        // changed.
        string plotArea = NormalizePlotArea(doc.PlotArea);
        return new PlotPreviewSummary(record?.Name, paperSize, scale, plotArea, landscape);
    }

    /// <summary>
    /// Resolve the effective page-setup record for preview through
    /// <see cref="PlotPageGeometry.ResolveRecord"/>.
    /// </summary>
    public static PageSetupRecord? ResolvePageSetup(ProjectDocument doc)
        => PlotPageGeometry.ResolveRecord(doc);

    /// <summary>
    /// Scale fallback when the page-setup record has none:
    /// <see cref="DraftingSettings.AnnotationScale"/> (read as a denominator,
    /// reciprocal values inverted) unless it is unset or 1, else
    /// <see cref="DefaultScaleDenominator"/>.
    /// </summary>
    public static double ResolveDefaultScaleDenominator(DraftingSettings settings)
    {
        double fallback = settings.AnnotationScale;
        // A scale of exactly 1 (within 1e-12) or not positive means unset and gives 1:100; 0.02
        // becomes 50 and 50 stays 50.
        if (fallback > 0 && Math.Abs(fallback - 1.0) > 1e-12)
            return fallback >= 1.0 ? fallback : 1.0 / fallback; // reciprocal storage -> denominator
        return DefaultScaleDenominator;
    }

    /// <summary>Normalize the document plot area, defaulting to <see cref="DefaultPlotArea"/>.</summary>
    public static string NormalizePlotArea(string? plotArea)
        => TryParsePlotArea(plotArea ?? "", out string canonical) ? canonical : DefaultPlotArea;

    /// <summary>Accept the four supported plot areas and their short aliases case-insensitively; returns canonical spelling.</summary>
    public static bool TryParsePlotArea(string? input, out string canonical)
    {
        canonical = "";
        if (string.IsNullOrWhiteSpace(input))
            return false;

        // Canonical names are matched first, so "window" in any case returns "Window".
        foreach (string area in SupportedPlotAreas)
        {
            if (string.Equals(area, input.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                canonical = area;
                return true;
            }
        }

        // Short and Vietnamese aliases of the canonical names.
        switch (input.Trim().ToUpperInvariant())
        {
            case "HIEN_THI":
            case "HIENTHI":
            case "D":
                canonical = DefaultPlotArea;
                break;
            case "BAO_QUAT":
            case "BAOQUAT":
            case "E":
                canonical = "Extents";
                break;
            case "GIOI_HAN":
            case "GIOIHAN":
            case "L":
                canonical = "Limits";
                break;
            case "CUA_SO":
            case "CUASO":
            case "W":
                canonical = "Window";
                break;
            default:
                canonical = "";
                break;
        }

        // An empty canonical name means no alias matched.
        return canonical.Length > 0;
    }

    /// <summary>True when the preview input names a close action; mirrors the word commands' OFF intent.</summary>
    public static bool IsOff(string input)
    {
        string trimmed = input.Trim();
        // "0" is compared ordinally, so only the plain digit closes; "00" does not.
        return trimmed.Equals("OFF", StringComparison.OrdinalIgnoreCase)
               || trimmed.Equals("0", StringComparison.Ordinal)
               || trimmed.Equals("TAT", StringComparison.OrdinalIgnoreCase)
               || trimmed.Equals("TẮT", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Orientation string (paper landscape vs portrait).</summary>
    public static string FormatOrientation(bool landscape) => landscape ? "Landscape" : "Portrait";

    /// <summary>1:denominator display string.</summary>
    public static string FormatScale(double denominator) => "1:" + denominator.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>Stable transcript lines for the summary.</summary>
    public static IEnumerable<string> FormatSummaryLines(PlotPreviewSummary summary)
    {
        string setup = string.IsNullOrWhiteSpace(summary.PageSetupName) ? "(mặc định)" : summary.PageSetupName!;
        yield return "PREVIEW — tóm tắt plot";
        yield return "  Page setup: " + setup;
        yield return "  Khổ giấy: " + summary.PaperSize;
        yield return "  Tỷ lệ: " + FormatScale(summary.ScaleDenominator);
        yield return "  Vùng plot: " + summary.PlotArea;
        yield return "  Hướng: " + FormatOrientation(summary.Landscape);
    }

    /// <summary>Single-string form of the summary.</summary>
    public static string FormatSummary(PlotPreviewSummary summary)
        => string.Join(Environment.NewLine, FormatSummaryLines(summary));
}
