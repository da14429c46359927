/*
 * Holds four interactive commands: MKLTYPE builds a linetype from sample geometry, MIRRHATCH and
 * MIRRTEXT set mirror options in ctx.Settings, and MLEADERALIGN lines up multileader landing
 * points. Each command keeps its own step field. Start sets the first prompt, and OnText, OnPoint
 * and OnEnter either advance the step or return Completed or Cancelled. MKLTYPE and MLEADERALIGN
 * read the document's current selection, and both push a LambdaUndo whose closures hold the
 * changed objects by reference.
 */
using System.Globalization;
using System.Linq;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>MKLTYPE — tạo nhanh kiểu nét từ một đoạn vạch vẽ mẫu: chọn đoạn, chỉ điểm đầu và điểm cuối của
/// một chu kỳ mẫu, được ngay kiểu nét mới lưu trong bảng (ghi đè nếu trùng tên).</summary>
public sealed class MkLTypeCommand : CadCommandBase
{
    /// <summary>
    /// The phases run in declared order. Select is entered only when nothing is already selected
    /// once the end point is given.
    /// </summary>
    private enum Phase { Name, Desc, AxisStart, AxisEnd, Select }
    private Phase _phase;
    private string _ten = "";
    private string _moTa = "";
    /// <summary>
    /// The two picked points bounding one repeat of the pattern, handed to MauKieuNet.Dung together
    /// with the selection.
    /// </summary>
    private Vec2 _dau, _cuoi;
    /// <summary>
    /// The first corner of a box selection in progress, carried between clicks by ImpliedSelect. It
    /// is cleared in Start so a new run never resumes an old box.
    /// </summary>
    private Vec2? _boxStart;

    public override string Name => "MKLTYPE";

    /// <summary>Bước chọn nét mẫu là <see cref="ImpliedSelect"/>: CHỌN (chưa gì) hay pick một đối tượng được lấy luôn.</summary>
    public override bool ChonQuaImpliedSelect => true;

    public override void Start(CommandContext ctx)
    {
        _ten = _moTa = "";
        _boxStart = null;
        _phase = Phase.Name;
        // Typed free text is expected only during the name and description phases. ChoDiemDau
        // switches it off before points are asked for.
        ExpectsFreeText = true;
        Prompt = "Tên kiểu nét mới:";
        ctx.Msg("MKLTYPE");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string input = (text ?? "").Trim();
        switch (_phase)
        {
            case Phase.Name:
                // An empty name re-prompts silently. KiemTraTen returns a message for an invalid
                // name or null for a valid one.
                if (input.Length == 0) return CommandResult.Continue;
                string? loi = MauKieuNet.KiemTraTen(input);
                if (loi != null)
                {
                    ctx.Msg("MKLTYPE: " + loi);
                    return CommandResult.Continue;
                }
                _ten = input;
                _phase = Phase.Desc;
                Prompt = "Mô tả kiểu nét (Enter = bỏ qua):";
                return CommandResult.Continue;
            case Phase.Desc:
                // An empty reply here has the same effect as Enter in the Desc phase: the
                // description is left blank.
                _moTa = input;
                return ChoDiemDau();
            // Text typed during a point or selection phase is ignored.
            default:
                return CommandResult.Continue;
        }
    }

