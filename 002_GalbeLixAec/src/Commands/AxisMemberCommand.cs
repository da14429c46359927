using System.Globalization;
using GalbeLix.Aec.Entities;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Commands;

/// <summary>
/// Khung dùng chung cho các lệnh vẽ cấu kiện <i>neo theo giao trục</i>. Chọn điểm trên lưới → gõ
/// "A-2" hoặc danh sách "A-1 B-3" → có thể nhập thêm độ lệch tim — rồi sinh cấu kiện gắn tham chiếu tới
/// giao đó.
/// </summary>
public abstract class AxisMemberCommandBase : CadCommandBase
{
    /// <summary>
    /// This is null until a grid is chosen; every step after grid selection depends on it.
    /// </summary>
    protected AecAxisGrid? Luoi;

    /// <summary>Gọi khi đã có lưới — chuyển sang bước kế và đặt lời nhắc.</summary>
    protected abstract void HoiSauKhiCoLuoi(CommandContext ctx);
    /// <summary>Tên lớp bản vẽ chứa cấu kiện.</summary>
    protected abstract string TenLop { get; }

    /// <summary>
    /// Returns false only when the drawing has no grid, and the command then stays idle. It returns
    /// true with an empty grid while the user still has to pick among several grids.
    /// </summary>
    protected bool BatDau(CommandContext ctx)
    {
        // State from a previous run is cleared first, so a restart never reuses the old grid or
        // prompt.
        Luoi = null;
        RubberBandFrom = null;
        ExpectsNumericText = false;
        Prompt = "";

        var cacLuoi = ctx.Document.ActiveEntities.OfType<AecAxisGrid>().ToList();
        if (cacLuoi.Count == 0)
        {
            ctx.Msg($"{Name}: bản vẽ chưa có lưới trục nào. Gõ AXISGRID để dựng lưới trước.");
            return false;
        }
        // Đặt lớp hiện hành theo loại cấu kiện.
        ctx.Document.CurrentLayerId = ctx.Document.GetOrCreateLayer(TenLop).Id;

        // With exactly one grid the pick step is skipped and the flow goes straight to the next
        // prompt.
        if (cacLuoi.Count == 1)
        {
            Luoi = cacLuoi[0];
            HoiSauKhiCoLuoi(ctx);
            return true;
        }
        Prompt = "Bản vẽ có nhiều lưới trục — chỉ một điểm trên lưới cần dùng:";
        return true;
    }

    /// <summary>Điểm đầu: chuột hoặc dòng lệnh đều thành toạ độ, rồi chọn lưới gần nhất.</summary>
    protected CommandResult ChonLuoiTaiDiem(Vec2 point, CommandContext ctx)
    {
        // With several grids, the one nearest the picked point is used.
        var luoi = GiaoTrucParser.LuoiGanNhat(ctx, point);
        if (luoi == null)
        {
            ctx.Msg($"{Name}: bản vẽ chưa có lưới trục nào.");
            return CommandResult.Cancelled;
        }
        Luoi = luoi;
        ctx.Msg(AxisGridCommand.MoTa(luoi));
        HoiSauKhiCoLuoi(ctx);
        return CommandResult.Continue;
    }

    protected void HoiDoLech()
    {
        // The offset step accepts typed numbers, so the prompt switches to numeric input.
        ExpectsNumericText = true;
        Prompt = "Độ lệch tim cấu kiện so với giao trục, dx,dy mm <0,0>:";
    }
}

/// <summary>
/// Cột NEO THEO GIAO TRỤC — vẽ bằng bàn phím, không bằng chuột. Giao trục là NGUỒN của toạ độ: cột
/// đặt tại A-1 thì tim nó tính từ lưới ngay bây giờ, và còn kéo theo mối neo để lần sau
/// sửa trục thì cột tự đi theo. Độ lệch dx,dy (tuỳ chọn) dịch tim so với giao trục.
/// </summary>
public sealed class AxisColumnCommand : AxisMemberCommandBase
{
    public override string Name => "AXISCOLUMN";
    protected override string TenLop => "COLUMN";

    private enum Buoc { ChonLuoi, NhapGiaoTruc, NhapDoLech }
    private Buoc _buoc;
    /// <summary>
    /// Intersections are stored as (i, j). In the labels, j gives the letter axis and i gives the
    /// number axis.
    /// </summary>
    private readonly List<(int i, int j)> _giao = new();

