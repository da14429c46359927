/*
 * Runs offsetting as a step machine held in _buoc. The flow goes from the distance or option
 * prompt to picking an object, then picking a side, and then back to picking an object until
 * Enter. In through mode (_diQua) the distance is measured from each side point with
 * OffsetGeometry.PickDistance; otherwise the fixed _khoang is used. TryOffset sends the source to
 * an OffsetGeometry routine by entity type and copies the source layer onto the result. Each
 * success adds the copy with undo and, when OffsetEraseSource is on, removes the source as well.
 */
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// OFFSET (O): khoảng cách (hoặc T = đi qua điểm, E = xóa nguồn), rồi lặp: chọn đối tượng → chỉ phía.
/// Bản song song giữ lớp và thuộc tính của nguồn; mỗi bản một bước undo. Enter để kết thúc.
/// </summary>
public sealed class OffsetCommand : CadCommandBase
{
    /// <summary>
    /// Steps in order: distance, optional erase-source question, object pick, side pick.
    /// </summary>
    private enum Buoc { KhoangCach, XoaNguon, ChonVat, ChonPhia }

    private Buoc _buoc;
    private double _khoang;
    private bool _diQua;
    /// <summary>
    /// Set at the object step, used at the side step, and cleared again by SangChon.
    /// </summary>
    private Entity? _nguon;

    public override string Name => "OFFSET";

    public override void Start(CommandContext ctx)
    {
        _buoc = Buoc.KhoangCach;
        _nguon = null;
        _diQua = false;
        // A non-positive stored distance makes T (through) the default, both in the prompt and in
        // OnEnter.
        _khoang = OffsetdistCommand.ResolveValue(ctx.Settings);
        // Numeric text is expected only at the distance step; E and SangChon turn this off.
        ExpectsNumericText = true;
        Prompt = _khoang > 0
            ? $"Khoảng cách offset hoặc [T=đi qua/E=xóa nguồn] <{OffsetdistCommand.FormatNumber(_khoang)}>:"
            : "Khoảng cách offset hoặc [T=đi qua/E=xóa nguồn] <T>:";
        ctx.Msg($"OFFSET — xóa nguồn={(ctx.Settings.OffsetEraseSource ? "Có" : "Không")}, kiểu nối khe={ctx.Settings.OffsetGapType}");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        // Empty text is routed to OnEnter, so typing nothing behaves like pressing Enter.
        if (t.Length == 0) return OnEnter(ctx);
        switch (_buoc)
        {
            case Buoc.KhoangCach:
                if (t.Equals("T", StringComparison.OrdinalIgnoreCase)) { _diQua = true; return SangChon(ctx); }
                if (t.Equals("E", StringComparison.OrdinalIgnoreCase))
                {
                    _buoc = Buoc.XoaNguon;
                    ExpectsNumericText = false;
                    Prompt = $"Xóa đối tượng nguồn? [Y/N] <{(ctx.Settings.OffsetEraseSource ? "Y" : "N")}>:";
                    return CommandResult.Continue;
                }
                // This check rejects non-numbers, zero, negatives and non-finite values; NaN fails
                // d <= 0 but is then caught by IsFinite.
                if (!NumberInput.TryParse(t, out var d) || d <= 0 || !double.IsFinite(d))
                {
                    ctx.Msg("OFFSET: khoảng cách phải > 0.");
                    return CommandResult.Continue;
                }
                _khoang = d;
                // The typed distance is also written to OffsetdistValue in settings, not only to
                // _khoang.
                ctx.Settings.OffsetdistValue = d;
                return SangChon(ctx);
            case Buoc.XoaNguon:
                if (t.Equals("Y", StringComparison.OrdinalIgnoreCase)) ctx.Settings.OffsetEraseSource = true;
                else if (t.Equals("N", StringComparison.OrdinalIgnoreCase)) ctx.Settings.OffsetEraseSource = false;
                else { ctx.Msg("OFFSET: gõ Y hoặc N."); return CommandResult.Continue; }
                // Start runs again and returns to the distance prompt with the new erase setting
                // shown; it also reloads _khoang and clears _diQua.
                Start(ctx);
                return CommandResult.Continue;
            default:
                ctx.Msg("OFFSET: bước này cần một điểm.");
                return CommandResult.Continue;
        }
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        switch (_buoc)
        {
            case Buoc.KhoangCach:
                // Enter at the distance step uses the current distance if it is positive;
                // otherwise it switches to through mode.
                if (_khoang > 0) return SangChon(ctx);
                _diQua = true;
                return SangChon(ctx);
            case Buoc.XoaNguon:
                Start(ctx);
                return CommandResult.Continue;
            // Enter at the object or side step ends the command.
            default:
                return CommandResult.Completed;
        }
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        if (_buoc == Buoc.ChonVat)
        {
            var tol = ImpliedSelect.PickTol(ctx);
            var vat = SelectionService.PickEntity(ctx.Document, point, tol, ctx.Settings, false, false, false);
            // A missed pick or an object on a locked layer keeps the command at the object step.
            if (vat is null || ctx.Document.IsOnLockedLayer(vat))
            {
                ctx.Msg(vat is null ? "OFFSET: không trúng đối tượng." : "OFFSET: đối tượng nằm trên lớp khóa.");
                return CommandResult.Continue;
            }
            _nguon = vat;
            _buoc = Buoc.ChonPhia;
            Prompt = _diQua ? "Chỉ điểm đi qua:" : "Chỉ phía cần offset:";
            return CommandResult.Continue;
        }
        if (_buoc == Buoc.ChonPhia && _nguon is { } nguon)
        {
            // In through mode the distance is worked out again for every side point.
            double d = _diQua ? OffsetGeometry.PickDistance(nguon, point, ImpliedSelect.PickTol(ctx)) : _khoang;
            // On failure nothing is added or removed, and the loop goes on.
            if (!TryOffset(nguon, d, point, ctx.Settings.OffsetGapType, out var ban) || ban is null)
            {
                ctx.Msg("OFFSET: không offset được đối tượng này với khoảng đã cho.");
            }
            else
            {
                ctx.AddWithUndo(ban, "OFFSET");
                // The source is removed only after the copy has been added.
                if (ctx.Settings.OffsetEraseSource) ctx.RemoveWithUndo([nguon], "OFFSET");
            }
            // Success or failure, the command goes back to picking an object, so it loops until
            // Enter.
            return SangChon(ctx);
        }
        return CommandResult.Continue;
    }

