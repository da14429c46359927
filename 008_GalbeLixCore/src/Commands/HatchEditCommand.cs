using System.Globalization;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// HATCHEDIT (HE): chọn một hatch (hoặc hatch chọn sẵn), rồi mở hộp thoại sửa (khi App gắn
/// <see cref="MoHopThoai"/>) hoặc sửa trên dòng lệnh: P = mẫu, S = tỉ lệ, A = góc. Mỗi lần sửa một bước undo.
/// </summary>
public sealed class HatchEditCommand : CadCommandBase
{
    private CadHatch? _hatch;
    private char _tuyChon;
    /// <summary>Chế độ tạo lại biên (<see cref="BeginRecreate"/>): loại biên đã chọn, null khi chưa hỏi xong.</summary>
    private bool _taoLaiBien;
    private bool? _bienLaRegion;

    /// <summary>App gắn vào để mở hộp thoại sửa hatch sau khi chọn.</summary>
    public Action<CadHatch>? MoHopThoai { get; set; }

    public override string Name => "HATCHEDIT";

    public override void Start(CommandContext ctx)
    {
        _hatch = null;
        _tuyChon = '\0';
        _taoLaiBien = false;
        _bienLaRegion = null;
        Prompt = "Chọn hatch:";
        if (GetPreselectedHatch(ctx.Document) is { } h) Chon(h, ctx);
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        if (_hatch != null) return CommandResult.Continue;
        var h = TryPickHatch(point, ctx, out var lyDo);
        if (h is null)
        {
            ctx.Msg("HATCHEDIT: " + lyDo);
            return CommandResult.Continue;
        }
        return Chon(h, ctx);
    }

    private CommandResult Chon(CadHatch h, CommandContext ctx)
    {
        _hatch = h;
        if (MoHopThoai is { } mo)
        {
            mo(h);
            return CommandResult.Completed;
        }
        ctx.Msg($"HATCHEDIT — {h.Pattern}, scale {FormatScale(h.PatternScale)}, góc {FormatScale(h.PatternAngleDeg)}.");
        Prompt = "Sửa [P=mẫu/S=tỉ lệ/A=góc] (Enter để xong):";
        return CommandResult.Continue;
    }

    /// <summary>
    /// Mục "Tạo lại biên" của hộp thoại: hỏi loại biên (P = đa tuyến, R = region) rồi có liên kết hatch với
    /// biên mới không, xong chạy <see cref="HatchRecreateBoundary.Run"/>.
    /// </summary>
    public void BeginRecreate(CadHatch h, CommandContext ctx)
    {
        _hatch = h;
        _taoLaiBien = true;
        _bienLaRegion = null;
        ExpectsFreeText = true;
        Prompt = "Loại biên [Polyline/Region] <Polyline>:";
    }

    private CommandResult TaoLaiBien(CadHatch h, string t, CommandContext ctx)
    {
        char c = t.Length == 0 ? '\0' : char.ToUpperInvariant(t[0]);
        if (_bienLaRegion is null)
        {
            if (c is not ('\0' or 'P' or 'R')) { ctx.Msg("HATCHEDIT: gõ P hoặc R."); return CommandResult.Continue; }
            _bienLaRegion = c == 'R';
            Prompt = "Liên kết hatch với biên mới? [Yes/No] <Yes>:";
            return CommandResult.Continue;
        }
        if (c is not ('\0' or 'Y' or 'N')) { ctx.Msg("HATCHEDIT: gõ Y hoặc N."); return CommandResult.Continue; }
        var kq = HatchRecreateBoundary.Run(ctx, h, _bienLaRegion.Value, c != 'N');
        ctx.Msg($"HATCHEDIT: đã tạo {kq.Created} đối tượng biên{(kq.Associated ? ", hatch liên kết với biên mới" : "")}.");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        if (_hatch is not { } h) { ctx.Msg("HATCHEDIT: chọn hatch trước."); return CommandResult.Continue; }
        if (_taoLaiBien) return TaoLaiBien(h, t, ctx);
        if (t.Length == 0) return OnEnter(ctx);
        if (_tuyChon == '\0')
        {
            var c = char.ToUpperInvariant(t[0]);
            if (t.Length != 1 || c is not ('P' or 'S' or 'A')) { ctx.Msg("HATCHEDIT: gõ P, S hoặc A."); return CommandResult.Continue; }
            _tuyChon = c;
            ExpectsFreeText = c == 'P';
            ExpectsNumericText = c != 'P';
            Prompt = c switch
            {
                'P' => $"Tên mẫu <{h.Pattern}>:",
                'S' => $"Tỉ lệ mẫu <{FormatScale(h.PatternScale)}>:",
                _ => $"Góc mẫu <{FormatScale(h.PatternAngleDeg)}>:",
            };
            return CommandResult.Continue;
        }
        var before = (CadHatch)h.CloneEntity();
        switch (_tuyChon)
        {
            case 'P':
                h.Pattern = HatchPatterns.Normalize(t);
                break;
            case 'S':
                if (!NumberInput.TryParse(t, out var s) || !(s > 0) || !double.IsFinite(s)) { ctx.Msg("HATCHEDIT: tỉ lệ phải > 0."); return CommandResult.Continue; }
                h.PatternScale = s;
                break;
            default:
                if (!double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var a) || !double.IsFinite(a)) { ctx.Msg("HATCHEDIT: góc phải là số."); return CommandResult.Continue; }
                h.PatternAngleDeg = a;
                break;
        }
        ctx.PushGeometryUndo(h, before, (CadHatch)h.CloneEntity(), "HATCHEDIT");
        ctx.Msg($"HATCHEDIT — {h.Pattern}, scale {FormatScale(h.PatternScale)}, góc {FormatScale(h.PatternAngleDeg)}.");
        ctx.Redraw();
        _tuyChon = '\0';
        ExpectsFreeText = false;
        ExpectsNumericText = false;
        Prompt = "Sửa [P=mẫu/S=tỉ lệ/A=góc] (Enter để xong):";
        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx) =>
        _hatch == null ? CommandResult.Cancelled
        : _taoLaiBien ? TaoLaiBien(_hatch, "", ctx)
        : CommandResult.Completed;

    /// <summary>Hatch duy nhất trong tập chọn sẵn (null khi không chọn hatch nào hoặc chọn nhiều hơn một).</summary>
    public static CadHatch? GetPreselectedHatch(GalbeLix.Core.Document.ProjectDocument doc)
    {
        var ds = doc.SelectedEntities().OfType<CadHatch>().Take(2).ToList();
        return ds.Count == 1 ? ds[0] : null;
    }

    /// <summary>Hatch trên cùng dưới điểm chỉ (bỏ qua lớp khóa); null kèm lý do khi không có.</summary>
    public static CadHatch? TryPickHatch(Vec2 point, CommandContext ctx, out string lyDo)
    {
        var tol = ImpliedSelect.PickTol(ctx);
        var h = SelectionService.PickEntities(ctx.Document, point, tol, ctx.Settings, false, false, false)
            .OfType<CadHatch>().LastOrDefault();
        lyDo = h is null ? "không trúng hatch nào." : "";
        return h;
    }

    public static string FormatScale(double value) => value.ToString("0.####", CultureInfo.InvariantCulture);
}