    public override void Start(CommandContext ctx)
    {
        _buoc = Buoc.ChonLuoi;
        _giao.Clear();
        if (!BatDau(ctx)) return;
        ctx.Msg($"{Name} — cột neo theo giao trục: sửa nhịp lưới thì cột đi theo.");
    }
    protected override void HoiSauKhiCoLuoi(CommandContext ctx)
    {
        _buoc = Buoc.NhapGiaoTruc;
        ExpectsNumericText = false;
        Prompt = "Giao trục đặt cột, ví dụ A-2 (nhiều cột thì cách nhau dấu cách):";
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        switch (_buoc)
        {
            case Buoc.ChonLuoi:
                return ChonLuoiTaiDiem(point, ctx);
            case Buoc.NhapDoLech:
                // Ở bước độ lệch, toạ độ điểm được dùng làm dx,dy.
                ctx.Msg($"{Name}: nhận độ lệch {GiaoTrucParser.Format(point.X)}, {GiaoTrucParser.Format(point.Y)} mm.");
                // A picked point's X and Y become dx, dy directly; for example a point at (150,
                // -50) makes an offset of 150, -50 mm.
                return Tao(point.X, point.Y, ctx);
            default:
                ctx.Msg($"{Name}: bước này cần gõ tên giao trục, không phải chỉ điểm.");
                return CommandResult.Continue;
        }
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var s = (text ?? "").Trim();
        // Rỗng nghĩa là "xong, dùng giá trị mặc định" — cùng kết quả với OnEnter.
        if (s.Length == 0) return OnEnter(ctx);
        var luoi = Luoi;
        // Text is refused until a grid is chosen, because labels can only be resolved against a
        // grid.
        if (luoi == null || _buoc == Buoc.ChonLuoi)
        {
            ctx.Msg($"{Name}: chỉ một điểm nằm trên lưới trục cần dùng.");
            return CommandResult.Continue;
        }

        if (_buoc == Buoc.NhapDoLech)
        {
            if (!GiaoTrucParser.TryDoLech(s, out var dx, out var dy, out var loi))
            {
                ctx.Msg($"{Name}: {loi}");
                return CommandResult.Continue;
            }
            return Tao(dx, dy, ctx);
        }

        // The whole list is parsed into a temporary list first. One bad label rejects the entire
        // entry and leaves the earlier selection untouched.
        var moi = new List<(int, int)>();
        foreach (var kyHieu in GiaoTrucParser.TachDanhSach(s))
        {
            if (!GiaoTrucParser.TryParse(luoi, kyHieu, out var i, out var j, out var loi))
            {
                ctx.Msg($"{Name}: {loi}");
                return CommandResult.Continue;
            }
            moi.Add((i, j));
        }
        // A new valid list replaces the previous one rather than adding to it.
        _giao.Clear();
        _giao.AddRange(moi);
        _buoc = Buoc.NhapDoLech;
        HoiDoLech();
        return CommandResult.Continue;
    }

    /// <summary>Enter ở bước độ lệch xác nhận (0,0); ở bước khác thì huỷ lệnh.</summary>
    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Enter before the offset step cancels; at the offset step it accepts the (0,0) default.
        if (_buoc != Buoc.NhapDoLech) return CommandResult.Cancelled;
        return Tao(0, 0, ctx);
    }

    private CommandResult Tao(double dx, double dy, CommandContext ctx)
    {
        var luoi = Luoi;
        // With no grid or no intersections nothing is created, and the result is reported as
        // cancelled.
        if (luoi == null || _giao.Count == 0) return CommandResult.Cancelled;

        var idLop = ctx.Document.GetOrCreateLayer(TenLop).Id;
        var nhan = new List<string>(_giao.Count);
        // All columns from one entry share one undo group, so a single undo removes the whole
        // batch.
        ctx.Undo.BeginGroup();
        foreach (var (i, j) in _giao)
        {
            var cot = new AecColumn { LayerId = idLop, LevelId = ctx.Document.ActiveLevelId };
            // The column is anchored before it is added, so it enters the drawing already at the
            // grid position plus the offset.
            cot.AnchorTo(luoi, i, j, dx, dy);
            ctx.AddNewWithUndo(cot, Name);
            // Labels are written letter-then-number (j then i), matching the "A-2" input form.
            nhan.Add($"{luoi.LetterLabel(j)}-{luoi.NumberLabel(i)}");
        }
        ctx.Undo.EndGroup(Name);
        // Offsets under 1e-9 in both axes count as zero, and the offset text is then left out of
        // the message.
        var lech = Math.Abs(dx) < 1e-9 && Math.Abs(dy) < 1e-9
            ? ""
            : $", lệch ({GiaoTrucParser.Format(dx)}, {GiaoTrucParser.Format(dy)}) mm";
        ctx.Msg($"{Name}: đặt {_giao.Count} cột tại {string.Join(", ", nhan)}{lech}.");
        return CommandResult.Completed;
    }
}