    /// <summary>Bản song song của <paramref name="nguon"/> cách <paramref name="d"/> về phía <paramref name="phia"/>.</summary>
    public static bool TryOffset(Entity nguon, double d, Vec2 phia, int kieuKhe, out Entity? ban)
    {
        ban = null;
        // !(d > 0) also rejects NaN, because every comparison with NaN is false.
        if (!(d > 0) || !double.IsFinite(d)) return false;
        bool ok;
        switch (nguon)
        {
            case CadLine l: ok = OffsetGeometry.TryOffsetLine(l, d, phia, out var rl); ban = rl; break;
            case CadCircle c: ok = OffsetGeometry.TryOffsetCircle(c, d, phia, out var rc); ban = rc; break;
            case CadArc a: ok = OffsetGeometry.TryOffsetArc(a, d, phia, out var ra); ban = ra; break;
            case CadSpline s: ok = OffsetGeometry.TryOffsetSpline(s, d, phia, out var rs); ban = rs; break;
            // Closed polylines must be matched before the general polyline case below, which would
            // match them too; only this path uses the gap type kieuKhe.
            case CadPolyline p when p.IsClosed: ok = OffsetGeometry.TryOffsetClosedPolyline(p, d, phia, kieuKhe, out var rp); ban = rp; break;
            case CadPolyline p: ok = OffsetGeometry.TryOffsetPolyline(p, d, phia, out var ro); ban = ro; break;
            // Any other entity type goes to TryOffsetConstruction, which fills ban directly.
            default: ok = OffsetGeometry.TryOffsetConstruction(nguon, d, phia, out ban); break;
        }
        if (!ok || ban is null) return false;
        // The copy takes the source layer; this runs only when a copy exists.
        ban.LayerId = nguon.LayerId;
        return true;
    }

    private CommandResult SangChon(CommandContext ctx)
    {
        _buoc = Buoc.ChonVat;
        // Clearing the source stops an earlier pick from being used in the next side step.
        _nguon = null;
        ExpectsNumericText = false;
        Prompt = "Chọn đối tượng cần offset (Enter để thoát):";
        return CommandResult.Continue;
    }
}
