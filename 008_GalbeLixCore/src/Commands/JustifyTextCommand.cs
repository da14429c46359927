using System.Globalization;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// JUSTIFYTEXT — đặt điểm neo của chữ (CadText / MTEXT) mà KHÔNG dời hạng mục.
/// </summary>
/// <remarks>
/// <para>Điểm chèn mới lấy từ <see cref="CadText.AnchorFor"/> nên chữ giữ nguyên chỗ trên bản vẽ.
/// Nhận L/C/M/R và TL/TC/TR/ML/MC/MR/BL/BC/BR; gõ sai thì từ chối.</para>
/// <para><b>Kiểu Align/Fit</b> (cặp điểm): chữ xoay theo đoạn, neo trái dọc chân chữ tại điểm đầu;
/// chiều cao và <see cref="CadText.WidthFactor"/> lấy từ <see cref="CanhDeuHaiDiem"/>.</para>
/// </remarks>
public sealed class JustifyTextCommand : CadCommandBase
{
    private Step _step = Step.Select;
    // Align / Fit: trạng thái của lệnh phụ.
    private bool _canhDeu;
    private Vec2 _diemDau;

    /// <summary>Tỉ lệ rộng/cao trung bình của ký tự Hershey LibreHershey.</summary>
    public const double CharWidthFactor = 0.6;

    public override string Name => "JUSTIFYTEXT";

    public override void Start(CommandContext ctx)
    {
        _step = Step.Select;
        _canhDeu = false;
        RubberBandFrom = null;

        // If texts are already selected, the selection step is skipped and the command goes
        // straight to the anchor prompt.
        if (GetSelectedTexts(ctx).Count >= 1)
            BeginJustification(ctx);
        else
        {
            Prompt = "Chọn chữ cần đổi neo (Enter khi xong):";
            ctx.Msg("JUSTIFYTEXT — đổi điểm neo của chữ, giữ nguyên chỗ chữ trên bản vẽ");
        }
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        switch (_step)
        {
            case Step.Select:
            {
                var entity = TryPickTextEntity(point, ctx, out _);
                if (entity == null) return CommandResult.Continue;
                // A click toggles selection, so clicking a text a second time deselects it.
                // Non-text hits are refused in TryPickTextEntity.
                entity.IsSelected = !entity.IsSelected;
                return CommandResult.Continue;
            }

            case Step.DiemDauDoan:
                _diemDau = point;
                RubberBandFrom = point;
                _step = Step.DiemCuoiDoan;
                Prompt = "Chỉ điểm cuối của đường chân chữ:";
                return CommandResult.Continue;

            case Step.DiemCuoiDoan:
                // Coincident points give a zero-length segment with no direction or length to fit
                // into. The command stays on the end-point step and asks again.
                if (Vec2.Distance(_diemDau, point) <= 1e-9)
                {
                    ctx.Msg("JUSTIFYTEXT: hai điểm trùng nhau, không có đoạn để đặt chữ — chỉ lại điểm cuối.");
                    return CommandResult.Continue;
                }
                // The rubber band is cleared before applying, so the preview line does not remain
                // after the command ends.
                RubberBandFrom = null;
                return ApplyAlignFit(ctx, GetSelectedTexts(ctx), _canhDeu, _diemDau, point);
        }
        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        switch (_step)
        {
            case Step.Select:
                // Enter with nothing selected cancels the command instead of moving on to a prompt
                // that would have nothing to act on.
                if (GetSelectedTexts(ctx).Count < 1)
                {
                    ctx.Msg("JUSTIFYTEXT: chọn ít nhất 1 chữ.");
                    return CommandResult.Cancelled;
                }
                BeginJustification(ctx);
                return CommandResult.Continue;

            case Step.Justification:
                // Enter = mặc định (L).
                return ApplyJustifyText(ctx, GetSelectedTexts(ctx), TextJustify.Left, TextVerticalJustify.Baseline);

            default:
                return CommandResult.Continue;
        }
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        switch (_step)
        {
            // The two point steps only accept clicks. Typed text just repeats the request for a
            // point.
            case Step.DiemDauDoan:
            case Step.DiemCuoiDoan:
                ctx.Msg("JUSTIFYTEXT: bước này cần chỉ một điểm.");
                return CommandResult.Continue;
            case Step.Justification:
                break;
            default:
                return CommandResult.Continue;
        }

        var kw = text.Trim();
        if (kw.Length == 0) kw = "L";       // L = Left, mặc định

        var ck = kw.ToUpperInvariant();
        // Align and Fit are checked before anchor codes, so "A" and "F" never reach
        // TryParseJustify. The first letter alone picks the mode, so "ALIGN" and "A" behave the
        // same.
        if (ck is "A" or "ALIGN" or "F" or "FIT")
        {
            _canhDeu = ck[0] == 'A';
            _step = Step.DiemDauDoan;
            ctx.Msg($"JUSTIFYTEXT: kiểu {ck} — {GetSelectedTexts(ctx).Count} chữ sẽ nằm vừa giữa hai điểm.");
            Prompt = "Chỉ điểm đầu của đường chân chữ:";
            return CommandResult.Continue;
        }

        // An unknown keyword keeps the prompt open instead of ending the command, so the user can
        // try again.
        if (!TryParseJustify(kw, out var justify, out var vertical))
        {
            ctx.Msg($"JUSTIFYTEXT: không nhận \"{kw}\" — chỉ L/A/F/C/M/R, TL/TC/TR, ML/MC/MR, BL/BC/BR.");
            return CommandResult.Continue;
        }

        return ApplyJustifyText(ctx, GetSelectedTexts(ctx), justify, vertical);
    }

