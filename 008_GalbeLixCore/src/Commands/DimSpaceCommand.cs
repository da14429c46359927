using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;
namespace GalbeLix.Core.Commands;
/// <summary>
/// <c>DIMSPACE</c> — AutoCAD's classic: dàn đều các chuỗi kích thước thẳng. Chọn 1 kích thước
/// <b>gốc</b>, rồi chọn các kích thước khác; mỗi cái được đẩy trong pháp tuyến của hướng đo sao cho
/// khoảng cách giữa các đường kích thước đều nhau — <b>tính từ gốc</b>, về từng phía (kích thước trước
/// gốc ra xa dần, sau gốc cũng vậy; không xếp chồng lên nhau). Gốc đứng yên.
///
/// <para>Khoảng cách = số trên dòng lệnh, hoặc <c>A</c> (mặc định) = tự động, 2 × cao chữ.
/// Chỉ áp cho dim thẳng (linear) song song với gốc, và chỉ dịch dòng kích thước;
/// dim không song song với gốc bị bỏ qua. Tất cả trong cùng một thao tác Undo.</para>
/// </summary>
public sealed class DimSpaceCommand : CadCommandBase
{
    private enum Step { Base, Select, Spacing }

    private Step _step;
    private CadDimension? _base;
    private List<CadDimension> _others = new();

    private const string PromptGoc = "Chọn kích thước gốc:";
    private const string PromptChon = "Chọn đối tượng — các kích thước cần dàn (Enter khi xong):";
    private const string PromptKhoangCach = "Khoảng cách hoặc [A=tự động] <A>:";

    public override string Name => "DIMSPACE";
    public override bool NhaTapChonSauKhiXong => true;

    public override void Start(CommandContext ctx)
    {
        _base = null;
        _others = new List<CadDimension>();
        ExpectsSelection = false;

        var sel = GetLinearSelected(ctx);
        if (sel.Count >= 2)
        {
            // Chọn sẵn nhiều KT → gốc = cái có offset nhỏ nhất.
            var ordered = sel.OrderBy(d => Math.Abs(d.SignedDimLineOffset()))
                             .ThenBy(d => d.Id).ToList();
            _base = ordered[0];
            _others = ordered.Skip(1).ToList();
            BeginSpacing(ctx);
            return;
        }

        _step = Step.Base;
        Prompt = PromptGoc;
        ctx.Msg("DIMSPACE — dàn đều các kích thước thẳng tính từ một kích thước gốc");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // Khi đang chọn đối tượng, click chuột (pick) đi thẳng vào nhà tập chọn — hai đường độc lập,
        // không lẫn vào điểm lệnh.
        if (_step != Step.Base) return CommandResult.Continue;

        double hit = ctx.Camera.Scale * 8.0;
        if (SelectionService.PickEntity(ctx.Document, point, hit, ctx.Settings, false, false, false)
                is not CadDimension d || !d.IsLinear)
        {
            ctx.Msg("DIMSPACE: kích thước gốc phải là kích thước thẳng (DIMLINEAR/DIMALIGNED) — chọn lại.");
            return CommandResult.Continue;
        }
        _base = d;
        _step = Step.Select;
        ExpectsSelection = true;          // picks của bước này vào nhà tập chọn
        Prompt = PromptChon;
        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        switch (_step)
        {
            case Step.Base:
                return CommandResult.Cancelled;
            case Step.Select:
                ExpectsSelection = false;
                // The base may still be in the selection set, so it is excluded by reference. It
                // never moves.
                _others = GetLinearSelected(ctx).Where(d => !ReferenceEquals(d, _base)).ToList();
                if (_others.Count == 0)
                {
                    ctx.Msg("DIMSPACE: chưa chọn kích thước nào để dàn.");
                    return CommandResult.Cancelled;
                }
                BeginSpacing(ctx);
                return CommandResult.Continue;
            case Step.Spacing:
                // Enter = mặc định = tự động (AutoCAD: A/0).
                return ApplyFromBase(ctx, _base!, _others, AutoSpacing(ctx, _base!));
        }
        return CommandResult.Continue;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        if (_step != Step.Spacing) return CommandResult.Continue;
        string t = text.Trim();
        // Mặc định: tự động (2 × cao chữ). Chữ "A"/"AUTO"/rỗng cũng vậy.
        if (t.Length == 0 || t.Equals("A", StringComparison.OrdinalIgnoreCase)
            || t.Equals("AUTO", StringComparison.OrdinalIgnoreCase))
            return ApplyFromBase(ctx, _base!, _others, AutoSpacing(ctx, _base!));

        // Invariant culture is tried first so that "1.5" parses the same on every locale.
        // NumberInput then handles any other form it accepts. Infinity and NaN are rejected.
        if (!(double.TryParse(t, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double v) || NumberInput.TryParse(t, out v))
            || !double.IsFinite(v))
        {
            ctx.Msg("DIMSPACE: \"" + t + "\" không phải khoảng cách — nhập số (0 = thẳng hàng với gốc) hoặc A.");
            return CommandResult.Continue;
        }
        // Zero is allowed and lines every dim up with the base. Only negative values are refused.
        if (v < 0)
        {
            ctx.Msg("DIMSPACE: khoảng cách không được âm.");
            return CommandResult.Continue;
        }
        return ApplyFromBase(ctx, _base!, _others, v);
    }

