/*
 * Sets the document's PlotLimits from two picked corners; ON or OFF at the first prompt instead
 * toggles LimcheckCount. _first holds the first corner between the two OnPoint calls and decides
 * both the prompt text and what Enter means. Enter accepts the shown default: the current usable
 * limits, or 0,0 and 420,297 when none are set. SetLimits and DatKiemTra are static so callers can
 * apply a result directly.
 */
using System.Globalization;
using GalbeLix.Core.Document;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>LIMITS — đặt lại giới hạn không gian mô hình: tham chiếu khi in và kiểm tra.</summary>
public sealed class LimitsCommand : CadCommandBase
{
    public override string Name => "LIMITS";

    public override void Start(CommandContext ctx)
    {
        // Clearing _first makes every run begin at the first corner.
        _first = null;
        ctx.Msg("Đặt lại giới hạn không gian mô hình:");
        Prompt = "Góc dưới-trái giới hạn hoặc [ON/OFF] <" + Diem(GocDuoiTrai(ctx.Document)) + ">:";
    }

    /// <summary>
    /// Enter feeds the shown default corner into OnPoint, so pressing Enter twice re-applies the
    /// current limits, or sets 0,0 to 420,297 when none are usable.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx)
        => _first is null ? OnPoint(GocDuoiTrai(ctx.Document), ctx) : OnPoint(GocTrenPhai(ctx.Document), ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var s = (text ?? "").Trim();
        if (s.Length == 0)
            return OnEnter(ctx);
        if (_first is null)
        {
            if (s.Equals("ON", StringComparison.OrdinalIgnoreCase)) return DatKiemTra(ctx, true);
            if (s.Equals("OFF", StringComparison.OrdinalIgnoreCase)) return DatKiemTra(ctx, false);
            ctx.Msg("LIMITS: chỉ một điểm, hoặc ON / OFF.");
            return CommandResult.Continue;
        }
        // Text at the second prompt is rejected; only a point or Enter moves on.
        ctx.Msg("LIMITS: chỉ góc trên-phải (Enter = giữ nguyên).");
        return CommandResult.Continue;
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        if (_first is null)
        {
            _first = point;
            // RubberBandFrom anchors the preview at the first corner while the second is awaited.
            RubberBandFrom = point;
            Prompt = "Góc trên-phải giới hạn <" + Diem(GocTrenPhai(ctx.Document)) + ">:";
            return CommandResult.Continue;
        }
        var a = _first.Value;
        // Reset before applying, so no corner outlives this pair whatever SetLimits returns.
        _first = null;
        RubberBandFrom = null;
        return SetLimits(ctx, a, point);
    }

    public override void OnCancel(CommandContext ctx)
    {
        _first = null;
        base.OnCancel(ctx);
    }

    /// <summary>Bản thuần logic <c>LIMITS</c> bật/tắt — tương thích test cũ.</summary>
    public static CommandResult DatKiemTra(CommandContext ctx, bool bat)
    {
        // Only the check value and LimcheckLastRun change; PlotLimits is left as it is.
        ctx.Settings.LimcheckCount = bat ? 1 : 0;
        ctx.Settings.LimcheckLastRun = true;
        ctx.Msg(bat
            ? "LIMITS: bật kiểm tra giới hạn (LIMCHECK=1) — hai góc giữ nguyên."
            : "LIMITS: tắt kiểm tra giới hạn (LIMCHECK=0) — hai góc giữ nguyên.");
        return CommandResult.Completed;
    }

    /// <summary>Bản thuần logic <c>LIMITS</c> động — tương thích test cũ.</summary>
    public static CommandResult SetLimits(CommandContext ctx, Vec2 a, Vec2 b)
    {
        var rect = PlotRect.FromCorners(a, b);
        // An unusable rectangle keeps the old limits but still completes the command.
        if (!rect.IsUsable)
        {
            ctx.Msg("LIMITS: hai góc trùng nhau — giới hạn không đổi.");
            return CommandResult.Completed;
        }

        ctx.Document.PlotLimits = rect;
        ctx.Msg($"LIMITS: đã đặt giới hạn {rect.Describe()} ({rect.Width:0.###}×{rect.Height:0.###} {ctx.Document.Units}).");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Falls back to MacDinhMin when PlotLimits is null or not IsUsable.
    /// </summary>
    public static Vec2 GocDuoiTrai(ProjectDocument doc) =>
        doc.PlotLimits is { IsUsable: true } l ? l.Min : MacDinhMin;

    public static Vec2 GocTrenPhai(ProjectDocument doc) =>
        doc.PlotLimits is { IsUsable: true } l ? l.Max : MacDinhMax;

    /// <summary>Hai góc giới hạn mặc định khổ A3 ngang.</summary>
    public static readonly Vec2 MacDinhMin = new(0.0, 0.0);
    public static readonly Vec2 MacDinhMax = new(420.0, 297.0);

    /// <summary>
    /// Invariant culture keeps "." as the decimal mark so the comma separates X and Y; e.g.
    /// (12.34567, 0) shows as "12.346,0".
    /// </summary>
    private static string Diem(Vec2 p)
        => p.X.ToString("0.###", CultureInfo.InvariantCulture)
        + "," + p.Y.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>Chuỗi trạng thái hiện tại của giới hạn bản vẽ.</summary>
    public static string FormatStatus(ProjectDocument doc)
    {
        // Unset and unusable limits are reported the same way.
        if (doc.PlotLimits is not { IsUsable: true } l)
            return "LIMITS hiện tại: chưa đặt — vùng plot Limits lùi về Extents.";
        return $"LIMITS hiện tại: {l.Describe()} ({l.Width:0.###}×{l.Height:0.###} {doc.Units})";
    }

    private Vec2? _first;
}