/// <summary>
/// Dầm NEO THEO GIAO TRỤC hai đầu — gõ tên giao đầu rồi giao cuối, có thể thêm độ lệch tim.
/// Sửa nhịp lưới thì hai đầu dầm đi theo giao trục.
/// </summary>
public sealed class AxisBeamCommand : AxisMemberCommandBase
{
    public override string Name => "AXISBEAM";
    protected override string TenLop => "BEAM";

    private enum Buoc { ChonLuoi, NhapDau, NhapCuoi, NhapDoLech }
    private Buoc _buoc;
    private (int i, int j)? _dau;
    private (int i, int j)? _cuoi;

    public override void Start(CommandContext ctx)
    {
        _buoc = Buoc.ChonLuoi;
        _dau = null;
        _cuoi = null;
        if (!BatDau(ctx)) return;
        ctx.Msg($"{Name} — dầm neo hai đầu vào giao trục: nới nhịp thì dầm dài ra theo.");
    }
    protected override void HoiSauKhiCoLuoi(CommandContext ctx)
    {
        _buoc = Buoc.NhapDau;
        ExpectsNumericText = false;
        Prompt = "Giao trục đầu dầm, ví dụ A-1:";
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        switch (_buoc)
        {
            case Buoc.ChonLuoi:
                return ChonLuoiTaiDiem(point, ctx);
            case Buoc.NhapDoLech:
                ctx.Msg($"{Name}: nhận độ lệch {GiaoTrucParser.Format(point.X)}, {GiaoTrucParser.Format(point.Y)} mm.");
                return Tao(point.X, point.Y, ctx);
            default:
                ctx.Msg($"{Name}: bước này cần gõ tên giao trục, không phải chỉ điểm.");
                return CommandResult.Continue;
        }
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var s = (text ?? "").Trim();
        // Rỗng nghĩa là "xong, dùng giá trị mặc định" — cùng kết quả với OnEnter.
        if (s.Length == 0) return OnEnter(ctx);
        var luoi = Luoi;
        if (luoi == null || _buoc == Buoc.ChonLuoi)
        {
            ctx.Msg($"{Name}: chỉ một điểm nằm trên lưới trục cần dùng.");
            return CommandResult.Continue;
        }

        if (_buoc == Buoc.NhapDoLech)
        {
            if (!GiaoTrucParser.TryDoLech(s, out var dx, out var dy, out var loi))
            {
                ctx.Msg($"{Name}: {loi}");
                return CommandResult.Continue;
            }
            return Tao(dx, dy, ctx);
        }

        // Start and end intersections are typed one at a time; a list is not accepted here.
        if (!GiaoTrucParser.TryParse(luoi, s, out var i, out var j, out var err))
        {
            ctx.Msg($"{Name}: {err}");
            return CommandResult.Continue;
        }

        if (_buoc == Buoc.NhapDau)
        {
            _dau = (i, j);
            _buoc = Buoc.NhapCuoi;
            Prompt = "Giao trục cuối dầm:";
        }
        else
        {
            // The same intersection for both ends would give a zero-length beam, so the end point
            // is requested again.
            if (_dau is { } d && d.i == i && d.j == j)
            {
                ctx.Msg($"{Name}: hai đầu dầm đang là cùng một giao trục — dầm dài 0. Chọn giao khác.");
                return CommandResult.Continue;
            }
            _cuoi = (i, j);
            _buoc = Buoc.NhapDoLech;
            HoiDoLech();
        }
        return CommandResult.Continue;
    }

    /// <summary>Xem <see cref="AxisColumnCommand.OnEnter"/>.</summary>
    public override CommandResult OnEnter(CommandContext ctx)
    {
        if (_buoc != Buoc.NhapDoLech) return CommandResult.Cancelled;
        return Tao(0, 0, ctx);
    }

