/*
 * Sets the document's plot area by name; choosing Window first collects two corner picks and then
 * stores the rectangle. Typed names are parsed through PreviewCommand. A name other than Window
 * leaves the stored PlotWindow as it is, while Window hands control to OnPoint. Every change goes
 * through Dat, which keeps the old area and window so that a single undo step restores both, and
 * then echoes the status.
 */
using GalbeLix.Core.Document;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// PLOTAREA: vùng in của bản vẽ — Display / Extents / Limits / Window (hai góc). Giá trị nằm ở
/// <c>Document.PlotArea</c> (cửa sổ ở <c>Document.PlotWindow</c>); ô chọn trên ribbon đọc cùng chỗ đó.
/// </summary>
public sealed class PlotAreaCommand : CadCommandBase
{
    /// <summary>
    /// The first window corner; it stays null until the first pick after Window is chosen.
    /// </summary>
    private Vec2? _goc1;
    /// <summary>
    /// Set once Window is typed; it lets OnPoint act and makes Enter cancel instead of completing.
    /// </summary>
    private bool _choCuaSo;

    public override string Name => "PLOTAREA";

    /// <summary>Các vùng in ô chọn ribbon đưa ra.</summary>
    public static IReadOnlyList<string> RibbonAreas => PreviewCommand.SupportedPlotAreas;

    public override void Start(CommandContext ctx)
    {
        _goc1 = null;
        _choCuaSo = false;
        Prompt = $"Vùng in [Display/Extents/Limits/Window] <{ResolveArea(ctx.Document)}>:";
        ctx.Msg(FormatStatus(ctx.Document));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Enter while corners are being chosen abandons the window and leaves the document
        // unchanged.
        if (_choCuaSo) return CommandResult.Cancelled;
        ctx.Msg(FormatStatus(ctx.Document));
        return CommandResult.Completed;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        if (t.Length == 0) return OnEnter(ctx);
        if (!PreviewCommand.TryParsePlotArea(t, out var area))
        {
            ctx.Msg("PLOTAREA: chọn Display, Extents, Limits hoặc Window.");
            return CommandResult.Continue;
        }
        if (area == "Window")
        {
            _choCuaSo = true;
            Prompt = "Góc thứ nhất của cửa sổ in:";
            return CommandResult.Continue;
        }
        // Passing the current PlotWindow leaves it as it is, so only the area name changes.
        return Dat(ctx, area, ctx.Document.PlotWindow);
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        if (!_choCuaSo) return CommandResult.Continue;
        if (_goc1 is not { } a)
        {
            _goc1 = point;
            RubberBandFrom = point;
            Prompt = "Góc đối diện:";
            return CommandResult.Continue;
        }
        // The second pick completes the window, using the first corner captured in a.
        return Dat(ctx, "Window", PlotRect.FromCorners(a, point));
    }

    private static CommandResult Dat(CommandContext ctx, string area, PlotRect? cuaSo)
    {
        var doc = ctx.Document;
        // The old pair is captured before assignment, so undo restores area and window together
        // and redo reapplies the new pair.
        var (cuVung, cuCuaSo) = (doc.PlotArea, doc.PlotWindow);
        doc.PlotArea = area;
        doc.PlotWindow = cuaSo;
        ctx.Undo.Push(new LambdaUndo("PLOTAREA",
            () => { doc.PlotArea = cuVung; doc.PlotWindow = cuCuaSo; },
            () => { doc.PlotArea = area; doc.PlotWindow = cuaSo; }));
        ctx.Msg(FormatStatus(doc));
        return CommandResult.Completed;
    }

    /// <summary>Vùng in đang dùng, tên chuẩn (mặc định Display).</summary>
    public static string ResolveArea(ProjectDocument doc) => PreviewCommand.NormalizePlotArea(doc.PlotArea);

    public static string FormatStatus(ProjectDocument doc)
    {
        var area = ResolveArea(doc);
        // Window shows coordinates only when a rectangle is stored, for example "PLOTAREA: Window
        // (0,0) – (100,50)"; otherwise only the name is shown.
        return area == "Window" && doc.PlotWindow is { } w
            ? $"PLOTAREA: Window ({w.Min.X:0.##},{w.Min.Y:0.##}) – ({w.Max.X:0.##},{w.Max.Y:0.##})"
            : "PLOTAREA: " + area;
    }
}