    private CommandResult ChoDiemDau()
    {
        _phase = Phase.AxisStart;
        ExpectsFreeText = false;
        Prompt = "Chỉ ĐẦU chu kỳ mẫu (điểm bắt đầu của một đoạn lặp):";
        return CommandResult.Continue;
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        switch (_phase)
        {
            case Phase.AxisStart:
                _dau = point;
                _phase = Phase.AxisEnd;
                RubberBandFrom = point;
                Prompt = "Chỉ CUỐI chu kỳ mẫu (độ dài đoạn lặp):";
                return CommandResult.Continue;
            case Phase.AxisEnd:
                // Two points within 1e-9 would give a zero-length cycle. The command stays in
                // AxisEnd so the end point can be picked again.
                if (Vec2.Distance(_dau, point) <= 1e-9)
                {
                    ctx.Msg("MKLTYPE: hai điểm trùng nhau — chu kỳ phải có độ dài.");
                    return CommandResult.Continue;
                }
                _cuoi = point;
                // An existing selection is used as the sample right away, and the Select phase is
                // skipped.
                if (ctx.Document.SelectedEntities().Any()) return Apply(ctx);
                _phase = Phase.Select;
                Prompt = "Chọn các nét mẫu (vạch và chữ) rồi Enter:";
                return CommandResult.Continue;
            case Phase.Select:
                // ImpliedSelect either picks one object or opens and closes a box through
                // _boxStart. The callback moves the rubber band to the box corner.
                return ImpliedSelect.OnPoint(ctx, point, ref _boxStart, p => RubberBandFrom = p);
            default:
                return CommandResult.Continue;
        }
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        switch (_phase)
        {
            case Phase.Desc:
                _moTa = "";
                return ChoDiemDau();
            case Phase.Select:
                // A Cancelled result from ImpliedSelect ends the command. Any other result builds
                // the linetype from whatever is now selected.
                return ImpliedSelect.OnEnter(ctx, () => { }) == CommandResult.Cancelled
                    ? CommandResult.Cancelled
                    : Apply(ctx);
            default:
                // Enter cannot skip the name or either axis point.
                ctx.Msg("MKLTYPE: bước này cần một câu trả lời.");
                return CommandResult.Continue;
        }
    }

    private CommandResult Apply(CommandContext ctx)
    {
        // The selection is copied to a list so MauKieuNet.Dung works on a fixed set.
        var chon = ctx.Document.SelectedEntities().ToList();
        var kq = MauKieuNet.Dung(_ten, _moTa, _dau, _cuoi, chon);
        if (!kq.Duoc)
        {
            ctx.Msg("MKLTYPE: " + kq.Loi);
            // A failed build ends the command before the linetype table or the undo stack is
            // touched.
            return CommandResult.Cancelled;
        }

        var kho = ctx.Document.Linetypes;
        // Default linetypes are ensured before the name lookup, so a new type that matches a
        // default name replaces it and is counted as an overwrite.
        kho.EnsureDefaults();
        var moi = kq.DinhNghia;
        // The name lookup ignores case. Example: if "Dashed" exists and the new type is "DASHED",
        // the old entry is removed and kept in cu, so the table never holds both spellings.
        string? key = kho.Types.Keys.FirstOrDefault(k => k.Equals(moi.Name, StringComparison.OrdinalIgnoreCase));
        LinetypeDefinition? cu = key != null ? kho.Types[key] : null;
        if (key != null) kho.Types.Remove(key);
        kho.Types[moi.Name] = moi;

        // Undo removes the new type and restores the old one under its own name, for example
        // "Dashed". Redo removes any entry first, then inserts the new type again.
        ctx.Undo.Push(new LambdaUndo("MKLTYPE",
            undo: () =>
            {
                kho.Types.Remove(moi.Name);
                if (cu != null) kho.Types[cu.Name] = cu;
                ctx.Redraw();
            },
            redo: () =>
            {
                kho.Types.Remove(moi.Name);
                kho.Types[moi.Name] = moi;
                ctx.Redraw();
            }));

        ctx.Msg($"MKLTYPE: đã {(cu != null ? "ghi đè" : "tạo")} kiểu nét \"{moi.Name}\" — chu kỳ {kq.ChuKy:0.####}, {kq.SoVach} vạch, {kq.SoChu} chữ.");
        // Skipped objects are reported only when the builder dropped at least one, either off-axis
        // strokes or objects that are neither strokes nor text.
        if (kq.BoQuaLech + kq.BoQuaLoai > 0)
            ctx.Msg($"MKLTYPE: bỏ qua {kq.BoQuaLech} nét lệch trục/ngoài chu kỳ và {kq.BoQuaLoai} đối tượng không phải vạch hay chữ.");
        ctx.Redraw();
        return CommandResult.Completed;
    }
}

/// <summary>
/// MIRRHATCH — đặt giá trị mirror cho HATCH: 0 = không (mặc định), 1 = lật luôn mẫu vùng tô theo.
/// Giá trị ghi vào <see cref="DraftingSettings.MirrhatchCount"/> và được MIRROR đọc khi tạo bản sao đối xứng.
/// </summary>
public sealed class MirrhatchCommand : CadCommandBase
{
    /// <summary>
    /// The accepted range is 0 to 1. A stored value outside it is read as DefaultCount.
    /// </summary>
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "MIRRHATCH";

