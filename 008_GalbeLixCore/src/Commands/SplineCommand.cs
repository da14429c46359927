/*
 * An interactive command that draws a spline through a state machine held in _buoc, which decides
 * how each clicked point, typed text or Enter is read. In the Diem step, clicks add points to
 * _points. Keywords switch to option steps (method, knots, degree, tolerance, tangents, object
 * pick), which write to ctx.Settings or to the tangent and tolerance fields and then mostly return
 * to Diem through VeBuocDiem. UpdatePrompt must run after every state change, because it derives
 * the prompt, the rubber band anchor and the numeric-text flag from _buoc and the point count.
 * Finishing checks the points with TryCreate, builds the entity in DungSpline according to the
 * chosen method, and passes it to ApplySpline, which sets layer, level, color and linetype and
 * adds it with undo.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// SPLINE — vẽ đường cong trơn qua các điểm khớp hoặc theo đỉnh điều khiển.
/// </summary>
public sealed class SplineCommand : CadCommandBase
{
    /// <summary>
    /// Upper bound for the degree, both when typed and when read from SplDegree; Bac falls back to
    /// 3 for any setting outside 1..BacToiDa.
    /// </summary>
    public const int BacToiDa = 10;

    /// <summary>
    /// Most option states go back to Diem once answered. Answering TiepTuyenCuoi finishes the curve
    /// instead, and ChonDaTuyen ends the command on any hit.
    /// </summary>
    private enum Buoc
    {
        Diem,
        CachDung,
        Nut,
        Bac,
        DungSai,
        TiepTuyenDau,
        TiepTuyenCuoi,
        ChonDaTuyen,
    }

    /// <summary>
    /// Points picked so far. They become control points in CV mode and fit points otherwise. Start
    /// clears the list, so each run of the command begins empty.
    /// </summary>
    private readonly List<Vec2> _points = new();
    private Buoc _buoc;
    /// <summary>
    /// Unit direction vectors, null until given. Only open fit-mode curves use them, because
    /// DungSpline drops them when closed.
    /// </summary>
    private Vec2? _tiepDau;
    private Vec2? _tiepCuoi;
    /// <summary>
    /// Fit tolerance, kept finite and non-negative by OnText. It is reset to 0 on each run and,
    /// unlike method, knots and degree, is not written to ctx.Settings.
    /// </summary>
    private double _dungSai;

    /// <summary>
    /// true = điểm đã chỉ là đỉnh điều khiển; false = đường cong đi qua các điểm đã chỉ.
    /// </summary>
    private bool _cv;

    public override string Name => "SPLINE";

    public override bool BoTapChonSanKhiBatDau => true;

    /// <summary>
    /// Only the method is copied from settings here (SplMethod 1 means CV). Knots and degree are
    /// read from ctx.Settings each time they are needed, so typed changes persist to the next run.
    /// </summary>
    public override void Start(CommandContext ctx)
    {
        _points.Clear();
        _buoc = Buoc.Diem;
        _tiepDau = null;
        _tiepCuoi = null;
        _dungSai = 0;
        _cv = ctx.Settings.SplMethod == 1;
        RubberBandFrom = null;
        BaoCaiDat(ctx);
        UpdatePrompt(ctx);
    }

    /// <summary>
    /// Example: SplDegree 5 gives 5, while 0 or 11 gives 3.
    /// </summary>
    private static int Bac(CommandContext ctx)
    {
        int v = ctx.Settings.SplDegree;
        return v >= 1 && v <= BacToiDa ? ctx.Settings.SplDegree : 3;
    }

    /// <summary>
    /// Đổi SPLKNOTS ra kiểu nút: 1 = căn bậc hai, 2 = đều, còn lại = dây cung.
    /// </summary>
    public static NutSpline NutTheoSysvar(int splKnots) => splKnots switch
    {
        1 => NutSpline.CanBacHai,
        2 => NutSpline.DeuNhau,
        _ => NutSpline.DayCung,
    };

    /// <summary>In cài đặt hiện tại ra dòng lệnh.</summary>
    private void BaoCaiDat(CommandContext ctx)
    {
        // Reports only the setting that matters for the current method: the degree for CV, the
        // knot kind for fit.
        ctx.Msg(_cv
            ? $"Cài đặt hiện tại: Cách dựng=đỉnh điều khiển   Bậc={Bac(ctx)}"
            : $"Cài đặt hiện tại: Cách dựng=điểm khớp   Nút={(NutTheoSysvar(ctx.Settings.SplKnots) == NutSpline.DeuNhau ? "đều"
                : NutTheoSysvar(ctx.Settings.SplKnots) == NutSpline.CanBacHai ? "căn bậc hai" : "dây cung")}");
    }

    /// <summary>
    /// Cập nhật prompt, đường kéo theo con trỏ và kiểu nhập chữ theo bước hiện tại.
    /// </summary>
    private void UpdatePrompt(CommandContext ctx)
    {
        // Tangent, degree and tolerance steps read numbers; method and knot steps read letters, so
        // they stay non-numeric.
        ExpectsNumericText = _buoc is Buoc.TiepTuyenDau or Buoc.TiepTuyenCuoi
                                   or Buoc.Bac or Buoc.DungSai;

        // Tangent steps anchor the rubber band on the first or last point so the cursor shows the
        // direction. They are only reachable with at least one point, so the indexing holds.
        RubberBandFrom = _buoc switch
        {
            Buoc.TiepTuyenDau => _points[0],
            Buoc.TiepTuyenCuoi => _points[^1],
            Buoc.Diem when _points.Count > 0 => _points[^1],
            _ => null,
        };

        // Option prompts show the current default in angle brackets. The Diem step falls to the
        // last arm and lists only the keywords valid for the current point count.
        Prompt = _buoc switch
        {
            Buoc.CachDung => _cv
                ? "Cách dựng spline [F=điểm khớp/CV=đỉnh điều khiển] <đỉnh điều khiển>:"
                : "Cách dựng spline [F=điểm khớp/CV=đỉnh điều khiển] <điểm khớp>:",
            Buoc.Nut => $"Cách đặt nút [C=dây cung/S=căn bậc hai/U=đều] <{NutTheoSysvar(ctx.Settings.SplKnots) switch { NutSpline.DeuNhau => "đều", NutSpline.CanBacHai => "căn bậc hai", _ => "dây cung" }}>:",
            Buoc.Bac => $"Bậc của spline <{Bac(ctx)}>:",
            Buoc.DungSai => $"Dung sai khớp <{_dungSai.ToString("0.####", CultureInfo.InvariantCulture)}>:",
            Buoc.TiepTuyenDau => "Chỉ hướng tiếp tuyến đầu (bấm điểm hoặc gõ góc):",
            Buoc.TiepTuyenCuoi => "Chỉ hướng tiếp tuyến cuối (bấm điểm hoặc gõ góc):",
            Buoc.ChonDaTuyen => "Chọn đa tuyến đã làm trơn spline:",
            _ => _cv ? CauDiemCV() : CauDiemFit(),
        };
    }

    /// <summary>
    /// Offered keywords mirror the guards in OnTextDiemFit: M/K/O only before the first point,
    /// start tangent at exactly one point, end tangent and U from two, C from three.
    /// </summary>
    private string CauDiemFit() => _points.Count switch
    {
        0 => "Chỉ điểm đầu hoặc [M=cách dựng/K=nút/O=đối tượng]:",
        1 => "Chỉ điểm tiếp hoặc [T=tiếp tuyến đầu/L=dung sai]:",
        2 => "Chỉ điểm tiếp hoặc [T=tiếp tuyến cuối/L=dung sai/U=hoàn tác]:",
        _ => "Chỉ điểm tiếp hoặc [T=tiếp tuyến cuối/L=dung sai/U=hoàn tác/C=đóng]:",
    };

    /// <summary>
    /// CV mode has no tangents or tolerance, and degree D takes the place of the knot option.
    /// </summary>
    private string CauDiemCV() => _points.Count switch
    {
        0 => "Chỉ điểm đầu hoặc [M=cách dựng/D=bậc/O=đối tượng]:",
        1 => "Chỉ điểm tiếp:",
        2 => "Chỉ điểm tiếp hoặc [U=hoàn tác]:",
        _ => "Chỉ điểm tiếp hoặc [U=hoàn tác/C=đóng]:",
    };

    /// <summary>
    /// Shared return path for option steps. Going back to Diem and refreshing the prompt also
    /// restores the rubber band from the last point.
    /// </summary>
    private CommandResult VeBuocDiem(CommandContext ctx)
    {
        _buoc = Buoc.Diem;
        UpdatePrompt(ctx);
        return CommandResult.Continue;
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        switch (_buoc)
        {
            case Buoc.Diem:
                _points.Add(point);
                UpdatePrompt(ctx);
                return CommandResult.Continue;

            case Buoc.TiepTuyenDau:
            case Buoc.TiepTuyenCuoi:
                // The tangent is the direction from the anchor point to the click, normalized. A
                // click within 1e-9 of the anchor has no direction, so it is refused and the step
                // stays unchanged.
                Vec2 cu = _buoc == Buoc.TiepTuyenDau ? _points[0] : _points[^1];
                Vec2 day = point - cu;
                if (day.Length < 1e-9)
                {
                    ctx.Msg("SPLINE: điểm ấy trùng điểm gốc nên không cho ra hướng tiếp tuyến.");
                    return CommandResult.Continue;
                }
                return NhanTiepTuyen(day.Normalized(), ctx);

            case Buoc.ChonDaTuyen:
                return ChonDaTuyen(point, ctx);

            // The tolerance step needs typed text, so a click is refused with the same message
            // used for bad input.
            case Buoc.DungSai:
                ctx.Msg("SPLINE: dung sai phải là một số không âm.");
                return CommandResult.Continue;

            default:
                // Bậc, kiểu nút, kiểu dựng nhận chữ, không nhận điểm.
                ctx.Msg("SPLINE: bước này hỏi một lựa chọn, không hỏi điểm.");
                return CommandResult.Continue;
        }
    }

    /// <summary>Tiếp tuyến nhận từ điểm chỉ hoặc từ số góc gõ vào.</summary>
    private CommandResult NhanTiepTuyen(Vec2 huong, CommandContext ctx)
    {
        // A start tangent goes back to collecting points. An end tangent, which is asked for only
        // after points are placed, finishes an open curve at once.
        if (_buoc == Buoc.TiepTuyenDau)
        {
            _tiepDau = huong;
            return VeBuocDiem(ctx);
        }
        _tiepCuoi = huong;
        return Finish(ctx, closed: false);
    }

    /// <summary>
    /// Chọn đa tuyến để đổi thành spline.
    /// </summary>
    private CommandResult ChonDaTuyen(Vec2 point, CommandContext ctx)
    {
        // The pick radius is 8 times the camera scale, the same aperture SPLINEDIT uses. A miss
        // keeps this step so the user can click again, while any hit ends the command because
        // nothing is converted here.
        var vat = SelectionService.PickEntity(ctx.Document, point, ctx.Camera.Scale * 8.0, ctx.Settings);
        if (vat is null)
        {
            ctx.Msg("SPLINE: không trúng đối tượng nào.");
            return CommandResult.Continue;
        }
        if (vat is CadSpline)
        {
            ctx.Msg("SPLINE: đối tượng này đã là spline.");
            return CommandResult.Completed;
        }
        ctx.Msg("SPLINE: chỉ đổi được đa tuyến đã làm trơn spline, vật này không phải loại ấy. Ở đây PEDIT S đổi thẳng đa tuyến thành spline.");
        return CommandResult.Completed;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Trimmed text is used for number parsing and the upper-cased copy for keyword matching,
        // so keywords ignore case.
        var s = text.Trim();
        var key = s.ToUpperInvariant();

        switch (_buoc)
        {
            case Buoc.CachDung:
                // Both F and FIT select fit mode. The choice is stored in SplMethod, so the next
                // SPLINE starts in the same mode.
                if (key is "F" or "FIT") _cv = false;
                else if (key == "CV") _cv = true;
                else { ctx.Msg("SPLINE: gõ F (điểm khớp) hoặc CV (đỉnh điều khiển)."); return CommandResult.Continue; }
                ctx.Settings.SplMethod = _cv ? 1 : 0;
                BaoCaiDat(ctx);
                return VeBuocDiem(ctx);

            case Buoc.Nut:
                // Same numbering that NutTheoSysvar reads back: C 0, S 1, U 2.
                int? kieu = key switch { "C" => 0, "S" => 1, "U" => 2, _ => (int?)null };
                if (kieu is not int k) { ctx.Msg("SPLINE: gõ C (dây cung), S (căn bậc hai) hoặc U (đều)."); return CommandResult.Continue; }
                ctx.Settings.SplKnots = k;
                BaoCaiDat(ctx);
                return VeBuocDiem(ctx);

            case Buoc.Bac:
                // Invariant integer parsing; only whole numbers from 1 to BacToiDa are accepted,
                // and anything else keeps the step open.
                if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int bac)
                    || bac < 1 || bac > BacToiDa)
                { ctx.Msg($"SPLINE: bậc phải là số nguyên từ 1 đến {BacToiDa}."); return CommandResult.Continue; }
                ctx.Settings.SplDegree = bac;
                BaoCaiDat(ctx);
                return VeBuocDiem(ctx);

            case Buoc.DungSai:
                // NaN and infinity can parse but are refused by IsFinite. A negative number gets
                // its own message at the next check, while 0 is accepted.
                if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double tol)
                    || !double.IsFinite(tol))
                { ctx.Msg("SPLINE: dung sai phải là một số không âm."); return CommandResult.Continue; }
                if (tol < 0) { ctx.Msg("SPLINE: dung sai không được âm."); return CommandResult.Continue; }
                _dungSai = tol;
                return VeBuocDiem(ctx);

            case Buoc.TiepTuyenDau:
            case Buoc.TiepTuyenCuoi:
                // Góc tính bằng độ, có thể kèm dấu < phía trước; quy ra một hướng đơn vị.
                string so = s.StartsWith('<') ? s[1..].Trim() : s;
                if (!double.TryParse(so, NumberStyles.Float, CultureInfo.InvariantCulture, out double goc)
                    || !double.IsFinite(goc)) { ctx.Msg("SPLINE: bấm một điểm hoặc gõ góc (độ) cho hướng tiếp tuyến."); return CommandResult.Continue; }
                // Degrees become a unit vector; for example, 90 gives about (0, 1) and 180 gives
                // (-1, 0).
                double radian = goc * Math.PI / 180.0;
                return NhanTiepTuyen(new Vec2(Math.Cos(radian), Math.Sin(radian)), ctx);

            case Buoc.ChonDaTuyen:
                ctx.Msg("SPLINE: bấm lên đa tuyến cần đổi, hoặc Enter để thôi.");
                return CommandResult.Continue;

            default:
                // In the point step, keywords are routed by method because each method allows
                // different options.
                return _cv ? OnTextDiemCV(key, ctx) : OnTextDiemFit(key, ctx);
        }
    }

    /// <summary>
    /// Each keyword matches only together with its point-count guard. Unknown text, or a keyword
    /// outside its guard, is ignored silently and the step is unchanged. Example: T with one point
    /// asks for the start tangent, but with three points it asks for the end tangent.
    /// </summary>
    private CommandResult OnTextDiemFit(string key, CommandContext ctx)
    {
        int dem = _points.Count;
        switch (key)
        {
            case "M" when dem == 0: _buoc = Buoc.CachDung; break;
            case "K" when dem == 0: _buoc = Buoc.Nut; break;
            case "O" when dem == 0: _buoc = Buoc.ChonDaTuyen; break;
            case "T" when dem == 1: _buoc = Buoc.TiepTuyenDau; break;
            case "T" when dem >= 2: _buoc = Buoc.TiepTuyenCuoi; break;
            case "L" when dem >= 1: _buoc = Buoc.DungSai; break;
            // U needs two points, so undoing never empties the list. C needs three, which matches
            // TryCreate's rule for closed curves.
            case "U" when dem >= 2: return HoanTac(ctx);
            case "C" when dem >= 3: return Finish(ctx, closed: true);
            default: return CommandResult.Continue;
        }
        UpdatePrompt(ctx);
        return CommandResult.Continue;
    }

    /// <summary>
    /// Same guard scheme as fit mode, without the tangent and tolerance keywords.
    /// </summary>
    private CommandResult OnTextDiemCV(string key, CommandContext ctx)
    {
        int dem = _points.Count;
        switch (key)
        {
            case "M" when dem == 0: _buoc = Buoc.CachDung; break;
            case "D" when dem == 0: _buoc = Buoc.Bac; break;
            case "O" when dem == 0: _buoc = Buoc.ChonDaTuyen; break;
            case "U" when dem >= 2: return HoanTac(ctx);
            case "C" when dem >= 3: return Finish(ctx, closed: true);
            default: return CommandResult.Continue;
        }
        UpdatePrompt(ctx);
        return CommandResult.Continue;
    }

    /// <summary>
    /// U bỏ điểm cuối vừa chỉ và báo lại toạ độ của nó.
    /// </summary>
    private CommandResult HoanTac(CommandContext ctx)
    {
        // Callers guarantee at least two points, so the last point exists and at least one point
        // remains after removal.
        var diem = _points[^1];
        _points.RemoveAt(_points.Count - 1);
        UpdatePrompt(ctx);
        ctx.Msg($"SPLINE: đã hoàn tác control point {diem.X:0.####},{diem.Y:0.####}.");
        return CommandResult.Continue;
    }

    /// <summary>
    /// Enter ở bước chỉ điểm thì kết thúc spline; ở bước hỏi lựa chọn thì giữ mặc định và quay về chỉ điểm.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx)
    {
        switch (_buoc)
        {
            case Buoc.Diem:
                // With fewer than two points, Enter cancels the whole command instead of waiting
                // for more points.
                if (_points.Count < 2)
                {
                    ctx.Msg("SPLINE: cần ít nhất 2 control points.");
                    return CommandResult.Cancelled;
                }
                return Finish(ctx, closed: false);

            case Buoc.ChonDaTuyen:
                return CommandResult.Completed;

            default:
                // Enter in an option step keeps the default. For the end-tangent step this means
                // no tangent is set, and the command goes back to collecting points rather than
                // finishing.
                return VeBuocDiem(ctx);
        }
    }

    public override void OnCancel(CommandContext ctx)
    {
        // Leaves no option step or numeric-text mode active after a cancel.
        _buoc = Buoc.Diem;
        ExpectsNumericText = false;
        base.OnCancel(ctx);
    }

    public override IReadOnlyList<Entity> PreviewAt(Vec2 cursor, CommandContext ctx)
    {
        // Hỏi lựa chọn hay chọn đa tuyến thì không vẽ thử.
        if (_buoc != Buoc.Diem || _points.Count == 0)
            return Array.Empty<Entity>();
        // The cursor is added as a provisional last point, so the preview is already a two-point
        // curve after one click; working on a copy leaves _points untouched.
        var pts = new List<Vec2>(_points.Count + 1);
        pts.AddRange(_points);
        pts.Add(cursor);
        var spl = DungSpline(pts, closed: false, ctx);
        return spl is null ? Array.Empty<Entity>() : new[] { spl };
    }

    /// <summary>
    /// Dựng spline từ danh sách điểm theo cách dựng và cài đặt hiện tại.
    /// </summary>
    private CadSpline? DungSpline(List<Vec2> diem, bool closed, CommandContext ctx)
    {
        // Fewer than two points gives null, and PreviewAt then shows nothing.
        if (diem.Count < 2) return null;
        // In CV mode the degree is capped at count minus 1. With 3 points and a degree setting of
        // 3, the curve gets degree 2.
        if (_cv) return new CadSpline
        {
            Kieu = KieuSpline.DinhDieuKhien,
            Degree = Math.Min(Bac(ctx), diem.Count - 1),
            ControlPoints = diem,
            IsClosed = closed,
        };
        // Fit mode carries the knot kind, tangents and tolerance, and drops the tangents on closed
        // curves.
        return new CadSpline
        {
            Kieu = KieuSpline.QuaDiem,
            KieuNut = NutTheoSysvar(ctx.Settings.SplKnots),
            ControlPoints = diem,
            IsClosed = closed,
            TiepTuyenDau = closed ? null : _tiepDau,
            TiepTuyenCuoi = closed ? null : _tiepCuoi,
            SaiSoKhop = _dungSai,
        };
    }

    /// <summary>
    /// Shared check: at least 2 points, and at least 3 if closed. The spline it builds copies the
    /// list and sets only the points and closure.
    /// </summary>
    public static bool TryCreate(
        IReadOnlyList<Vec2> controlPoints,
        bool closed,
        out CadSpline? spline,
        out string message)
    {
        spline = null;
        message = "";

        if (controlPoints.Count < 2)
        {
            message = "SPLINE: cần ít nhất 2 control points.";
            return false;
        }

        if (closed && controlPoints.Count < 3)
        {
            message = "SPLINE: spline đóng cần ≥3 control points.";
            return false;
        }

        spline = new CadSpline { ControlPoints = controlPoints.ToList(), IsClosed = closed };
        return true;
    }

    /// <summary>
    /// Overload for raw points. When the check fails, the message is shown and the command is
    /// cancelled.
    /// </summary>
    public static CommandResult ApplySpline(
        CommandContext ctx,
        IReadOnlyList<Vec2> controlPoints,
        bool closed,
        Guid layerId,
        Guid levelId)
    {
        if (!TryCreate(controlPoints, closed, out var spline, out var message))
        {
            ctx.Msg(message);
            return CommandResult.Cancelled;
        }

        return ApplySpline(ctx, spline!, layerId, levelId);
    }

    /// <summary>
    /// Sets the given layer and level, then the current color and linetype, and adds the entity
    /// through AddWithUndo; the undo label marks closed curves.
    /// </summary>
    public static CommandResult ApplySpline(CommandContext ctx, CadSpline spline, Guid layerId, Guid levelId)
    {
        spline.LayerId = layerId;
        spline.LevelId = levelId;
        ColorCommand.ApplyCurrentColor(spline, ctx);
        LinetypeCommand.ApplyCurrentLinetype(spline, ctx);
        ctx.AddWithUndo(spline, spline.IsClosed ? "SPLINE (closed)" : "SPLINE");
        ctx.Msg($"SPLINE: {spline.ControlPoints.Count} control points, closed={spline.IsClosed}.");
        return CommandResult.Completed;
    }

    private CommandResult Finish(CommandContext ctx, bool closed)
    {
        if (!TryCreate(_points, closed, out var spline, out var message))
        {
            ctx.Msg(message);
            return CommandResult.Cancelled;
        }
        // TryCreate only checks the points here. The entity actually added comes from DungSpline,
        // built from a copy of _points, so it does not share the command's list; it cannot be null
        // because the check guaranteed at least two points.
        return ApplySpline(ctx, DungSpline(_points.ToList(), closed, ctx)!, ctx.Document.CurrentLayerId, ctx.Document.ActiveLevelId);
    }
}