    private void BeginJustification(CommandContext ctx)
    {
        _step = Step.Justification;
        Prompt = "Canh lề [L=trái/A=canh đều hai điểm/F=vừa hai điểm/C=giữa/M=giữa cả hai chiều/R=phải/TL/TC/TR/ML/MC/MR/BL/BC/BR] <L>:";
        ctx.Msg($"JUSTIFYTEXT — {GetSelectedTexts(ctx).Count} chữ; Enter = L");
    }

    // -------------------- Align / Fit ---------------------------

    /// <summary>
    /// Áp A (Align) hoặc F (Fit) giữa hai điểm.
    /// <para>Mỗi chữ nằm dọc đường <b>dau → cuoi</b>; chiều cao và <see cref="CadText.WidthFactor"/>
    /// lấy từ <see cref="CanhDeuHaiDiem"/>. Chữ không tính được thì bỏ qua.</para>
    /// <para>Xoay mỗi chữ song song đường <b>dau→cuoi</b>, neo đặt tại <b>dau</b>, căn trái dọc chân chữ.
    /// Pass public + tham số tường minh để test riêng không cần click trên canvas</para>
    /// </summary>
    public static CommandResult ApplyAlignFit(CommandContext ctx, IReadOnlyList<CadText> texts,
        bool canhDeu, Vec2 dau, Vec2 cuoi)
    {
        if (texts.Count < 1)
        {
            ctx.Msg("JUSTIFYTEXT: cần ít nhất 1 chữ.");
            return CommandResult.Cancelled;
        }

        // This is the segment length. The end-point step has already ensured it is greater than
        // 1e-9.
        var doDai = Vec2.Distance(dau, cuoi);
        // Góc của đoạn, tính bằng độ.
        var gocDo = Math.Atan2(cuoi.Y - dau.Y, cuoi.X - dau.X) * 180.0 / Math.PI;
        var kieu = canhDeu ? "A" : "F";

        var doiChu = new List<CadText>();
        int moi = 0;
        // The first pass only filters out texts that CanhDeuHaiDiem cannot size, so the undo
        // snapshot covers only texts that will change.
        foreach (var t in texts)
        {
            var (chieuCao, tyLeW) = CanhDeuHaiDiem.Tinh(canhDeu, t.NaturalWidth, t.Height, doDai);
            if (chieuCao is null) { moi++; continue; }
            doiChu.Add(t);
        }
        if (moi > 0) ctx.Msg($"JUSTIFYTEXT: {moi} chữ không có nội dung để đặt vừa hai điểm — bỏ qua.");
        if (doiChu.Count == 0)
        {
            ctx.Redraw();
            return CommandResult.Cancelled;
        }

        // The before state is captured before any text is modified. Capturing it after the loop
        // would make undo restore the new values.
        var truoc = doiChu.Select(t => t.CloneEntity()).ToList();
        foreach (var t in doiChu)
        {
            // The sizing is recomputed from the still-unchanged NaturalWidth and Height. It must
            // run before Height is overwritten in this same iteration.
            var (chieuCao, tyLeW) = CanhDeuHaiDiem.Tinh(canhDeu, t.NaturalWidth, t.Height, doDai);
            // The anchor is left and baseline at the first point, so the text grows along the
            // segment towards the second point.
            t.Position = dau;
            t.Justify = TextJustify.Left;           // neo trái
            t.VerticalJustify = TextVerticalJustify.Baseline;
            t.RotationDeg = gocDo;
            t.Height = chieuCao!.Value;
            t.WidthFactor = tyLeW;
        }
        var sau = doiChu.Select(t => t.CloneEntity()).ToList();
        // One LambdaUndo covers every changed text, so a single undo reverts the whole batch.
        ctx.Undo.Push(new LambdaUndo($"JUSTIFYTEXT {kieu}",
            () => { EntityGeometry.CopyAll(truoc, doiChu); ctx.Redraw(); },
            () => { EntityGeometry.CopyAll(sau, doiChu); ctx.Redraw(); }));

        // The count shows every text passed in, including skipped ones. The number in brackets is
        // the count actually updated.
        ctx.Msg($"JUSTIFYTEXT: {texts.Count} chữ — {kieu}, vừa đoạn {doDai.ToString("0.##", CultureInfo.InvariantCulture)} ({doiChu.Count} cập nhật).");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Toàn bộ CadText đang chọn trên tài liệu.</summary>
    public static List<CadText> GetSelectedTexts(CommandContext ctx)
        => ctx.Document.SelectedEntities().OfType<CadText>().ToList();

    /// <summary>True nếu <paramref name="entity"/> là CadText (TEXT hoặc MTEXT).</summary>
    public static bool IsTargetText(Entity entity) => entity is CadText;

    /// <summary>Pick entity tại <paramref name="point"/>; trả về null nếu không phải CadText.</summary>
    public static Entity? TryPickTextEntity(Vec2 point, CommandContext ctx, out bool rejected)
    {
        rejected = false;
        double tol = ctx.Camera.Scale * 8.0;
        var picked = SelectionService.PickEntity(ctx.Document, point, tol, ctx.Settings);
        if (picked == null) return null;
        // Other entities are refused with a message, and rejected is set so callers can tell a
        // refusal from an empty pick.
        if (picked is not CadText)
        {
            ctx.Msg("JUSTIFYTEXT: chỉ nhận chữ (TEXT/MTEXT).");
            rejected = true;
            return null;
        }
        return picked;
    }

    /// <summary>
    /// Parse keyword user gõ. Nhận thêm các từ tiếng Việt trái/giữa/phải (có hoặc không dấu),
    /// còn lại chuyển cho <see cref="TextJustifyCode"/>.
    /// </summary>
    public static bool TryParseJustify(string input, out TextJustify justify, out TextVerticalJustify vertical)
    {
        justify = TextJustify.Left;
        vertical = TextVerticalJustify.Baseline;
        if (string.IsNullOrWhiteSpace(input)) return false;

        var kw = input.Trim().ToUpperInvariant();
        // The Vietnamese words for left, centre and right, written with or without diacritics, are
        // mapped to L, C and R. Everything else goes to TextJustifyCode unchanged.
        kw = kw switch
        {
            "TRAI" or "TRÁI" => "L",                 // Left — gõ không dấu
            "GIUA" or "GIỮA" => "C",                 // Center
            "PHAI" or "PHẢI" => "R",                 // Right
            _ => kw,
        };
        return TextJustifyCode.TryParse(kw, out justify, out vertical);
    }

    public static string FormatJustify(TextJustify justify) => justify switch
    {
        TextJustify.Center => "Center",
        TextJustify.Right => "Right",
        _ => "Left"
    };

    /// <summary>
    /// Ước lượng ĐỘ RỘNG của khung chữ (<see cref="CadText.EstimatedWidth"/>).
    /// </summary>
    public static double ApproximateWidth(CadText text) => text.EstimatedWidth;

    /// <summary>
    /// X của anchor so với left edge của bbox (<see cref="CadText.HorizontalAnchorOffset"/>).
    /// </summary>
    public static double AnchorOffsetX(TextJustify justify, double width)
        => CadText.HorizontalAnchorOffset(justify, width);

    /// <summary>
    /// Điểm chèn mới cho neo (<paramref name="newJustify"/>, <paramref name="newVertical"/>),
    /// lấy từ <see cref="CadText.AnchorFor"/>.
    /// </summary>
    public static Vec2 ComputeCompensatedPosition(CadText text, TextJustify newJustify, TextVerticalJustify newVertical)
        => text.AnchorFor(newJustify, newVertical);

    /// <summary>
    /// This overload keeps the text's current vertical anchor and changes only the horizontal one.
    /// </summary>
    public static Vec2 ComputeCompensatedPosition(CadText text, TextJustify newJustify)
        => ComputeCompensatedPosition(text, newJustify, text.VerticalJustify);

    /// <summary>Chỉ trả X của điểm chèn mới.</summary>
    public static double ComputeCompensatedX(CadText text, TextJustify newJustify)
        => ComputeCompensatedPosition(text, newJustify).X;

    /// <summary>
    /// Phép tính compensate cho một vài text.
    /// </summary>
    public static IReadOnlyList<(CadText Text, TextJustify NewJustify, TextVerticalJustify NewVertical, Vec2 NewPos)>
        ComputeAssignments(IReadOnlyList<CadText> texts, TextJustify newJustify, TextVerticalJustify newVertical)
    {
        var result = new List<(CadText, TextJustify, TextVerticalJustify, Vec2)>(texts.Count);
        foreach (var t in texts)
            result.Add((t, newJustify, newVertical, ComputeCompensatedPosition(t, newJustify, newVertical)));
        return result;
    }

    /// <summary>Áp envelope (CadText, NewJustify, NewVertical, NewPos). Pass public cho test.</summary>
    public static void ApplyAssignments(IReadOnlyList<(CadText Text, TextJustify NewJustify, TextVerticalJustify NewVertical, Vec2 NewPos)> assignments)
    {
        foreach (var (text, justify, vertical, pos) in assignments)
        {
            // Justify and the position change together. The new position comes from AnchorFor, so
            // the text stays where it is on the drawing.
            text.Justify = justify;
            text.VerticalJustify = vertical;
            text.Position = pos;
        }
    }

    /// <summary>
    /// Như bản đủ, với neo dọc Baseline.
    /// </summary>
    public static CommandResult ApplyJustifyText(CommandContext ctx, IReadOnlyList<CadText> texts, TextJustify justify)
        => ApplyJustifyText(ctx, texts, justify, TextVerticalJustify.Baseline);

    /// <summary>
    /// Worker bản đủ: một undo cho mọi chữ đã đổi. Nếu mọi chữ đã đúng neo và vị trí thì KHÔNG push undo.
    /// </summary>
    public static CommandResult ApplyJustifyText(CommandContext ctx, IReadOnlyList<CadText> texts,
        TextJustify justify, TextVerticalJustify vertical)
    {
        if (texts.Count < 1)
        {
            ctx.Msg("JUSTIFYTEXT: cần ít nhất 1 chữ.");
            return CommandResult.Cancelled;
        }

        var toValue = TextJustifyCode.Of(justify, vertical);

        var newValues = ComputeAssignments(texts, justify, vertical);
        var changing = new List<CadText>();
        foreach (var (text, j, v, pos) in newValues)
        {
            // A text counts as unchanged only if both anchors match and the position moves less
            // than 1e-6 on each axis. This ignores rounding noise from AnchorFor.
            if (text.Justify == j && text.VerticalJustify == v
                && Math.Abs(text.Position.X - pos.X) < 1e-6
                && Math.Abs(text.Position.Y - pos.Y) < 1e-6)
                continue;
            changing.Add(text);
        }

        // If nothing would change, no undo step is pushed, and the command still reports
        // Completed.
        if (changing.Count == 0)
        {
            ctx.Msg($"JUSTIFYTEXT: {texts.Count} chữ — đã là {toValue}.");
            ctx.Redraw();
            return CommandResult.Completed;
        }

        var before = changing.Select(t => t.CloneEntity()).ToList();
        // Every assignment is applied, including unchanged ones. Those only get their own values
        // written back, so restricting undo to the changing list is enough.
        ApplyAssignments(newValues);
        var after = changing.Select(t => t.CloneEntity()).ToList();

        ctx.Undo.Push(new LambdaUndo("JUSTIFYTEXT",
            () => { EntityGeometry.CopyAll(before, changing); ctx.Redraw(); },
            () => { EntityGeometry.CopyAll(after, changing); ctx.Redraw(); }));

        ctx.Msg($"JUSTIFYTEXT: {texts.Count} chữ — {toValue} ({changing.Count} cập nhật).");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    private enum Step { Select, Justification, DiemDauDoan, DiemCuoiDoan }
}