    public override void OnCancel(CommandContext ctx)
    {
        // If the command is cancelled mid-selection, the flag is cleared so later picks don't stay
        // routed into the selection set.
        ExpectsSelection = false;       // phòng trường hợp huỷ lúc đang trong bước chọn
        base.OnCancel(ctx);
    }

    /// <summary>Giá trị <c>A</c>: 2 × cao chữ kích thước.</summary>
    public static double AutoSpacing(CommandContext ctx, CadDimension baseDim)
        => 2.0 * baseDim.EffectiveTextHeightMm(ctx.Document.DimStyles, 250.0);

    /// <summary>
    /// Khoảng cách mặc định cho lệnh tự sinh dim: <c>DIMSPACE</c> trong cài đặt nếu &gt; 0,
    /// ngược lại 1,5 × cao chữ của kiểu kích thước hiện hành.
    /// </summary>
    public static double ResolveDefaultSpacing(CommandContext ctx)
    {
        // A positive setting wins. Zero or a negative value falls back to 1.5 × the text height of
        // the current style, with 250.0 passed as the fallback height.
        if (ctx.Settings.DimSpaceMm > 0) return ctx.Settings.DimSpaceMm;
        // Ensures a standard style exists before its text height is read.
        ctx.Document.DimStyles.EnsureStandard();
        return 1.5 * ctx.Document.DimStyles.GetEffectiveTextHeightMm(250.0);
    }

    /// <summary>Các kích thước thẳng trong tập chọn hiện tại.</summary>
    public static List<CadDimension> GetLinearSelected(CommandContext ctx)
        => ctx.Document.SelectedEntities().OfType<CadDimension>().Where(d => d.IsLinear).ToList();