    private CommandResult Tao(double dx, double dy, CommandContext ctx)
    {
        var luoi = Luoi;
        // If either end is missing, the command cancels instead of creating a partial beam.
        if (luoi == null || _dau == null || _cuoi == null) return CommandResult.Cancelled;

        var (di, dj) = _dau.Value;
        var (ci, cj) = _cuoi.Value;
        var dam = new AecBeam { LayerId = ctx.Document.GetOrCreateLayer(TenLop).Id, LevelId = ctx.Document.ActiveLevelId };
        // One dx, dy shifts both ends equally, so the offset moves the beam without changing its
        // length.
        dam.AnchorTo(luoi, di, dj, ci, cj, dx, dy);
        ctx.AddNewWithUndo(dam, Name);
        ctx.Msg($"{Name}: dầm {luoi.LetterLabel(dj)}-{luoi.NumberLabel(di)} → {luoi.LetterLabel(cj)}-{luoi.NumberLabel(ci)}, " +
               $"dài {Vec2.Distance(dam.Start, dam.End):0} mm.");
        return CommandResult.Completed;
    }
}

/// <summary>
/// AXISCHECK — soát vì sao cấu kiện neo theo lưới ĐỨNG SAI trong bản vẽ: đếm mối neo, liệt kê
/// mối neo mất lưới, mất trục hoặc lệch tim.
/// </summary>
public sealed class AxisCheckCommand : CadCommandBase
{
    public override string Name => "AXISCHECK";

    public override void Start(CommandContext ctx)
    {
        var entities = ctx.Document.ActiveEntities.ToList();
        var soLuoi = entities.OfType<AecAxisGrid>().Count();
        // Only anchors that are actually anchored are counted; members without an anchor are
        // ignored.
        var soNeo = entities.SelectMany(AxisGridAnchoring.Anchors).Count(a => a.Item3.IsAnchored);

        ctx.Msg($"{Name} — soát cấu kiện neo theo lưới trục: {soNeo} mối neo, {soLuoi} lưới.");
        // With no anchors the audit is skipped and the command ends with a hint.
        if (soNeo == 0)
        {
            ctx.Msg($"{Name}: tầng này chưa có cột hay dầm nào neo theo trục. Đặt bằng AXISCOLUMN / AXISBEAM " +
                   "thì sửa nhịp lưới là cấu kiện đi theo.");
            return;
        }

        var cacLoi = AxisGridAnchoring.Audit(entities);
        if (cacLoi.Count == 0)
        {
            ctx.Msg($"{Name}: mọi mối neo còn nguyên, không có cấu kiện nào lạc trục.");
            return;
        }

        foreach (var issue in cacLoi)
            ctx.Msg($"  ! {MoTaCauKien(issue.Member)}: {issue.MoTa} [{issue.Kind}].");

        // Ba nhóm khác cách xử lý nên đếm riêng.
        var soMat = cacLoi.Count(f => f.Fault == AxisAnchorFault.MatLuoi);
        var soMatTruc = cacLoi.Count(f => f.Fault == AxisAnchorFault.MatTruc);
        var soLech = cacLoi.Count(f => f.Fault == AxisAnchorFault.LechNeo);
        ctx.Msg($"{Name}: {cacLoi.Count} mối neo cần xem — {soMat} mất lưới, {soMatTruc} mất trục, {soLech} lệch tim trục. " +
               "Mất lưới thì dựng lại lưới rồi đặt lại neo; mất trục " +
               "thì cấu kiện đang đứng lơ lửng, đặt lại theo trục còn sống. Lệch tim thì không phải làm gì: " +
               "lượt sửa lưới sau ghi độ lệch vào neo, cột giữ nguyên chỗ.");
    }

    /// <summary>
    /// Start does all the work, so Enter simply ends the command.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    private static string MoTaCauKien(Entity e) => e switch
    {
        AecColumn c => $"Cột tại ({c.Center.X:0}, {c.Center.Y:0})",
        AecBeam dam => $"Dầm ({dam.Start.X:0}, {dam.Start.Y:0}) → ({dam.End.X:0}, {dam.End.Y:0})",
        _ => "Cấu kiện"
    };
}

internal static class SoNhapVao
{
    public static bool TryDouble(string? text, out double value)
    {
        var s = (text ?? "").Trim();
        // The invariant culture is tried first so "1.5" always parses. The current culture is
        // tried second, so a local decimal comma can still be accepted.
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
            || double.TryParse(s, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
    }

    public static bool TryInt(string? text, out int value)
    {
        value = 0;
        if (!TryDouble(text, out var d)) return false;
        // The value is rounded to the nearest integer, for example "2.6" gives 3. Midpoints use
        // banker's rounding: 2.5 gives 2 and 3.5 gives 4.
        value = (int)Math.Round(d);
        return true;
    }
}