    public override void Start(CommandContext ctx)
    {
        // The prompt default is the resolved value, so an out-of-range stored count shows as 0.
        int count = ResolveCount(ctx.Settings);
        Prompt = $"MIRRHATCH (gương hatch 0-1) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Enter repairs an out-of-range stored value, reports it and completes without setting the
        // last-run flag.
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
            return OnEnter(ctx);

        if (!TryParseCount(input, out int count))
        {
            ctx.Msg("MIRRHATCH: gương hatch phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        // Reached only with a value already checked to be in range.
        ctx.Settings.MirrhatchCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("MIRRHATCH: đã hủy.");
        // The base cancel handling still runs after the message.
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // Marks that a value was set through this command. FormatStatus reports the flag.
        ctx.Settings.MirrhatchLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunMirrhatch(CommandContext ctx)
    {
        // Re-applies the stored count, or 0 if the stored value is invalid.
        return RunMirrhatch(ResolveCount(ctx.Settings), ctx);
    }

    public static CommandResult RunMirrhatch(int count, CommandContext ctx)
    {
        // An invalid count leaves the settings unchanged and returns Continue, so a prompt can ask
        // again.
        if (!IsValidCount(count))
        {
            ctx.Msg("MIRRHATCH: gương hatch phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.MirrhatchCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.MirrhatchCount))
            settings.MirrhatchCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        return IsValidCount(settings.MirrhatchCount) ? settings.MirrhatchCount : DefaultCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = DefaultCount;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string value = input.Trim();
        // Invariant parsing is tried first and the current culture second. Example: "1" gives 1
        // and passes, while "2" parses but fails the range check, so the method returns false with
        // count set to 2; callers must check the result before using count.
        if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(value, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
    {
        return count >= MinCount && count <= MaxCount;
    }

    public static string FormatStatus(DraftingSettings settings)
    {
        return $"MIRRHATCH hiện tại: count={ResolveCount(settings)}, lastRun={(settings.MirrhatchLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return $"MIRRHATCH = {ResolveCount(settings)} (bật thì MIRROR lật cả mẫu vùng tô, tắt thì chỉ lật biên).";
    }
}

/// <summary>
/// MIRRTEXT — lệnh drafting settings: dùng để đặt biến `mirrText` lưu trong DraftingSettings.
/// Tham số (optional): ON | OFF | TOGGLE (cũng chấp nhận 1|0).
/// Không bắt buộc nhập; nếu Enter thì giữ giá trị hiện tại.
/// </summary>
public sealed class MirrTextCommand : CadCommandBase
{
    public override string Name => "MIRRTEXT";

    public override void Start(CommandContext ctx)
    {
        // Hiển thị giá trị hiện tại theo AutoCAD-style: mặc định OFF
        Prompt = $"MIRRTEXT [ON/OFF/TOGGLE] <OFF>:";
        ctx.Msg($"MIRRTEXT hiện tại: {FormatMirrText(ctx.Settings.MirrText)}");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string input = text.Trim();

        // Trường hợp chỉ Enter — giữ nguyên giá trị hiện tại
        if (string.IsNullOrEmpty(input))
            return CommandResult.Continue;

        // The current value is passed in so TOGGLE can invert it.
        if (!TryParseInput(input, ctx.Settings.MirrText, out var newVal))
        {
            ctx.Msg("MIRRTEXT: dùng ON, OFF, TOGGLE, hoặc 1/0.");
            return CommandResult.Continue;
        }

        ctx.Settings.MirrText = newVal;
        ctx.Msg($"MIRRTEXT: {FormatMirrText(newVal)}");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Sets the value directly without parsing, for callers that already hold a bool.
    /// </summary>
    public static CommandResult SetMirrText(bool mirrText, CommandContext ctx)
    {
        ctx.Settings.MirrText = mirrText;
        ctx.Msg($"MIRRTEXT: {FormatMirrText(mirrText)}");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static bool TryParseInput(string input, bool current, out bool mirrText)
    {
        mirrText = current;
        if (input.Length == 0)
            return false;
        // "ON" and "OFF" ignore case, while "1" and "0" must match exactly. Example: TOGGLE with
        // current true gives false.
        if (input.Equals("ON", StringComparison.OrdinalIgnoreCase) || input == "1")
        {
            mirrText = true;
            return true;
        }
        if (input.Equals("OFF", StringComparison.OrdinalIgnoreCase) || input == "0")
        {
            mirrText = false;
            return true;
        }
        if (input.Equals("TOGGLE", StringComparison.OrdinalIgnoreCase))
        {
            mirrText = !current;
            return true;
        }
        return false;
    }

    public static string FormatMirrText(bool mirrText)
    {
        return mirrText ? "ON" : "OFF";
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Nếu user nhấn Enter (không gõ gì) thì giữ nguyên
        return CommandResult.Completed;
    }
}

/// <summary>
/// MLEADERALIGN — AutoCAD-style: align the CadMLeader landing (base attachment) points.
/// Usage: select multiple mleaders → prompt chọn V (dọc) hoặc H (ngang) hoặc P (song song).
/// V: đồng bộ hoành độ landing (mọi leader cùng X — đường leader song song dọc).
/// H: đồng bộ tung độ landing (mọi leader cùng Y — song song ngang).
/// P: giống V.
/// </summary>
public sealed class MLeaderAlignCommand : CadCommandBase
{
    /// <summary>
    /// Select collects leaders by clicking, and Option reads the V or H choice.
    /// </summary>
    private enum Step { Select, Option }

    /// <summary>Vertical = song song nhau (đường leader dọc), Horizontal = song song ngang.</summary>
    public enum AlignMode { Vertical, Horizontal }

    private Step _step;

    public override string Name => "MLEADERALIGN";

    public override void Start(CommandContext ctx)
    {
        _step = Step.Select;
        // Two or more leaders already selected skip the picking step entirely.
        if (GetSelectedMLeaders(ctx).Count >= 2)
        {
            BeginOption(ctx);
            return;
        }
        Prompt = "Chọn CadMLeader (Enter khi xong, ≥2):";
        ctx.Msg("MLEADERALIGN — căn landing/text multileader (V=dọc / H=ngang)");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        if (_step != Step.Select) return CommandResult.Continue;
        // The pick tolerance is 8 times the camera scale, so the pick area changes with the view.
        double tol = ctx.Camera.Scale * 8.0;
        if (SelectionService.PickEntity(ctx.Document, point, tol, ctx.Settings)
                is not CadMLeader ml)
        {
            ctx.Msg("MLEADERALIGN: chọn CadMLeader.");
            return CommandResult.Continue;
        }
        // A click toggles selection, so clicking a selected leader again deselects it.
        ml.IsSelected = !ml.IsSelected;
        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        switch (_step)
        {
            case Step.Select:
                if (GetSelectedMLeaders(ctx).Count < 2)
                {
                    ctx.Msg("MLEADERALIGN: chọn ít nhất 2 CadMLeader.");
                    return CommandResult.Cancelled;
                }
                BeginOption(ctx);
                return CommandResult.Continue;
            case Step.Option:
                // Enter at the option prompt means V.
                return ApplyAlign(ctx, GetSelectedMLeaders(ctx), AlignMode.Vertical);
            default:
                return CommandResult.Continue;
        }
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        if (_step != Step.Option) return CommandResult.Continue;
        string raw = text.Trim();
        if (raw.Length == 0)
            return ApplyAlign(ctx, GetSelectedMLeaders(ctx), AlignMode.Vertical);

        if (!TryParseMode(raw, out var mode, out string message))
        {
            ctx.Msg(message);
            return CommandResult.Continue;
        }
        return ApplyAlign(ctx, GetSelectedMLeaders(ctx), mode);
    }

    public static List<CadMLeader> GetSelectedMLeaders(CommandContext ctx)
    {
        return ctx.Document.SelectedEntities().OfType<CadMLeader>().ToList();
    }

    public static bool TryParseMode(string input, out AlignMode mode, out string message)
    {
        mode = AlignMode.Vertical;
        message = "";
        switch (input.Trim().ToUpperInvariant())
        {
            case "V":
            case "VERTICAL":
            case "DOC":
            // P and PARALLEL are accepted but map to Vertical, the same as V.
            case "P":
            case "PARALLEL":
                mode = AlignMode.Vertical;
                return true;
            case "H":
            case "HORIZONTAL":
            case "NGANG":
                mode = AlignMode.Horizontal;
                return true;
            default:
                message = "MLEADERALIGN: chọn V (dọc) / H (ngang) [P=song song → V].";
                return false;
        }
    }

    /// <summary>
    /// Căn landing point của một tập leader (điểm nối đường leader nằm trên khung nội dung).
    /// - Vertical (V): mọi landing cùng hoành độ (đường leader song song dọc);
    /// - Horizontal (H): mọi landing cùng tung độ (song song ngang).
    /// </summary>
    public static void AlignLandings(IReadOnlyList<CadMLeader> leaders, AlignMode mode)
    {
        // The first leader in the list is the fixed anchor. Example: anchor landing (10,5) and
        // another at (3,7) give (10,7) for V or (3,5) for H.
        if (leaders.Count < 2)
            return;

        var anchor = leaders[0];
        double x = anchor.LandingPoint.X;
        double y = anchor.LandingPoint.Y;

        for (int i = 1; i < leaders.Count; i++)
        {
            var ml = leaders[i];
            ml.LandingPoint = mode == AlignMode.Vertical
                ? new Vec2(x, ml.LandingPoint.Y)
                : new Vec2(ml.LandingPoint.X, y);
        }
    }

    /// <summary>Trả về danh sách (mleader, landing đích) — leader đầu là mốc.</summary>
    public static IReadOnlyList<(CadMLeader Ml, Vec2 Landing)> ComputeAlignedLandings(
        IReadOnlyList<CadMLeader> leaders,
        AlignMode mode)
    {
        // Computes the targets without moving anything. The anchor keeps its own landing point.
        if (leaders.Count == 0)
            return Array.Empty<(CadMLeader, Vec2)>();

        var anchor = leaders[0];
        double x = anchor.LandingPoint.X;
        double y = anchor.LandingPoint.Y;

        var result = new List<(CadMLeader, Vec2)>(leaders.Count);
        for (int i = 0; i < leaders.Count; i++)
        {
            var ml = leaders[i];
            var landing = i == 0
                ? ml.LandingPoint
                : mode == AlignMode.Vertical
                    ? new Vec2(x, ml.LandingPoint.Y)
                    : new Vec2(ml.LandingPoint.X, y);
            result.Add((ml, landing));
        }

        return result;
    }

    public static CommandResult ApplyAlign(CommandContext ctx, IReadOnlyList<CadMLeader> leaders, AlignMode mode)
    {
        if (leaders.Count < 2)
        {
            ctx.Msg("MLEADERALIGN: cần ít nhất 2 CadMLeader.");
            return CommandResult.Cancelled;
        }

        // Targets are computed first so that only leaders that will actually move get before and
        // after snapshots.
        var pairs = ComputeAlignedLandings(leaders, mode);
        var changing = new List<CadMLeader>();
        foreach (var (ml, landing) in pairs)
        {
            // A shift smaller than 1e-6 counts as already aligned.
            if (Vec2.Distance(ml.LandingPoint, landing) >= 1e-6)
                changing.Add(ml);
        }

        // If nothing would move, the command reports success and adds no undo entry.
        if (changing.Count == 0)
        {
            ctx.Msg($"MLEADERALIGN: {leaders.Count} mleader — đã căn ({ModeLabel(mode)}).");
            ctx.Redraw();
            return CommandResult.Completed;
        }

        // Clones taken before and after the move. CopyAll writes a snapshot back onto the same
        // leader instances, so undo and redo restore geometry in place.
        var before = changing.Select(m => m.CloneEntity()).ToList();
        // Applies the same anchor and mode that produced the targets above.
        AlignLandings(leaders, mode);
        var after = changing.Select(m => m.CloneEntity()).ToList();

        ctx.Undo.Push(new LambdaUndo("MLEADERALIGN",
                              undo: () => { EntityGeometry.CopyAll(before, changing); ctx.Redraw(); },
                              redo: () => { EntityGeometry.CopyAll(after, changing); ctx.Redraw(); }));

        ctx.Msg($"MLEADERALIGN: {leaders.Count} mleader — {ModeLabel(mode)} ({changing.Count} cập nhật).");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static string ModeLabel(AlignMode mode) => mode == AlignMode.Vertical ? "dọc (X)" : "ngang (Y)";

    private void BeginOption(CommandContext ctx)
    {
        // From this step on, OnPoint ignores clicks and only text or Enter is accepted.
        _step = Step.Option;
        Prompt = "Căn [V dọc / H ngang] <V>:";
        ctx.Msg($"MLEADERALIGN — {GetSelectedMLeaders(ctx).Count} mleader; Enter = V (dọc)");
    }
}