    /// <summary>
    /// Dựng đường kích thước của từng dim theo pháp tuyến từ toạ độ gốc — cách dòng gốc
    /// <paramref name="spacingMm"/>×k (k = 1, 2, …) về phía dim đang nằm so với gốc; mỗi dòng một
    /// mức riêng, không bao giờ dồn trùng. Dim nào không song song với gốc thì bỏ.
    /// Ghi một lượt, một Undo (<c>DIMSPACE</c>).
    /// </summary>
    public static CommandResult ApplyFromBase(CommandContext ctx, CadDimension baseDim,
        IReadOnlyList<CadDimension> others, double spacingMm)
    {
        var (b0, b1) = baseDim.DimLineEndpoints();
        var dir = (b1 - b0).Normalized();
        // The check is on the normalized vector, so a zero-length base line is caught only if
        // Normalized returns a zero vector for it rather than NaN.
        if (dir.Length < 1e-9) { ctx.Msg("DIMSPACE: kích thước gốc suy biến (dài 0)."); return CommandResult.Cancelled; }
        var n = dir.Perp().Normalized();

        // Toạ độ (có dấu) của đường kích thước trên pháp tuyến, đo từ gốc. Dim không song song với gốc bỏ.
        double baseLevel = Vec2.Dot(b0, n);
        var list = new List<(CadDimension D, double Level)>();
        int skippedPlane = 0;
        foreach (var d in others)
        {
            var (e0, e1) = d.DimLineEndpoints();
            var dd = (e1 - e0).Normalized();
            // A cross product of unit vectors above 1e-6 means the dim line is not parallel to the
            // base, and levels on the base normal would mean nothing for it. Zero-length dim lines
            // are skipped here for the same reason.
            if (dd.Length < 1e-9 || Math.Abs(Vec2.Cross(dd, dir)) > 1e-6) { skippedPlane++; continue; }
            list.Add((d, Vec2.Dot(e0, n)));
        }
        if (skippedPlane > 0) ctx.Msg($"DIMSPACE: bỏ qua {skippedPlane} kích thước không song song với gốc.");
        // If every candidate was skipped, nothing is applied and the command cancels.
        if (list.Count == 0) return CommandResult.Cancelled;

        var newLines = new List<(CadDimension D, Vec2 P)>();
        foreach (int sign in new[] { 1, -1 })                      // phía dương, rồi phía âm
        {
            int rank = 0;
            // A dim exactly level with the base counts as the positive side, so it is moved to the
            // first level above the base rather than staying on it.
            foreach (var (d, level) in list.Where(x => (x.Level - baseLevel >= 0 ? 1 : -1) == sign)
                                           .OrderBy(x => Math.Abs(x.Level - baseLevel)).ThenBy(x => x.D.Id))
            {
                rank++;
                // Each dim gets its own level, counted outward from the base: rank k on its side
                // sits at baseLevel ± k × spacing. With spacing 5 and base level 10, the two
                // nearest dims above go to 15 and 20 and the nearest below goes to 5. Spacing 0
                // puts every dim on the base line.
                double target = baseLevel + sign * rank * spacingMm;
                // The move is along the unit normal only, by the gap between the target level and
                // the current level, so each dim keeps its position along the measuring direction.
                newLines.Add((d, d.DimLinePoint + n * (target - level)));
            }
        }
        // Dims already within 1e-6 of their target are left out, so a run that changes nothing
        // pushes no undo entry.
        var changing = newLines.Where(x => Vec2.Distance(x.D.DimLinePoint, x.P) >= 1e-6).ToList();
        if (changing.Count > 0)
        {
            var dims = changing.Select(x => x.D).ToList();
            // The before snapshots must be cloned before any DimLinePoint is written, and the
            // after snapshots only once every write is done. Undo and redo copy these snapshots
            // back onto the same instances.
            var before = dims.Select(d => d.CloneEntity()).ToList();
            foreach (var (d, p) in changing) d.DimLinePoint = p;
            var after = dims.Select(d => d.CloneEntity()).ToList();
            ctx.Undo.Push(new LambdaUndo(
                "DIMSPACE",
                () => { EntityGeometry.CopyAll(before, dims); ctx.Redraw(); },
                () => { EntityGeometry.CopyAll(after, dims); ctx.Redraw(); }));
        }
        ctx.Msg($"DIMSPACE: dàn {list.Count} kích thước cách nhau {spacingMm.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)} tính từ gốc.");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Toạ độ đường kích thước mới cho chuỗi dim — pure, deterministic. Dim được sắp theo offset
    /// có dấu hiện tại (tăng dần); dim thứ <c>k</c> (0-based) lấy offset <c>k × spacingMm</c>.
    /// Trả về (dim, offset mới) toàn bộ thứ tự đã sắp.
    /// </summary>
    public static IReadOnlyList<(CadDimension Dim, double NewOffset)> ComputeEvenOffsets(
        IReadOnlyList<CadDimension> dims, double spacingMm)
    {
        // This sorts by signed offset, unlike ApplyFromBase. The first dim gets offset 0, so it
        // lands on its measured points. With spacing 4, three dims get offsets 0, 4 and 8.
        var ordered = dims
            .Select(d => (d, off: d.SignedDimLineOffset()))
            .OrderBy(x => x.off)
            .ThenBy(x => x.d.Id)        // ổn định khi hoà
            .ToList();
        var result = new List<(CadDimension, double)>(ordered.Count);
        for (int i = 0; i < ordered.Count; i++)
            result.Add((ordered[i].d, i * spacingMm));
        return result;
    }

    /// <summary>
    /// Áp dàn đều theo command context — ghi undo toàn cụm; trả <see cref="CommandResult"/>.
    /// </summary>
    public static CommandResult ApplyDimSpace(
        CommandContext ctx, IReadOnlyList<CadDimension> dims, double spacingMm)
    {
        if (dims.Count < 2)
        {
            ctx.Msg("DIMSPACE: cần ít nhất 2 dim linear.");
            return CommandResult.Cancelled;
        }
        // Unlike the interactive path, zero spacing is refused here, because it would stack every
        // dim at offset 0.
        if (spacingMm <= 0)
        {
            ctx.Msg("DIMSPACE: khoảng cách phải > 0.");
            return CommandResult.Cancelled;
        }

        var newOffsets = ComputeEvenOffsets(dims, spacingMm);

        // Chỉ clone + ghi undo những dim thực sự dịch chuyển; nếu toàn bộ không đổi, in "đã đều"
        // và không push entry undo nào (tránh log trùng lặp khi click DIMSPACE lần 2).
        var changing = new List<CadDimension>();
        foreach (var (d, newOff) in newOffsets)
        {
            var newLinePos = d.DimLinePointAtOffset(newOff);
            if (Vec2.Distance(d.DimLinePoint, newLinePos) >= 1e-6) changing.Add(d);
        }
        if (changing.Count == 0)
        {
            ctx.Msg($"DIMSPACE: {dims.Count} dim — đã đều ({spacingMm:0.##} mm).");
            ctx.Redraw();
            return CommandResult.Completed;
        }

        var before = changing.Select(d => d.CloneEntity()).ToList();
        // The new positions are computed against offsets from before any write, so the order of
        // updates does not matter.
        foreach (var (d, newOff) in newOffsets)
            if (changing.Contains(d))
                d.DimLinePoint = d.DimLinePointAtOffset(newOff);
        var after = changing.Select(d => d.CloneEntity()).ToList();

        ctx.Undo.Push(new LambdaUndo(
            "DIMSPACE",
            () => { EntityGeometry.CopyAll(before, changing); ctx.Redraw(); },
            () => { EntityGeometry.CopyAll(after, changing);  ctx.Redraw(); }));

        ctx.Msg($"DIMSPACE: {dims.Count} dim — spacing {spacingMm:0.##} mm ({changing.Count} cập nhật).");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    private void BeginSpacing(CommandContext ctx)
    {
        _step = Step.Spacing;
        ExpectsSelection = false;
        Prompt = PromptKhoangCach;
        // The auto value is shown beforehand, so the user knows what Enter or A will apply.
        ctx.Msg($"DIMSPACE — {_others.Count} kích thước; A = {AutoSpacing(ctx, _base!).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)} (2 × cao chữ)");
    }
}
