/*
 * Edits existing dimensions through a menu: Home clears the text override, N sets new text, R
 * stores a text angle and O stores an oblique angle. `Start` snapshots the dimensions already
 * selected. Once the edit kind and its value are known, `SangBuocChon` applies the edit at once to
 * that snapshot. With no snapshot it switches to box or click selection, and Enter applies the
 * edit to the document's selected dimensions. Clicking one of the snapshot dimensions at the menu
 * jumps straight to new-text editing for that dimension alone. Each change is recorded by cloning
 * the dimension before and after and pushing a geometry undo.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DIMEDIT: hiệu chỉnh kích thước theo prompt AutoCAD — Home / New
/// text / Rotate / Oblique trên kích thước chọn sẵn hoặc chọn sau.
/// </summary>
public sealed class DimEditCommand : CadCommandBase
{
    public override string Name => "DIMEDIT";

    private enum Kieu { Home, NewText, Rotate, Oblique }
    private enum Step { Menu, AskText, AskRotate, AskOblique, Select }

    private Step _step;
    private Kieu _kieu;
    private string? _chuMoi;
    /// <summary>
    /// One angle field serves both Rotate and Oblique, because only one edit kind is active per
    /// run.
    /// </summary>
    private double _goc;
    /// <summary>
    /// First corner of a box selection, carried between clicks by reference through
    /// `ImpliedSelect`.
    /// </summary>
    private Vec2? _boxStart;
    /// <summary>
    /// True only when text editing began by clicking a preselected dimension; it lets Enter at the
    /// text prompt clear the override instead of demanding a value.
    /// </summary>
    private bool _suaChuTrucTiep;

    /// <summary>Kích thước đã chọn trước lệnh (chọn rồi gõ lệnh).</summary>
    private readonly List<CadDimension> _chonTruoc = new();

    public override bool NhaTapChonSauKhiXong => true;

    public override bool ChonQuaImpliedSelect => true;

    public override void Start(CommandContext ctx)
    {
        _chonTruoc.Clear();
        // The snapshot is taken once, so later selection changes do not alter which dimensions
        // receive the edit.
        _chonTruoc.AddRange(ctx.Document.SelectedEntities().OfType<CadDimension>());
        _chuMoi = null;
        _goc = 0;
        _boxStart = null;
        _suaChuTrucTiep = false;
        ExpectsNumericText = false;
        ExpectsFreeText = false;
        _step = Step.Menu;
        Prompt = "Kiểu sửa [H=về mặc định/N=chữ mới/R=xoay chữ/O=xiên đường gióng] <H>:";
        ctx.Msg($"{Name}");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // A click at the menu is treated as a direct text edit only if it lands on a dimension
        // from the snapshot.
        if (_step == Step.Menu && _chonTruoc.Count > 0)
        {
            var tol0 = ctx.Camera.Scale * 8.0;
            var hitDim = _chonTruoc.FirstOrDefault(d => d.HitTest(point, tol0));
            if (hitDim is not null)
            {
                // The snapshot is narrowed to the clicked dimension so only it gets the new text.
                _chonTruoc.Clear();
                _chonTruoc.Add(hitDim);
                _kieu = Kieu.NewText;
                _step = Step.AskText;
                _suaChuTrucTiep = true;
                ExpectsFreeText = true;
                // Shows "<>" when the dimension has no override, matching the prompt's notation
                // for the measured value.
                var hien = string.IsNullOrEmpty(hitDim.TextOverride) ? "<>" : hitDim.TextOverride;
                Prompt = $"Chữ kích thước mới (hiện \"{hien}\", <> = trị số đo, Enter = về trị số đo):";
                return CommandResult.Continue;
            }
        }

        // Clicks outside the `Select` step, and misses at the menu, are ignored.
        if (_step != Step.Select) return CommandResult.Continue;
        return ImpliedSelect.OnPoint(ctx, point, ref _boxStart, p => RubberBandFrom = p);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = text.Trim();
        // Blank text is routed to `OnEnter`, so Enter and an empty line behave the same at every
        // step.
        if (t.Length == 0) return OnEnter(ctx);

        switch (_step)
        {
            case Step.AskText:
                _chuMoi = t;
                return SangBuocChon(ctx);
            case Step.AskRotate:
                // A non-numeric angle keeps the step and prompt so the user can retype.
                if (!NumberInput.TryParse(t, out var r))
                {
                    ctx.Msg($"{Name}: góc xoay chữ phải là số.");
                    return CommandResult.Continue;
                }
                _goc = r;
                return SangBuocChon(ctx);
            case Step.AskOblique:
                if (!NumberInput.TryParse(t, out var o))
                {
                    ctx.Msg($"{Name}: góc xiên phải là số.");
                    return CommandResult.Continue;
                }
                _goc = o;
                return SangBuocChon(ctx);
            case Step.Select:
                return CommandResult.Continue; // chờ click
        }

        // Step.Menu: chọn kiểu
        if (DimContinueCommand.Key(t, "H", "HOME"))
        {
            _kieu = Kieu.Home;
            return SangBuocChon(ctx);
        }
        if (DimContinueCommand.Key(t, "N", "NEW"))
        {
            _kieu = Kieu.NewText;
            _step = Step.AskText;
            ExpectsFreeText = true;
            Prompt = "Nhập chữ kích thước mới:";
            return CommandResult.Continue;
        }
        if (DimContinueCommand.Key(t, "R", "ROTATE"))
        {
            _kieu = Kieu.Rotate;
            _step = Step.AskRotate;
            ExpectsNumericText = true;
            Prompt = "Góc xoay chữ kích thước:";
            return CommandResult.Continue;
        }
        if (DimContinueCommand.Key(t, "O", "OBLIQUE"))
        {
            _kieu = Kieu.Oblique;
            _step = Step.AskOblique;
            ExpectsNumericText = true;
            Prompt = "Góc xiên của đường gióng:";
            return CommandResult.Continue;
        }

        ctx.Msg($"{Name}: nhập H / N / R / O.");
        return CommandResult.Continue;
    }

    private CommandResult SangBuocChon(CommandContext ctx)
    {
        // Both input flags are cleared before applying or selecting, so later input is not taken
        // as a text or number answer.
        ExpectsFreeText = false;
        ExpectsNumericText = false;
        // With a snapshot the edit applies immediately; otherwise the command waits for a
        // selection.
        if (_chonTruoc.Count > 0)
            return ApDung(ctx, _chonTruoc);
        _step = Step.Select;
        Prompt = "Chọn đối tượng:";
        return CommandResult.Continue;
    }

    private CommandResult ApDung(CommandContext ctx, IReadOnlyList<CadDimension> dims)
    {
        // An empty list cancels rather than completing with nothing changed.
        if (dims.Count == 0)
        {
            ctx.Msg($"{Name}: chưa chọn kích thước nào.");
            return CommandResult.Cancelled;
        }

        // Each dimension gets its own clone pair, undo record and redraw.
        foreach (var dim in dims)
        {
            switch (_kieu)
            {
                case Kieu.Home:
                    ApplyHome(ctx, dim);
                    break;
                case Kieu.NewText:
                    // A missing text becomes empty, which `ApplyTextOverride` turns into no
                    // override.
                    ApplyTextOverride(ctx, dim, _chuMoi ?? "");
                    break;
                case Kieu.Rotate:
                    ApplyStyleOverride(ctx, dim, "textangle", _goc, "xoay chữ");
                    break;
                // `Oblique` is the only remaining kind, so the default branch handles it.
                default:
                    ApplyStyleOverride(ctx, dim, "oblique", _goc, "xiên đường gióng");
                    break;
            }
        }

        return CommandResult.Completed;
    }

    private CommandResult ApplyTextOverride(CommandContext ctx, CadDimension dim, string text)
    {
        // The clone is taken before mutation and a second clone after it, giving undo both states.
        var before = dim.CloneEntity();
        // Empty or whitespace-only text removes the override instead of storing blanks.
        dim.TextOverride = string.IsNullOrWhiteSpace(text) ? null : text;
        ctx.PushGeometryUndo(dim, before, dim.CloneEntity(), Name);
        ctx.Msg($"{Name} New — chữ kích thước = \"{text}\".");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    private CommandResult ApplyStyleOverride(
        CommandContext ctx,
        CadDimension dim,
        string key,
        double value,
        string nhan)
    {
        var before = dim.CloneEntity();
        // The angle is stored as an invariant string with up to four decimals, replacing any
        // earlier value under the same key, e.g. 30.123456 becomes "30.1235".
        dim.StyleOverrides[key] = value.ToString("0.####", CultureInfo.InvariantCulture);
        ctx.PushGeometryUndo(dim, before, dim.CloneEntity(), Name);
        ctx.Msg($"{Name} — {nhan} {value:0.##}°.");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        switch (_step)
        {
            // Enter at the menu selects Home, the default shown in the prompt.
            case Step.Menu:
                _kieu = Kieu.Home;
                return SangBuocChon(ctx);
            case Step.Select:
            {
                // At this step the document's current selection, built by the earlier clicks,
                // decides which dimensions are edited.
                var dims = ctx.Document.SelectedEntities().OfType<CadDimension>().ToList();
                if (dims.Count == 0)
                {
                    ctx.Msg($"{Name}: chưa chọn kích thước nào.");
                    return CommandResult.Cancelled;
                }
                return ApDung(ctx, dims);
            }
            case Step.AskText:
                // Enter at the text prompt clears the override only for a direct click edit; after
                // the N menu choice it falls through and asks for a value.
                if (_suaChuTrucTiep)
                {
                    _chuMoi = "";
                    return SangBuocChon(ctx);
                }
                break;
        }

        // Reached when Enter is given where a number or text is still required.
        ctx.Msg($"{Name}: cần một giá trị.");
        return CommandResult.Continue;
    }

    /// <summary>
    /// Kích thước đã chọn trước lệnh: ưu tiên <see cref="CadDimension"/>
    /// linear, nếu không có thì lấy kích thước đầu tiên.
    /// </summary>
    public static CadDimension? GetPreselectedDimension(IEnumerable<Entity> selected)
    {
        var dims = selected.OfType<CadDimension>().ToList();
        if (dims.Count == 0) return null;
        // A linear dimension wins when several are selected; otherwise the first in selection
        // order is returned.
        return dims.FirstOrDefault(d => d.IsLinear) ?? dims[0];
    }

    /// <summary>Pick CadDimension; đối tượng khác bị từ chối.</summary>
    public static CadDimension? TryPickDimension(Vec2 point, CommandContext ctx, out bool rejected)
    {
        // A null result with `rejected` false means nothing was hit; `rejected` true means a
        // non-dimension was hit and a message was shown.
        rejected = false;
        var tol = ctx.Camera.Scale * 8.0;
        var hit = SelectionService.PickEntity(ctx.Document, point, tol, ctx.Settings);
        if (hit is null) return null;
        if (hit is CadDimension dim)
            return dim;

        ctx.MsgTuLenh("chọn CadDimension (DIMLINEAR ưu tiên).");
        rejected = true;
        return null;
    }

    /// <summary>True nếu dim có TextOverride.</summary>
    public static bool HasTextOverride(CadDimension dim) =>
        !string.IsNullOrEmpty(dim.TextOverride);

    /// <summary>Home — xóa TextOverride, giữ vị trí DimLinePoint hiện tại.</summary>
    public static CommandResult ApplyHome(CommandContext ctx, CadDimension dim)
    {
        // Without an override nothing changes, and no undo record is pushed.
        if (!HasTextOverride(dim))
        {
            ctx.Msg("DIMEDIT Home: không có text override.");
            return CommandResult.Completed;
        }

        var before = dim.CloneEntity();
        dim.TextOverride = null;
        ctx.PushGeometryUndo(dim, before, dim.CloneEntity(), "DIMEDIT Home");
        ctx.Msg("DIMEDIT Home: đã reset text override.");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>New — đặt vị trí dim line mới.</summary>
    public static CommandResult ApplyNewDimLinePoint(
        CommandContext ctx,
        CadDimension dim,
        Vec2 newPoint)
    {
        // Points closer than 1e-6 count as unchanged, which avoids an empty undo step.
        if (Vec2.Distance(dim.DimLinePoint, newPoint) < 1e-6)
        {
            ctx.Msg("DIMEDIT New: điểm trùng DimLinePoint hiện tại.");
            return CommandResult.Completed;
        }

        var before = dim.CloneEntity();
        dim.DimLinePoint = newPoint;
        var after = dim.CloneEntity();
        ctx.PushGeometryUndo(dim, before, after, "DIMEDIT New");
        ctx.Msg($"DIMEDIT New — DimLinePoint ({newPoint.X:0.##}, {newPoint.Y:0.##}).");
        ctx.Redraw();
        return CommandResult.Completed;
    }
}
