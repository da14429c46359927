/*
 * Runs the DIMSTYLE command as a small step machine. Start shows the current style and the option
 * prompt, and each later text, Enter or picked point is routed by the current step held in _buoc.
 * At the option step, typed text is tried in a fixed order: first as an H=/A= shortcut, then as a
 * key=value parameter listed in ParameterKeys, then as a subcommand word such as S, R, ST, V, A, ?
 * or L. Parameter edits are checked, written to the current style through DimStyles.ModifyCurrent,
 * and then reported by Done, which also drops any pending override for the matching system
 * variable. The apply path puts the current style on the selected dimensions and records one undo
 * entry built from before and after clones.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.NgonNgu;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Lệnh DIMSTYLE: lưu / khôi phục / xem trạng thái / xem biến / áp dụng kiểu kích thước,
/// và sửa tham số của kiểu hiện hành bằng khoá=giá trị (H=, A=, EO=, G=, SC=, ...).
/// </summary>
public sealed class DimStyleCommand : CadCommandBase
{
    /// <summary>
    /// Steps of the prompt machine. TuyChon is the option prompt, and every other step is entered
    /// from a subcommand and waits for one answer.
    /// </summary>
    private enum Buoc
    {
        TuyChon,
        TenLuu,
        XacNhanGhiDe,
        TenKhoiPhuc,
        TenXemBien,
        MauLietKe,
        ChonApDung,
        ChuThich
    }

    /// <summary>
    /// Current step. Start resets it to TuyChon, and OnText, OnEnter and OnPoint all switch on it.
    /// </summary>
    private Buoc _buoc;
    /// <summary>
    /// Style name waiting for the overwrite answer. It is set only by LuuKieu just before entering
    /// XacNhanGhiDe, and it is read back when the answer is yes.
    /// </summary>
    private string _tenChoGhiDe = "";
    /// <summary>
    /// Window corner handed by ref to ImpliedSelect.OnPoint during the apply step. It is cleared
    /// whenever a run or an apply selection starts.
    /// </summary>
    private Vec2? _gocKhung;

    public override string Name => "DIMSTYLE";
    public override bool ChonQuaImpliedSelect => true;
    public override bool NhaTapChonSauKhiXong => true;

    /// <summary>
    /// The &lt;R&gt; default matches OnEnter at the TuyChon step, which opens the restore prompt.
    /// </summary>
    private const string PromptTuyChon = "Tuỳ chọn kiểu kích thước [AN=chú thích/S=lưu/R=khôi phục/ST=trạng thái/V=xem biến/A=áp dụng/?] <R>:";

    /// <summary>
    /// Clears all per-run state so a new run starts at the option prompt. It prints the current
    /// style before showing the prompt.
    /// </summary>
    public override void Start(CommandContext ctx)
    {
        _buoc = Buoc.TuyChon;
        _tenChoGhiDe = "";
        _gocKhung = null;
        ExpectsFreeText = false;
        EchoCurrent(ctx);
        Prompt = PromptTuyChon;
    }

    /// <summary>
    /// Enter means "take the default" at each step. Name and pick steps end the command, the
    /// selection step applies to what is selected, and any step not listed (TenLuu) keeps asking.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx)
    {
        switch (_buoc)
        {
            case Buoc.TuyChon:
                return HoiTenKhoiPhuc();
            case Buoc.TenKhoiPhuc:
            case Buoc.TenXemBien:
                // The <chọn kích thước> default needs a picked dimension, so Enter with nothing
                // picked ends the command without restoring or listing.
                ctx.Msg("DIMSTYLE: không chọn kích thước nào.");
                return CommandResult.Completed;
            case Buoc.MauLietKe:
                LietKeTheoMau(ctx, "*");
                return CommandResult.Completed;
            case Buoc.XacNhanGhiDe:
                ctx.Msg($"DIMSTYLE: giữ nguyên kiểu '{_tenChoGhiDe}', không ghi đè.");
                return CommandResult.Completed;
            case Buoc.ChonApDung:
                // ImpliedSelect decides first whether the selection was cancelled; only after that
                // is the current style applied to the selected dimensions.
                if (ImpliedSelect.OnEnter(ctx, () => { }) == CommandResult.Cancelled)
                    return CommandResult.Cancelled;
                return ApDungChoTapChon(ctx);
            case Buoc.ChuThich:
                ctx.Msg("DIMSTYLE: giữ nguyên, kiểu không chú thích.");
                return CommandResult.Completed;
            // Reached for TenLuu: a save needs a typed name, so Enter leaves the prompt open
            // instead of ending the command.
            default:
                ctx.Msg("DIMSTYLE: cần một tên kiểu.");
                return CommandResult.Continue;
        }
    }

    /// <summary>
    /// A point is useful only at the two name steps, where it picks a dimension to borrow its style
    /// name, and at the selection step.
    /// </summary>
    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        switch (_buoc)
        {
            case Buoc.TenKhoiPhuc:
            case Buoc.TenXemBien:
                {
                    // When nothing is found at the point, the message is printed only if anyMin is
                    // false. Either way the step stays open for another pick or a typed name.
                    var dim = DimEditCommand.TryPickDimension(point, ctx, out var anyMin);
                    if (dim == null)
                    {
                        if (!anyMin) ctx.Msg("DIMSTYLE: không có kích thước nào ở điểm đó.");
                        return CommandResult.Continue;
                    }
                    // A dimension with a blank style name is treated as using the current style,
                    // so restoring it keeps the current style and viewing lists its variables.
                    var styleName = string.IsNullOrWhiteSpace(dim.StyleName)
                        ? ctx.Document.DimStyles.CurrentStyleName ?? ""
                        : dim.StyleName;
                    return _buoc == Buoc.TenKhoiPhuc ? KhoiPhuc(styleName, ctx) : XemBien(styleName, ctx);
                }
            case Buoc.ChonApDung:
                // During selection, points build the window through ImpliedSelect, and the rubber
                // band starts from the corner it reports.
                return ImpliedSelect.OnPoint(ctx, point, ref _gocKhung, p => RubberBandFrom = p);
            default:
                // Every other step, including the option prompt, wants typed input.
                ctx.Msg("DIMSTYLE: bước này cần gõ chữ, không nhận điểm.");
                return CommandResult.Continue;
        }
    }

    /// <summary>
    /// Blank text counts as Enter. Name, confirmation, list and annotative steps take the text as
    /// their answer; only the TuyChon step goes on to the shortcut, key=value and subcommand
    /// parsing below.
    /// </summary>
    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = text.Trim();
        if (input.Length == 0) return OnEnter(ctx);

        switch (_buoc)
        {
            case Buoc.TenLuu:
                if (input == "?")
                {
                    LietKeTheoMau(ctx, "*");
                    return CommandResult.Continue;
                }
                return LuuKieu(input, ctx);
            case Buoc.XacNhanGhiDe:
                {
                    // Yes accepts English and Vietnamese words, with or without the accent. Any
                    // other text keeps the existing style, the same as Enter.
                    var yes = input.ToUpperInvariant()
                        is "Y" or "YES" or "C" or "CO" or "CÓ";
                    if (yes)
                        return SaveStyle(_tenChoGhiDe, ctx);
                    ctx.Msg($"DIMSTYLE: giữ nguyên kiểu '{_tenChoGhiDe}', không ghi đè.");
                    return CommandResult.Completed;
                }
            case Buoc.TenKhoiPhuc:
                if (input == "?")
                {
                    LietKeTheoMau(ctx, "*");
                    return CommandResult.Continue;
                }
                return KhoiPhuc(input, ctx);
            case Buoc.TenXemBien:
                if (input == "?")
                {
                    LietKeTheoMau(ctx, "*");
                    return CommandResult.Continue;
                }
                return XemBien(input, ctx);
            case Buoc.MauLietKe:
                LietKeTheoMau(ctx, input);
                return CommandResult.Completed;
            case Buoc.ChonApDung:
                ctx.Msg("DIMSTYLE: chọn kích thước cần áp kiểu, hoặc Enter khi xong.");
                return CommandResult.Continue;
            case Buoc.ChuThich:
                return DatChuThich(input, ctx);
        }

        // H=... / A=... đổi nhanh chiều cao chữ / cỡ đầu mút.
        if (TryParseHeightAssignment(input, out var height))
            return SetTextHeight(height, ctx);
        // A lone "A" is shorter than two characters, so it is not read as an arrow size and
        // reaches the APPLY word below. "AN" and "APPLY" also fail, because the character after A
        // is not a digit, '.', '-' or '='.
        if (TryParseArrowAssignment(input, out var arrow))
            return SetArrowSize(arrow, ctx);

        // Khóa tên dài viết tắt = giá trị: DIMEXO=, DIMGAP=, DIMCLRD=...
        if (TryParseKeyValue(input, out var pkey, out var pval) && IsParameterKey(pkey))
            return SetParameter(pkey, pval, ctx);

        // Reached only when the text was neither a size shortcut nor a known key=value. So "R=5"
        // has already set rounding above, while "R 5" lands here and restores the style named 5.
        // The first word picks the subcommand and the rest is its argument.
        var space = input.IndexOf(' ');
        var head = (space < 0 ? input : input[..space]).ToUpperInvariant();
        var remainder = space < 0 ? "" : input[(space + 1)..].Trim();

        // Subcommand words are compared in upper case. Each one either finishes at once when an
        // argument was given, or moves to the step that asks for it.
        switch (head)
        {
            case "AN":
            case "ANNOTATIVE":
                _buoc = Buoc.ChuThich;
                Prompt = "Kiểu hiện hành có chú thích theo tỉ lệ? [Y=có/N=không] <N>:";
                return CommandResult.Continue;
            case "SAVE":
            case "S":
                // "S Name" saves straight away. A bare "S" opens the name prompt, where "?" lists
                // the styles without leaving the step.
                if (remainder.Length > 0)
                    return LuuKieu(remainder, ctx);
                _buoc = Buoc.TenLuu;
                ExpectsFreeText = true;
                Prompt = "Tên kiểu kích thước mới hoặc [?]:";
                return CommandResult.Continue;
            case "RESTORE":
            case "CURRENT":
            case "C":
            case "R":
                // R, C, RESTORE and CURRENT all restore. With no name they open the same prompt
                // that Enter opens at the option step.
                return remainder.Length > 0
                    ? KhoiPhuc(remainder, ctx)
                    : HoiTenKhoiPhuc();
            case "ST":
            case "STATUS":
                InTrangThai(ctx);
                return CommandResult.Completed;
            case "VARIABLES":
            case "V":
                if (remainder.Length > 0) return XemBien(remainder, ctx);
                _buoc = Buoc.TenXemBien;
                ExpectsFreeText = true;
                Prompt = "Tên kiểu cần xem biến hoặc [?] <chọn kích thước>:";
                return CommandResult.Continue;
            case "APPLY":
            case "A":
                return BatDauApDung(ctx);
            // "? pattern" lists at once. A bare "?" asks for a pattern whose default is "*".
            case "?":
                if (remainder.Length > 0)
                {
                    LietKeTheoMau(ctx, remainder);
                    return CommandResult.Completed;
                }
                _buoc = Buoc.MauLietKe;
                ExpectsFreeText = true;
                Prompt = "Tên kiểu cần liệt kê <*>:";
                return CommandResult.Continue;
            case "LIST":
            case "L":
                return List(ctx);
            case "K":
                return ListKeys(ctx);
        }
        // Any other word leaves the option prompt open after printing the accepted choices.
        return UnknownOption(ctx);
    }

    /// <summary>
    /// Shared by Enter at the option prompt and by a bare R/C. It switches to the restore step,
    /// which accepts a name, "?", or a picked dimension.
    /// </summary>
    private CommandResult HoiTenKhoiPhuc()
    {
        _buoc = Buoc.TenKhoiPhuc;
        ExpectsFreeText = true;
        Prompt = "Tên kiểu cần khôi phục hoặc [?] <chọn kích thước>:";
        return CommandResult.Continue;
    }

    /// <summary>
    /// Checks the name, then either asks before replacing a different existing style or saves
    /// straight away. Saving under the current style's own name, compared without regard to case,
    /// skips the question.
    /// </summary>
    private CommandResult LuuKieu(string ten, CommandContext ctx)
    {
        ten = ten.Trim();
        if (!KiemTraTen(ten, ctx)) return CommandResult.Continue;
        var lib = ctx.Document.DimStyles;
        lib.EnsureStandard();
        // EnsureStandard runs before the lookup, so the check sees the same library that SaveStyle
        // will change.
        if (lib.Styles.ContainsKey(ten)
            && !string.Equals(ten, lib.CurrentStyleName, StringComparison.OrdinalIgnoreCase))
        {
            _tenChoGhiDe = ten;
            _buoc = Buoc.XacNhanGhiDe;
            ExpectsFreeText = false;
            Prompt = $"Kiểu '{ten}' đã có — ghi đè? [Y=có/N=không] <N>:";
            return CommandResult.Continue;
        }
        return SaveStyle(ten, ctx);
    }

    /// <summary>
    /// Rejects an empty name and any name containing one of the listed characters, which include
    /// '=', '?' and '*'. It returns false after printing the reason, and the caller then keeps the
    /// step open.
    /// </summary>
    private static bool KiemTraTen(string ten, CommandContext ctx)
    {
        if (ten.Length == 0)
        {
            ctx.Msg("DIMSTYLE: cần một tên kiểu.");
            return false;
        }
        if (ten.IndexOfAny("<>/\\\":;?*|=`".ToCharArray()) >= 0)
        {
            ctx.Msg($"DIMSTYLE: tên kiểu '{ten}' có ký tự không dùng được.");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Trims the name and makes it the current style through SetCurrent. An unknown name prints a
    /// message but still ends the command, and the printed name comes from the library after the
    /// change.
    /// </summary>
    private static CommandResult KhoiPhuc(string ten, CommandContext ctx)
    {
        ten = ten.Trim();
        var lib = ctx.Document.DimStyles;
        lib.EnsureStandard();
        // SetCurrent reports failure with false instead of throwing, so a missing style ends in a
        // message.
        if (!lib.SetCurrent(ten))
        {
            ctx.Msg($"DIMSTYLE: không có kiểu kích thước '{ten}'.");
            return CommandResult.Completed;
        }
        ctx.Msg($"Kiểu kích thước hiện hành: {lib.CurrentStyleName}");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Looks the name up in the style table and prints that style's variable rows. An unknown name
    /// ends the command with a message.
    /// </summary>
    private static CommandResult XemBien(string ten, CommandContext ctx)
    {
        ten = ten.Trim();
        var lib = ctx.Document.DimStyles;
        lib.EnsureStandard();
        if (!lib.Styles.TryGetValue(ten, out var s))
        {
            ctx.Msg($"DIMSTYLE: không có kiểu kích thước '{ten}'.");
            return CommandResult.Completed;
        }
        ctx.Msg($"Biến của kiểu \"{s.Name}\":");
        foreach (var line in DongBien(s)) ctx.Msg(line);
        return CommandResult.Completed;
    }

    /// <summary>
    /// Prints the current style name, then the variable rows of the definition returned by
    /// KieuThucDung, then any pending overrides as key=value pairs.
    /// </summary>
    private static void InTrangThai(CommandContext ctx)
    {
        var lib = ctx.Document.DimStyles;
        lib.EnsureStandard();
        ctx.Msg($"DIMSTYLE    {lib.CurrentStyleName,-12} Kiểu kích thước hiện hành");
        foreach (var line in DongBien(lib.KieuThucDung())) ctx.Msg(line);
        // Pending overrides are shown separately because they are not part of the saved
        // definition.
        if (lib.HasPendingOverrides)
            ctx.Msg("  (đang đè tạm, chưa cất: "
                + string.Join(", ", lib.PendingOverrides.Select(kv => $"{kv.Key}={kv.Value}")) + ")");
    }

    /// <summary>
    /// One row per system variable, with the name and value each padded to 12 columns, ending with
    /// the one-line summary. Values go through SoGon, so 2.5 prints as "2.5" and 0.18 as "0.18".
    /// </summary>
    public static IEnumerable<string> DongBien(DimStyleDefinition s)
    {
        yield return $"  {"DIMASZ",-12}{SoGon(s.ArrowSizeMm),-12} Cỡ đầu mút";
        yield return $"  {"DIMDEC",-12}{s.DecimalPlaces,-12} Số chữ số thập phân";
        yield return $"  {"DIMDLE",-12}{SoGon(s.DimLineExtendMm),-12} Đường kích thước nhô quá đường gióng";
        yield return $"  {"DIMEXE",-12}{SoGon(s.ExtLineExtendMm),-12} Đường gióng nhô quá đường kích thước";
        yield return $"  {"DIMEXO",-12}{SoGon(s.ExtLineOffsetMm),-12} Hở đường gióng tới điểm đo";
        yield return $"  {"DIMGAP",-12}{SoGon(s.TextGapMm),-12} Hở chữ tới đường kích thước";
        yield return $"  {"DIMLFAC",-12}{SoGon(s.MeasurementScale),-12} Hệ số nhân trị số đo";
        yield return $"  {"DIMRND",-12}{SoGon(s.RoundingMm),-12} Làm tròn trị số đo";
        yield return $"  {"DIMSCALE",-12}{SoGon(s.OverallScale),-12} Hệ số tỉ lệ tổng thể";
        yield return $"  {"DIMTSZ",-12}{SoGon(s.TickSizeMm),-12} Cỡ gạch chéo (0 = theo cỡ đầu mút)";
        yield return $"  {"DIMTXT",-12}{SoGon(s.TextHeightMm),-12} Chiều cao chữ";
        // The summary row also covers settings that have no variable row above, such as colours,
        // layers and separators.
        yield return "  " + DescribeDetails(s);
    }

    /// <summary>
    /// Lists style names that match a wildcard pattern, ignoring case, and marks the current style.
    /// A null or blank pattern is treated as "*".
    /// </summary>
    private static void LietKeTheoMau(CommandContext ctx, string mau)
    {
        var lib = ctx.Document.DimStyles;
        lib.EnsureStandard();
        mau = (mau ?? "").Trim();
        if (mau.Length == 0) mau = "*";
        // Regex.Escape turns '*' into "\*" and '?' into "\?", which are then replaced by ".*" and
        // "."; every other regex character stays literal. For example "A*" becomes "^A.*$" and
        // "D?" becomes "^D.$".
        var re = new Regex(
            "^" + Regex.Escape(mau).Replace("\\*", ".*").Replace("\\?", ".") + "$",
            RegexOptions.IgnoreCase);
        var names = lib.Names().Where(n => re.IsMatch(n)).ToList();
        ctx.Msg($"Kiểu kích thước khớp \"{mau}\" ({names.Count}):");
        foreach (var n in names)
        {
            var mark = string.Equals(n, lib.CurrentStyleName, StringComparison.OrdinalIgnoreCase)
                ? "  (hiện hành)" : "";
            ctx.Msg("  " + n + mark);
        }
    }

    /// <summary>
    /// When dimensions are already selected, the style is applied at once without asking. Otherwise
    /// the command moves to the selection step.
    /// </summary>
    private CommandResult BatDauApDung(CommandContext ctx)
    {
        // Only CadDimension entities count; other selected objects neither trigger the shortcut
        // nor get changed.
        if (ctx.Document.SelectedEntities().OfType<CadDimension>().Any())
            return ApDungChoTapChon(ctx);
        _buoc = Buoc.ChonApDung;
        _gocKhung = null;
        ExpectsFreeText = false;
        Prompt = "Chọn đối tượng (kích thước cần áp kiểu hiện hành):";
        return CommandResult.Continue;
    }

    /// <summary>
    /// Sets every selected dimension to the current style name and clears its overrides, then
    /// pushes one undo entry for the whole batch. With no dimensions selected it only prints a
    /// message, and no undo entry is pushed.
    /// </summary>
    private static CommandResult ApDungChoTapChon(CommandContext ctx)
    {
        var lib = ctx.Document.DimStyles;
        lib.EnsureStandard();
        var kieu = lib.CurrentStyleName ?? "";
        var dims = ctx.Document.SelectedEntities().OfType<CadDimension>().ToList();
        if (dims.Count == 0)
        {
            ctx.Msg("DIMSTYLE: không có kích thước nào trong tập chọn.");
            return CommandResult.Completed;
        }
        // The before clones must be taken before the loop changes the dimensions, and the after
        // clones after it; swapping them would make undo and redo restore the same state.
        var before = dims.Select(d => d.CloneEntity()).ToList();
        foreach (var d in dims)
        {
            d.StyleName = kieu;
            // Clearing overrides lets each dimension show the style's values instead of its own
            // earlier per-dimension settings.
            DimOverrideCommand.ClearOverrides(d);
        }
        var after = dims.Select(d => d.CloneEntity()).ToList();
        // The first action hands the before clones and the live dimension list to
        // EntityGeometry.CopyAll, and the second does the same with the after clones. Both redraw.
        ctx.Undo.Push(new LambdaUndo("DIMSTYLE",
            () => { EntityGeometry.CopyAll(before, dims); ctx.Redraw(); },
            () => { EntityGeometry.CopyAll(after, dims); ctx.Redraw(); }));
        ctx.Msg($"DIMSTYLE: {dims.Count} kích thước đã áp kiểu \"{kieu}\".");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Accepts yes or no in English or Vietnamese. Any other answer keeps the step open. Both valid
    /// answers end the command without changing the style.
    /// </summary>
    private static CommandResult DatChuThich(string input, CommandContext ctx)
    {
        var u = input.ToUpperInvariant();
        var yes = u is "Y" or "YES" or "C" or "CO" or "CÓ";
        var no = u is "N" or "NO" or "K" or "KHONG" or "KHÔNG";
        // Unrecognised text returns Continue, so the same yes/no prompt is asked again.
        if (!yes && !no)
        {
            ctx.Msg("DIMSTYLE: trả lời Y hoặc N.");
            return CommandResult.Continue;
        }
        if (!yes)
        {
            ctx.Msg("DIMSTYLE: kiểu không chú thích.");
            return CommandResult.Completed;
        }
        // A yes answer only prints that scale annotation is not available for dimension styles;
        // nothing is stored.
        ctx.Msg("DIMSTYLE: chú thích theo tỉ lệ chưa hỗ trợ cho kiểu kích thước — giữ nguyên.");
        return CommandResult.Completed;
    }

    /// <summary>
    /// Prints the current style name with its text height and arrow size, then the summary row and
    /// any pending overrides. Start calls it, and so does SetCurrent after a successful switch.
    /// </summary>
    public static void EchoCurrent(CommandContext ctx)
    {
        var lib = ctx.Document.DimStyles;
        lib.EnsureStandard();
        var name = lib.CurrentStyleName;
        // The sizes come from the library's GetEffective methods, called with the arguments shown,
        // and are printed with up to three decimals.
        var h = lib.GetEffectiveTextHeightMm(250d);
        var a = lib.GetEffectiveArrowSizeMm(100d);
        ctx.Msg($"Kiểu kích thước hiện hành: {name} — H={h:0.###} mm, A={a:0.###} mm");
        ctx.Msg("  " + DescribeDetails(lib.KieuThucDung()));
        // Overrides are printed as "key value" here, while InTrangThai prints them as key=value.
        if (lib.HasPendingOverrides)
            ctx.Msg("  Đang đè tạm trên kiểu hiện hành: "
                + string.Join(", ", lib.PendingOverrides.Select(kv => $"{kv.Key} {kv.Value}")));
    }

    /// <summary>Dịch nhãn mô tả theo ngôn ngữ lệnh.</summary>
    private static string DichNhan(string nhan)
    {
        // Only descriptive labels are translated; numbers, colours and line weights in the summary
        // are printed as they are.
        return NgonNguLenh.Dich(nhan);
    }

    // ===================== text detail row =====================

    /// <summary>Một dòng tóm tắt mọi tham số của kiểu kích thước.</summary>
    public static string DescribeDetails(DimStyleDefinition s)
    {
        // Builds the one-line summary, using the same short keys that SetParameter accepts, so a
        // row can be read back as key=value input. Lengths use up to three decimals, except LF,
        // which uses five.
        return
            $"EO={s.ExtLineOffsetMm:0.###} EE={s.ExtLineExtendMm:0.###} DE={s.DimLineExtendMm:0.###} " +
            $"G={s.TextGapMm:0.###} SC={s.OverallScale:0.###} R={s.RoundingMm:0.###} " +
            $"LF={s.MeasurementScale:0.#####} " +
            $"AT={DichNhan(DescribeArrowhead(s.ArrowheadKind))} TZ={DichNhan(DescribeTickSize(s))} TA={s.TickAngleDeg:0.###}° " +
            $"TV={DichNhan(DescribeVertical(s.TextVerticalPlacement))} " +
            $"TO={DichNhan(DescribeOrientation(s.TextOrientation))} U={s.UnitSymbol()} D={s.DecimalPlaces} " +
            $"TS={DichNhan(DescribeThousands(s.ThousandsSeparator))} DS={s.DecimalSeparator} " +
            $"ZL={CoKhong(s.SuppressLeadingZero)} ZT={CoKhong(s.SuppressTrailingZeros)} " +
            $"AD={DichNhan(DescribeAngularDecimals(s))} AU={DichNhan(DescribeAngularUnit(s.AngularUnit))} " +
            $"ZA={DichNhan(DescribeAngularZero(s))} " +
            $"P='{s.UnitSuffix}' T='{s.MeasurementTextTemplate}' " +
            $"CD={AciColor.Describe(s.DimLineColor)} CE={AciColor.Describe(s.ExtLineColor)} " +
            $"CT={AciColor.Describe(s.TextColor)} " +
            $"WD={LineweightDisplay.FormatDimLw(s.DimLineWeight)} " +
            $"WE={LineweightDisplay.FormatDimLw(s.ExtLineWeight)} " +
            $"LD={DichNhan(DescribeLayer(s.DimLineLayer))} LE={DichNhan(DescribeLayer(s.ExtLineLayer))} " +
            $"LT={DichNhan(DescribeLayer(s.TextLayer))}";
    }

    /// <summary>
    /// A tick size of 0 or less is shown as the derived size plus "(theo A)", so the row shows the
    /// size that will be drawn rather than 0.
    /// </summary>
    private static string DescribeTickSize(DimStyleDefinition s)
        => s.TickSizeMm > 0 ? $"{s.TickSizeMm:0.###}" : $"{s.EffectiveTickSizeMm():0.###} (theo A)";

    /// <summary>
    /// A negative angular decimal count means "follow D"; the derived count is shown with a "(theo
    /// D)" suffix.
    /// </summary>
    private static string DescribeAngularDecimals(DimStyleDefinition s)
        => s.AngularDecimalPlaces < 0
            ? $"{s.EffectiveAngularDecimalPlaces()} (theo D)"
            : s.AngularDecimalPlaces.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// FollowLinear shows the derived yes/no flag with a "(theo ZT)" suffix. Otherwise it shows C
    /// only for Suppress.
    /// </summary>
    private static string DescribeAngularZero(DimStyleDefinition s) =>
        s.SuppressAngularTrailingZeros == DimAngularZeroSuppression.FollowLinear
            ? CoKhong(s.EffectiveSuppressAngularTrailingZeros()) + " (theo ZT)"
            : CoKhong(s.SuppressAngularTrailingZeros == DimAngularZeroSuppression.Suppress);

    /// <summary>
    /// Any unit other than DMS or radians is described as decimal degrees.
    /// </summary>
    public static string DescribeAngularUnit(DimAngularUnit unit) => unit switch
    {
        DimAngularUnit.DegreesMinutesSeconds => "DMS (độ-phút-giây)",
        DimAngularUnit.Radians => "R (radian)",
        _ => "D (độ thập phân)",
    };

    /// <summary>
    /// C for true and K for false, the same letters that TryParseCoKhong accepts.
    /// </summary>
    private static string CoKhong(bool value) => value ? "C" : "K";

    /// <summary>
    /// An empty or null layer name is shown as "by object".
    /// </summary>
    private static string DescribeLayer(string layer)
        => string.IsNullOrEmpty(layer) ? "(theo đối tượng)" : layer;

    // ===================== H= / A= =====================

    /// <summary>H=... / H ...</summary>
    public static bool TryParseHeightAssignment(string input, out double textHeightMm)
    {
        // Accepts H=v, H v or H= v. It succeeds only for a value greater than zero, so "H=0" or
        // "H=-1" fall through to the key=value path and reach SetTextHeight's message.
        textHeightMm = 0;
        if (!TryParseAssignment(input, 'H', out var value))
            return false;
        // Zero and negative values return false, which lets the caller try other readings of the
        // text.
        if (value <= 0) return false;
        textHeightMm = value;
        return true;
    }

    public static bool TryParseArrowAssignment(string input, out double arrowSizeMm)
    {
        arrowSizeMm = 0;
        if (!TryParseAssignment(input, 'A', out var value))
            return false;
        if (value <= 0) return false;
        arrowSizeMm = value;
        return true;
    }

    /// <summary>Nhận K=v, K= v, hoặc K v (chỉ khi ký tự sau khoá là số).</summary>
    public static bool TryParseAssignment(string input, char key, out double value)
    {
        // Checks the key letter without regard to case, then an optional '='. Without '=', the
        // next character must start a number, so "ABC" is rejected while "A.5" gives 0.5 and "h 3"
        // gives 3.
        value = 0;
        // A single character such as "A" is never an assignment, which leaves it free for the
        // APPLY subcommand.
        if (input.Length < 2) return false;
        if (char.ToUpperInvariant(input[0]) != key) return false;
        var rest = input[1..].TrimStart();
        // Spaces on both sides of '=' are allowed: "H = 2.5" gives 2.5.
        if (rest.StartsWith('='))
            rest = rest[1..].TrimStart();
        else if (rest.Length > 0 && !char.IsDigit(rest[0]) && rest[0] != '.' && rest[0] != '-')
            return false; // "ABC" không phải A độ dài

        // Invariant culture is tried first. Because NumberStyles.Float has no thousands flag,
        // "2,5" fails there and is then parsed with the current culture, which gives 2.5 where the
        // comma is the decimal mark. An empty rest fails both.
        return double.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
               || double.TryParse(rest, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
    }

    // ===================== key=value parameter override =====================

    /// <summary>Tách "KHOÁ=GIÁ TRỊ". Khoá (đã cắt trắng hai đầu) chỉ gồm chữ và số.</summary>
    public static bool TryParseKeyValue(string input, out string key, out string value)
    {
        // Splits at the first '='. The key is trimmed and upper-cased, while the value is returned
        // untrimmed so P= and T= can keep spaces.
        key = ""; value = "";
        var eq = input.IndexOf('=');
        // Fails when there is no '=' or when the text starts with '='.
        if (eq <= 0) return false;
        key = input[..eq].Trim().ToUpperInvariant();
        value = input[(eq + 1)..];
        if (key.Length == 0) return false;
        // A key with inner spaces or symbols, such as "DIM EXO", is rejected, and the text then
        // goes on to subcommand parsing.
        foreach (var ch in key) if (!char.IsLetterOrDigit(ch)) return false;
        return true;
    }

    /// <summary>
    /// Gate in front of SetParameter. ParameterKeys ignores case, and each key in it has a matching
    /// case in SetParameter.
    /// </summary>
    public static bool IsParameterKey(string key) => ParameterKeys.ContainsKey(key);

    /// <summary>
    /// Maps a short key or its DIM alias to the system variable name that Done passes to BoDe. Keys
    /// not listed return null, and no pending override is dropped for them.
    /// </summary>
    private static string? TenBienHeThong(string key) => key switch
    {
        "DIMTXT" or "H" => "DIMTXT",
        "DIMASZ" or "A" => "DIMASZ",
        "DIMEXO" or "EO" => "DIMEXO",
        "DIMEXE" or "EE" => "DIMEXE",
        "DIMDLE" or "DE" => "DIMDLE",
        "DIMGAP" or "G" => "DIMGAP",
        "DIMRND" or "R" => "DIMRND",
        "SC" or "DIMSCALE" => "DIMSCALE",
        "DIMDEC" or "D" => "DIMDEC",
        "LF" or "DIMLFAC" => "DIMLFAC",
        "DIMTSZ" or "TZ" => "DIMTSZ",
        _ => null,
    };

    /// <summary>
    /// Each case checks its value and writes through ModifyCurrent before Done reports it. A bad
    /// value returns Continue so the prompt stays open, and success returns Completed. H/DIMTXT and
    /// A/DIMASZ go through SetTextHeight and SetArrowSize instead of Done.
    /// </summary>
    public static CommandResult SetParameter(string key, string value, CommandContext ctx)
    {
        var lib = ctx.Document.DimStyles;
        // Normalised again because this method is public and may be called with a key that did not
        // come from TryParseKeyValue.
        key = key.Trim().ToUpperInvariant();
        switch (key)
        {
            // Alias viết tắt của H= / A=.
            case "DIMTXT" or "H":
                // Reached for "H=0" or "H=-1" after the shortcut parser refused them, so the user
                // sees the positive-value message from SetTextHeight.
                if (!TryNumber(value, out var h)) return BadNumber(key, ctx);
                return SetTextHeight(h, ctx);
            case "DIMASZ" or "A":
                if (!TryNumber(value, out var a)) return BadNumber(key, ctx);
                return SetArrowSize(a, ctx);

            // DIMEXO / EO — hở đường gióng tới điểm đo (mm ≥ 0).
            case "DIMEXO" or "EO":
                // Distance settings share ApplyNonNegative, so 0 is allowed and only negatives are
                // refused.
                return ApplyNonNegative(key, value, ctx,
                    (s, v) => s.ExtLineOffsetMm = v);

            // DIMEXE / EE — đường gióng nhô quá đường kích thước (mm ≥ 0)
            case "DIMEXE" or "EE":
                return ApplyNonNegative(key, value, ctx,
                    (s, v) => s.ExtLineExtendMm = v);

            // DIMDLE / DE — đường kích thước nhô quá đường gióng (mm ≥ 0)
            case "DIMDLE" or "DE":
                return ApplyNonNegative(key, value, ctx,
                    (s, v) => s.DimLineExtendMm = v);

            // DIMGAP / G — hở chữ tới đường kích thước (mm ≥ 0)
            case "DIMGAP" or "G":
                return ApplyNonNegative(key, value, ctx,
                    (s, v) => s.TextGapMm = v);

            // DIMRND / R — làm tròn trị số đo (mm, 0 = không)
            case "DIMRND" or "R":
                return ApplyNonNegative(key, value, ctx,
                    (s, v) => s.RoundingMm = v);

            // DIMSCALE / SC — hệ số tỉ lệ tổng thể của kiểu (>0)
            case "SC" or "DIMSCALE":
                // The scale must be strictly positive: 0 or a negative number is refused with its
                // own message rather than the shared "needs a number" one.
                if (!TryNumber(value, out var scale)) return BadNumber(key, ctx);
                if (scale <= 0)
                {
                    ctx.Msg("DIMSTYLE SC=: hệ số tỉ lệ phải là số dương.");
                    return CommandResult.Continue;
                }
                lib.ModifyCurrent(s => s.OverallScale = scale);
                return Done(key, $"{scale:0.###}", ctx);

            // DIMDEC / D — số chữ số thập phân (0..8)
            case "DIMDEC" or "D":
                // Only a plain integer from 0 to 8 is accepted. "2.5" or "9" leave the value
                // unchanged and keep the prompt.
                if (!int.TryParse(value.Trim(), NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out var dec) || dec is < 0 or > 8)
                {
                    ctx.Msg("DIMSTYLE D=: số chữ số thập phân phải là số nguyên 0–8.");
                    return CommandResult.Continue;
                }
                lib.ModifyCurrent(s => s.DecimalPlaces = dec);
                return Done(key, dec.ToString(CultureInfo.InvariantCulture), ctx);

            // DIMTSZ / TZ — cỡ gạch chéo (mm >= 0; 0 = lấy theo cỡ đầu mút)
            case "DIMTSZ" or "TZ":
                return ApplyNonNegative(key, value, ctx,
                    (s, v) => s.TickSizeMm = v);

            // TA — góc nghiêng gạch chéo (độ, 0 < góc < 180)
            case "TA":
                // Both ends are excluded, so 45 is accepted while 0 and 180 are refused.
                if (!TryNumber(value, out var tickAngle)) return BadNumber(key, ctx);
                if (tickAngle <= 0 || tickAngle >= 180)
                {
                    ctx.Msg("DIMSTYLE TA=: góc nghiêng gạch chéo phải nằm trong khoảng 0–180 độ (không lấy hai đầu).");
                    return CommandResult.Continue;
                }
                lib.ModifyCurrent(s => s.TickAngleDeg = tickAngle);
                return Done(key, $"{tickAngle:0.###}°", ctx);

            // DIMLFAC / LF — hệ số nhân trị số đo (>0)
            case "LF" or "DIMLFAC":
                if (!TryNumber(value, out var lfac)) return BadNumber(key, ctx);
                if (lfac <= 0)
                {
                    ctx.Msg("DIMSTYLE LF=: hệ số đo phải là số dương (ví dụ 0.001 để vẽ mm mà ghi m).");
                    return CommandResult.Continue;
                }
                lib.ModifyCurrent(s => s.MeasurementScale = lfac);
                return Done(key, $"{lfac:0.#####}", ctx);

            // ZL — bỏ số 0 trước dấu thập phân (0.5 -> .5)
            case "ZL":
                // Takes yes/no words, C/K or 1/0 through TryParseCoKhong; anything else keeps the
                // prompt.
                if (!TryParseCoKhong(value, out var boDau))
                {
                    ctx.Msg("DIMSTYLE ZL=: chọn C=có bỏ số 0 đứng đầu, K=không bỏ.");
                    return CommandResult.Continue;
                }
                lib.ModifyCurrent(s => s.SuppressLeadingZero = boDau);
                return Done(key, boDau ? "C (có bỏ)" : "K (giữ)", ctx);

            // ZT — bỏ số 0 thừa sau dấu thập phân (2.50 -> 2.5, 3.00 -> 3)
            case "ZT":
                if (!TryParseCoKhong(value, out var boDuoi))
                {
                    ctx.Msg("DIMSTYLE ZT=: chọn C=có bỏ số 0 ở đuôi, K=không bỏ.");
                    return CommandResult.Continue;
                }
                lib.ModifyCurrent(s => s.SuppressTrailingZeros = boDuoi);
                return Done(key, boDuoi ? "C (có bỏ)" : "K (giữ)", ctx);

            // DIMADEC / AD — số chữ số thập phân của góc (-1 = theo D, 0..8)
            case "AD" or "DIMADEC":
                // -1 is allowed besides 0 to 8 and means "follow D", which DescribeAngularDecimals
                // shows with a "(theo D)" suffix.
                if (!int.TryParse(value.Trim(), NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out var adec) || adec is < -1 or > 8)
                {
                    ctx.Msg("DIMSTYLE AD=: số chữ số thập phân của góc phải là số nguyên -1 đến 8 (-1 = theo D).");
                    return CommandResult.Continue;
                }
                lib.ModifyCurrent(s => s.AngularDecimalPlaces = adec);
                return Done(key, adec < 0 ? "-1 (theo D)" : adec.ToString(CultureInfo.InvariantCulture), ctx);

            // DIMAUNIT / AU — đơn vị góc
            case "AU" or "DIMAUNIT":
                if (!TryParseAngularUnit(value, out var donViGoc))
                {
                    ctx.Msg("DIMSTYLE AU=: chọn D=độ thập phân, DMS=độ-phút-giây, R=radian.");
                    return CommandResult.Continue;
                }
                lib.ModifyCurrent(s => s.AngularUnit = donViGoc);
                return Done(key, DescribeAngularUnit(donViGoc), ctx);

            // DIMAZIN / ZA — bỏ số 0 đuôi của GÓC
            case "ZA" or "DIMAZIN":
                // Three answers: keep, suppress, or follow the ZT flag, which is also chosen by an
                // empty value.
                if (!TryParseAngularZero(value, out var boDuoiGoc))
                {
                    ctx.Msg("DIMSTYLE ZA=: chọn C=có bỏ số 0 đuôi của góc, K=không bỏ, T=theo cờ ZT.");
                    return CommandResult.Continue;
                }
                lib.ModifyCurrent(s => s.SuppressAngularTrailingZeros = boDuoiGoc);
                return Done(key, boDuoiGoc switch
                {
                    DimAngularZeroSuppression.Keep => "K (giữ)",
                    DimAngularZeroSuppression.Suppress => "C (có bỏ)",
                    _ => "T (theo ZT)",
                }, ctx);

            // LD,LE,LT — lớp riêng vẽ kích thước (rỗng = theo đối tượng)
            case "LD": return ApplyLayer(key, value, ctx, (s, v) => s.DimLineLayer = v);
            case "LE": return ApplyLayer(key, value, ctx, (s, v) => s.ExtLineLayer = v);
            case "LT": return ApplyLayer(key, value, ctx, (s, v) => s.TextLayer = v);

            // DIMBLK / AT — kiểu đầu mút
            case "AT" or "DIMBLK":
                // Letter meanings depend on the key: C is a dot here but "centered" for TV and
                // "period" for TS.
                if (!TryParseArrowhead(value, out var arrow))
                {
                    ctx.Msg("DIMSTYLE AT=: chọn M=mũi tên đặc, G=gạch chéo, C=chấm tròn, K=không đầu mút.");
                    return CommandResult.Continue;
                }
                lib.ModifyCurrent(s => s.ArrowheadKind = arrow);
                return Done(key, DescribeArrowhead(arrow), ctx);

            // DIMTAD / TV — vị trí chữ
            case "TV" or "DIMTAD":
                // Besides T/G/D, the letters A, C and B are also accepted, for above, centered and
                // below.
                if (!TryParseVerticalPlacement(value, out var placement))
                {
                    ctx.Msg("DIMSTYLE TV=: chọn T=trên, G=giữa, D=dưới.");
                    return CommandResult.Continue;
                }
                lib.ModifyCurrent(s => s.TextVerticalPlacement = placement);
                return Done(key, DescribeVertical(placement), ctx);

            // DIMTIH / TO — phương chữ
            case "TO" or "DIMTIH":
                if (!TryParseOrientation(value, out var orientation))
                {
                    ctx.Msg("DIMSTYLE TO=: chọn T=theo đường kích thước, N=nằm ngang.");
                    return CommandResult.Continue;
                }
                lib.ModifyCurrent(s => s.TextOrientation = orientation);
                return Done(key, DescribeOrientation(orientation), ctx);

            // DIMLUNIT / U — đơn vị in ra (mm/cm/m)
            case "U" or "DIMLUNIT":
                // M here means metre; millimetres need MM.
                if (!TryParseLinearUnit(value, out var unit))
                {
                    ctx.Msg("DIMSTYLE U=: chọn MM, CM hoặc M.");
                    return CommandResult.Continue;
                }
                lib.ModifyCurrent(s => s.LinearUnit = unit);
                return Done(key, unit switch
                {
                    DimLinearUnit.Centimeter => "cm",
                    DimLinearUnit.Meter => "m",
                    _ => "mm",
                }, ctx);

            // TS — nhóm hàng nghìn
            case "TS":
                if (!TryParseThousands(value, out var thousands))
                {
                    ctx.Msg("DIMSTYLE TS=: chọn K=không, P=dấu phẩy, C=dấu chấm, S=dấu cách.");
                    return CommandResult.Continue;
                }
                lib.ModifyCurrent(s => s.ThousandsSeparator = thousands);
                return Done(key, DescribeThousands(thousands), ctx);

            // DIMDSEP / DS — dấu thập phân
            case "DS" or "DIMDSEP":
                // Exactly one character is accepted after trimming, and only '.' or ','.
                var sep = value.Trim();
                if (sep.Length != 1 || (sep[0] != '.' && sep[0] != ','))
                {
                    ctx.Msg("DIMSTYLE DS=: dấu thập phân chỉ nhận '.' hoặc ','.");
                    return CommandResult.Continue;
                }
                lib.ModifyCurrent(s => s.DecimalSeparator = sep[0]);
                return Done(key, sep, ctx);

            // DIMPOST / P — hậu tố đơn vị (rỗng = không ghi)
            case "P" or "DIMPOST":
                // The untrimmed value from TryParseKeyValue is kept, so "P= mm" stores a leading
                // space.
                var suffix = value; // giữ y nguyên kể cả khoảng trắng đầu/cuối
                lib.ModifyCurrent(s => s.UnitSuffix = suffix);
                return Done(key, $"'{suffix}'", ctx);

            // T — chữ đè trị số đo (rỗng = in trị số đo)
            case "T":
                var template = value; // giữ y nguyên kể cả khoảng trắng đầu/cuối
                lib.ModifyCurrent(s => s.MeasurementTextTemplate = template);
                return Done(key, template.Length == 0 ? "(in trị số đo)" : $"'{template}'", ctx);

            // DIMCLRD / CD,CE,CT — màu (ACI)
            case "CD" or "DIMCLRD":
                // The three colour keys share ApplyColor and differ only in which field the setter
                // writes.
                return ApplyColor(key, value, ctx, (s, v) => s.DimLineColor = v);
            case "CE" or "DIMCLRE":
                return ApplyColor(key, value, ctx, (s, v) => s.ExtLineColor = v);
            case "CT" or "DIMCLRT":
                return ApplyColor(key, value, ctx, (s, v) => s.TextColor = v);

            // DIMLWD / WD,WE — bề dày nét
            case "WD" or "DIMLWD":
                return ApplyLineweight(key, value, ctx, (s, v) => s.DimLineWeight = v);
            case "WE" or "DIMLWE":
                return ApplyLineweight(key, value, ctx, (s, v) => s.ExtLineWeight = v);

            default:
                return UnknownOption(ctx);
        }
    }

    /// <summary>
    /// Shared by the distance keys. It parses a number, refuses negatives, and reports the value
    /// with up to three decimals plus "mm".
    /// </summary>
    private static CommandResult ApplyNonNegative(string key, string value, CommandContext ctx,
        Action<DimStyleDefinition, double> set)
    {
        if (!TryNumber(value, out var v)) return BadNumber(key, ctx);
        if (v < 0)
        {
            ctx.Msg($"DIMSTYLE {key}=: giá trị phải >= 0 mm.");
            return CommandResult.Continue;
        }
        ctx.Document.DimStyles.ModifyCurrent(s => set(s, v));
        return Done(key, $"{v:0.###} mm", ctx);
    }

    /// <summary>
    /// The layer name is trimmed but not checked. An empty name is stored as empty and reported as
    /// "by object".
    /// </summary>
    private static CommandResult ApplyLayer(string key, string value, CommandContext ctx,
        Action<DimStyleDefinition, string> set)
    {
        var name = value.Trim();
        ctx.Document.DimStyles.ModifyCurrent(s => set(s, name));
        return Done(key, name.Length == 0 ? "(theo đối tượng)" : name, ctx);
    }

    /// <summary>
    /// AciColor.TryParse reads the value. On failure its error text is shown with the "COLOR: "
    /// prefix removed, so it reads as a message for this key.
    /// </summary>
    private static CommandResult ApplyColor(string key, string value, CommandContext ctx,
        Action<DimStyleDefinition, int> set)
    {
        if (!AciColor.TryParse(value, out var color, out var error))
        {
            // When there is no error text, inner is null and the generic "invalid colour" text is
            // used.
            var inner = error?.Replace("COLOR: ", "", StringComparison.Ordinal);
            ctx.Msg($"DIMSTYLE {key}=: " + (inner ?? "màu không hợp lệ."));
            return CommandResult.Continue;
        }
        ctx.Document.DimStyles.ModifyCurrent(s => set(s, color));
        return Done(key, AciColor.Describe(color), ctx);
    }

    /// <summary>
    /// The parser gets the "DIMSTYLE key=" prefix so its own error message already names the key;
    /// the fallback text is used only when it returns none.
    /// </summary>
    private static CommandResult ApplyLineweight(string key, string value, CommandContext ctx,
        Action<DimStyleDefinition, int> set)
    {
        if (!LineweightDisplay.TryParseDimLw(value, $"DIMSTYLE {key}=", out var lw, out var error))
        {
            ctx.Msg(error ?? $"DIMSTYLE {key}=: bề dày nét không hợp lệ.");
            return CommandResult.Continue;
        }
        ctx.Document.DimStyles.ModifyCurrent(s => set(s, lw));
        return Done(key, LineweightDisplay.FormatDimLw(lw), ctx);
    }

    /// <summary>
    /// Common end of a successful parameter edit. It drops the pending override for the matching
    /// system variable, then prints the key, the shown value and the current style name.
    /// </summary>
    private static CommandResult Done(string key, string shown, CommandContext ctx)
    {
        string? bien = TenBienHeThong(key);
        // After the style itself is changed, a leftover pending override for the same variable is
        // dropped. For example, after "EO=2" any DIMEXO override is removed.
        if (bien != null) ctx.Document.DimStyles.BoDe(bien);

        ctx.Msg($"DIMSTYLE: {key}={shown} (style {ctx.Document.DimStyles.CurrentStyleName}).");
        return CommandResult.Completed;
    }

    /// <summary>
    /// Returns Continue, so a mistyped number can be typed again.
    /// </summary>
    private static CommandResult BadNumber(string key, CommandContext ctx)
    {
        ctx.Msg($"DIMSTYLE {key}=: cần một con số.");
        return CommandResult.Continue;
    }

    /// <summary>
    /// Same two-culture parse as TryParseAssignment, after trimming the text.
    /// </summary>
    private static bool TryNumber(string input, out double value)
    {
        var t = input.Trim();
        return double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
               || double.TryParse(t, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
    }

    // ===================== bộ parse nhận chữ tắt/số/từ tiếng Việt =====================

    /// <summary>AT/đầu mút: M|F|MUITEN|DAC, G|GACH|TICK, C|CHAM|CHAMTRON, K|N|KHONG|NONE.</summary>
    public static bool TryParseArrowhead(string input, out DimArrowheadKind kind)
    {
        // Matches trimmed, upper-cased text against the listed words. On failure the out value is
        // ClosedFilled, but callers ignore it when the result is false.
        kind = DimArrowheadKind.ClosedFilled;
        switch (Normalize(input))
        {
            case "M" or "F" or "MUITEN" or "FILLED" or "MUI TEN" or "DAC" or "ARROW":
                kind = DimArrowheadKind.ClosedFilled;
                return true;
            case "G" or "GACH" or "GACHCHEO" or "GACH CHEO" or "SLASH" or "TICK":
                kind = DimArrowheadKind.ArchitecturalTick;
                return true;
            case "C" or "CHAM" or "CHAMTRON" or "CHAM TRON" or "DOT":
                kind = DimArrowheadKind.Dot;
                return true;
            // Both K and N mean no arrowhead.
            case "K" or "KHONG" or "NONE" or "N":
                kind = DimArrowheadKind.None;
                return true;
            default:
                return false;
        }
    }

    /// <summary>ZL/ZT: C|Y|1|CO|BO → có; K|N|0|KHONG|GIU → không.</summary>
    public static bool TryParseCoKhong(string input, out bool value)
    {
        // Accepts Vietnamese and English yes/no words and 1/0. Because matching is on upper-cased
        // text, accented spellings do not match here.
        value = false;
        switch (Normalize(input))
        {
            case "C" or "Y" or "1" or "CO" or "BO" or "ON" or "YES" or "TRUE":
                value = true;
                return true;
            case "K" or "N" or "0" or "KHONG" or "GIU" or "OFF" or "NO" or "FALSE":
                value = false;
                return true;
            default:
                return false;
        }
    }

    /// <summary>ZA/DIMAZIN cho góc: K giữ, C bỏ, T theo ZT.</summary>
    public static bool TryParseAngularZero(string input, out DimAngularZeroSuppression value)
    {
        // An empty value, T, M, AUTO or -1 selects FollowLinear; other values must be yes/no
        // words.
        value = DimAngularZeroSuppression.FollowLinear;
        var t = Normalize(input);
        if (t.Length == 0 || t is "T" or "M" or "THEO" or "MUON" or "AUTO" or "-1")
            return true;
        // Reuses the yes/no word list, so "1" gives Suppress and "0" gives Keep.
        if (!TryParseCoKhong(t, out var bo))
            return false;
        value = bo ? DimAngularZeroSuppression.Suppress : DimAngularZeroSuppression.Keep;
        return true;
    }

    /// <summary>AU: D|DO|DECIMAL → độ thập phân; DMS|DPG|PG → độ-phút-giây; R|RAD → radian.</summary>
    public static bool TryParseAngularUnit(string input, out DimAngularUnit unit)
    {
        // Accepts words and the numeric codes 0, 1 and 3 as mapped below; 2 and any other number
        // are refused.
        unit = DimAngularUnit.DecimalDegrees;
        switch (Normalize(input))
        {
            case "D" or "0" or "DO" or "DEG" or "DECIMAL" or "DOTHAPPHAN" or "DO THAP PHAN":
                unit = DimAngularUnit.DecimalDegrees;
                return true;
            case "DMS" or "1" or "PG" or "DPG" or "DOPHUTGIAY" or "DO PHUT GIAY" or "PHUTGIAY":
                unit = DimAngularUnit.DegreesMinutesSeconds;
                return true;
            case "R" or "3" or "RAD" or "RADIAN":
                unit = DimAngularUnit.Radians;
                return true;
            default:
                return false;
        }
    }

    /// <summary>TV/DIMTAD: T|TREN|OVER; G|GIUA|CENTER; D|DUOI|UNDER.</summary>
    public static bool TryParseVerticalPlacement(string input, out DimTextVerticalPlacement placement)
    {
        // Accepts T/G/D, the English words and A/C/B. Anything else returns false, leaving Above
        // in the out value.
        placement = DimTextVerticalPlacement.Above;
        switch (Normalize(input))
        {
            case "T" or "TREN" or "OVER" or "ABOVE" or "A":
                placement = DimTextVerticalPlacement.Above;
                return true;
            // C here means centered, unlike the arrowhead and thousands parsers.
            case "G" or "GIUA" or "CENTER" or "CENTERED" or "C":
                placement = DimTextVerticalPlacement.Centered;
                return true;
            case "D" or "DUOI" or "BELOW" or "UNDER" or "B":
                placement = DimTextVerticalPlacement.Below;
                return true;
            default:
                return false;
        }
    }

    /// <summary>TO/DIMTIH: T|THEO|ALIGNED; N|NGANG|HORIZONTAL.</summary>
    public static bool TryParseOrientation(string input, out DimTextOrientation orientation)
    {
        // T/A and aligned words give AlignedWithDimLine; N/H and horizontal words give Horizontal.
        orientation = DimTextOrientation.AlignedWithDimLine;
        switch (Normalize(input))
        {
            case "T" or "THEO" or "ALIGNED" or "ALIGN" or "A":
                orientation = DimTextOrientation.AlignedWithDimLine;
                return true;
            case "N" or "NGANG" or "NAMNGANG" or "NAM NGANG" or "HORIZONTAL" or "H":
                orientation = DimTextOrientation.Horizontal;
                return true;
            default:
                return false;
        }
    }

    /// <summary>U/DIMLUNIT: chỉ nhận đúng ba đơn vị vật lý vốn có.</summary>
    public static bool TryParseLinearUnit(string input, out DimLinearUnit unit)
    {
        // Only millimetre, centimetre and metre are accepted, as abbreviations or spelled-out
        // names.
        unit = DimLinearUnit.Millimeter;
        switch (Normalize(input))
        {
            case "MM" or "MILIMET" or "MILLIMETER":
                unit = DimLinearUnit.Millimeter;
                return true;
            case "CM" or "CENTIMETER" or "XENTIMET":
                unit = DimLinearUnit.Centimeter;
                return true;
            // A bare M is metre, so millimetres need MM.
            case "M" or "MET" or "METER":
                unit = DimLinearUnit.Meter;
                return true;
            default:
                return false;
        }
    }

    /// <summary>TS/DIMTRNSP: K|NONE; P|PHAY|COMMA; C|CHAM|DOT; S|CACH|SPACE.</summary>
    public static bool TryParseThousands(string input, out DimThousandsSeparator separator)
    {
        // Accepts letters, words and the literal characters ',' and '.'.
        separator = DimThousandsSeparator.None;
        switch (Normalize(input))
        {
            case "K" or "KHONG" or "NONE" or "N":
                separator = DimThousandsSeparator.None;
                return true;
            // A literal comma or period is accepted as well as its letter.
            case "P" or "PHAY" or "COMMA" or ",":
                separator = DimThousandsSeparator.Comma;
                return true;
            case "C" or "CHAM" or "DOT" or "PERIOD" or ".":
                separator = DimThousandsSeparator.Period;
                return true;
            case "S" or "CACH" or "DAUCACH" or "SPACE":
                separator = DimThousandsSeparator.Space;
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Trims and upper-cases without removing accents, so only the exact spellings listed in each
    /// parser match.
    /// </summary>
    private static string Normalize(string input) => input.Trim().ToUpperInvariant();

    /// <summary>
    /// Any kind other than the three listed, including ClosedFilled, is described as a filled
    /// arrow.
    /// </summary>
    public static string DescribeArrowhead(DimArrowheadKind kind) => kind switch
    {
        DimArrowheadKind.ArchitecturalTick => "G (gạch chéo)",
        DimArrowheadKind.Dot => "C (chấm tròn)",
        DimArrowheadKind.None => "K (không)",
        _ => "M (mũi tên đặc)",
    };

    /// <summary>
    /// Any placement other than Centered or Below is described as above.
    /// </summary>
    public static string DescribeVertical(DimTextVerticalPlacement placement) => placement switch
    {
        DimTextVerticalPlacement.Centered => "G (giữa)",
        DimTextVerticalPlacement.Below => "D (dưới)",
        _ => "T (trên)",
    };

    /// <summary>
    /// Anything other than Horizontal is described as aligned with the dimension line.
    /// </summary>
    public static string DescribeOrientation(DimTextOrientation orientation)
        => orientation == DimTextOrientation.Horizontal ? "N (nằm ngang)" : "T (theo đường kt)";

    /// <summary>
    /// Any separator other than the three listed is described as none.
    /// </summary>
    public static string DescribeThousands(DimThousandsSeparator separator) => separator switch
    {
        DimThousandsSeparator.Comma => "P (phẩy)",
        DimThousandsSeparator.Period => "C (chấm)",
        DimThousandsSeparator.Space => "S (cách)",
        _ => "K (không)",
    };

    // ===================== H= / A= set =====================

    /// <summary>H= đổi chiều cao chữ của kiểu hiện hành.</summary>
    public static CommandResult SetTextHeight(double textHeightMm, CommandContext ctx)
    {
        // The check is repeated here because SetParameter reaches this method without the shortcut
        // parser's positive check.
        if (textHeightMm <= 0)
        {
            ctx.Msg("DIMSTYLE H=: chiều cao text phải là số dương (mm).");
            return CommandResult.Continue;
        }
        // Written through SetCurrentTextHeight rather than ModifyCurrent and not reported through
        // Done, so no BoDe call happens on this path.
        ctx.Document.DimStyles.SetCurrentTextHeight(textHeightMm);
        ctx.Msg($"DIMSTYLE: H={textHeightMm:0.###} mm (style {ctx.Document.DimStyles.CurrentStyleName}).");
        return CommandResult.Completed;
    }

    /// <summary>
    /// Same rules as SetTextHeight, but for the arrow size through SetCurrentArrowSize.
    /// </summary>
    public static CommandResult SetArrowSize(double arrowSizeMm, CommandContext ctx)
    {
        if (arrowSizeMm <= 0)
        {
            ctx.Msg("DIMSTYLE A=: kích thước mũi tên phải là số dương (mm).");
            return CommandResult.Continue;
        }
        ctx.Document.DimStyles.SetCurrentArrowSize(arrowSizeMm);
        ctx.Msg($"DIMSTYLE: A={arrowSizeMm:0.###} mm (style {ctx.Document.DimStyles.CurrentStyleName}).");
        return CommandResult.Completed;
    }

    // ===================== subcommands =====================

    /// <summary>S Name — cất H/A hiện tại + dòng biến text thành kiểu `Name` rồi đặt làm hiện hành.</summary>
    public static CommandResult SaveStyle(string remainder, CommandContext ctx)
    {
        // Saves the current settings under the trimmed name with SaveCurrentAs and reports the
        // returned definition. Only a blank name is refused here; LuuKieu checks the name with
        // KiemTraTen and handles the overwrite question before calling.
        var lib = ctx.Document.DimStyles;
        lib.EnsureStandard();
        if (string.IsNullOrWhiteSpace(remainder))
        {
            ctx.Msg("DIMSTYLE Save: cần tên style, ví dụ S Annotate.");
            return CommandResult.Continue;
        }
        var name = remainder.Trim();
        // The returned definition is used for the message, so the H, A and summary values shown
        // are those that were stored.
        var def = lib.SaveCurrentAs(name);
        ctx.Msg($"Đã cất kiểu kích thước \"{name}\" và đặt làm hiện hành " +
                $"(H={def.TextHeightMm:0.###} mm, A={def.ArrowSizeMm:0.###} mm).");
        ctx.Msg("  " + DescribeDetails(def));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Unlike KhoiPhuc, an empty name keeps the prompt open, and success prints the full
    /// EchoCurrent report.
    /// </summary>
    public static CommandResult SetCurrent(string name, CommandContext ctx)
    {
        // Giữ subcommand Current: không gõ tên -> báo thiếu tên, KHÔNG KhoiPhuc trên tập chọn.
        name = name.Trim();
        // Checked after trimming, so a name of only spaces also counts as missing.
        if (string.IsNullOrEmpty(name))
        {
            ctx.Msg("DIMSTYLE Current: cần tên dim style.");
            return CommandResult.Continue;
        }
        if (!ctx.Document.DimStyles.SetCurrent(name))
        {
            ctx.Msg($"DIMSTYLE: không có dim style '{name}'. Gõ L để xem danh sách.");
            return CommandResult.Completed;
        }
        EchoCurrent(ctx);
        return CommandResult.Completed;
    }

    /// <summary>L — không pattern: mỗi style 1 hàng tóm tắt.</summary>
    public static CommandResult List(CommandContext ctx)
    {
        // Prints each style with its H and A values and its summary row, marking the current style
        // with " *".
        var lib = ctx.Document.DimStyles;
        lib.EnsureStandard();
        var names = lib.Names().ToList();
        ctx.Msg($"Dim styles ({names.Count}):");
        foreach (var n in names)
        {
            var s = lib.Styles[n];
            var mark = string.Equals(n, lib.CurrentStyleName, StringComparison.OrdinalIgnoreCase) ? " *" : "";
            ctx.Msg($"  {n} — H={s.TextHeightMm:0.###} mm, A={s.ArrowSizeMm:0.###} mm{mark}");
            ctx.Msg("      " + DescribeDetails(s));
        }
        // The legend line is printed only when there is a current style name.
        if (!string.IsNullOrEmpty(lib.CurrentStyleName))
            ctx.Msg($"  (* = current: {lib.CurrentStyleName})");
        return CommandResult.Completed;
    }

    /// <summary>
    /// Prints the short keys with their descriptions, one line per description.
    /// </summary>
    public static CommandResult ListKeys(CommandContext ctx)
    {
        ctx.Msg("DIMSTYLE — chữ tắt tham số (gõ khoá=giá trị):");
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (abbr, desc) in ParameterKeys)
        {
            // Skips long DIM-prefixed aliases so only short keys are listed; the closing line
            // mentions that the aliases also work.
            if (abbr.StartsWith("DIM", StringComparison.OrdinalIgnoreCase) && abbr.Length > 3) continue;
            // HashSet.Add returns false for a description already printed, which suppresses a
            // second key that shares the same description.
            if (seen.Add(desc))
                ctx.Msg($"  {abbr,-3} {desc}");
        }
        ctx.Msg("  Alias: gõ tên biến hệ thống cũng được (DIMEXO=, DIMGAP=, DIMCLRD=…).");
        return CommandResult.Completed;
    }

    // ===================== bảng khoá tham số =====================

    private static readonly Dictionary<string, string> ParameterKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        ["H"]  = "chiều cao chữ (mm)",
        ["DIMTXT"] = "chiều cao chữ (mm)",
        ["A"]  = "cỡ đầu mút (mm)",
        ["DIMASZ"] = "cỡ đầu mút (mm)",
        ["EO"] = "hở đường gióng tới điểm đo (mm)",
        ["DIMEXO"] = "hở đường gióng tới điểm đo (mm)",
        ["EE"] = "đường gióng nhô quá đường kích thước (mm)",
        ["DIMEXE"] = "đường gióng nhô quá đường kích thước (mm)",
        ["DE"] = "đường kích thước nhô quá đường gióng (mm)",
        ["DIMDLE"] = "đường kích thước nhô quá đường gióng (mm)",
        ["G"]  = "hở chữ tới đường kích thước (mm)",
        ["DIMGAP"] = "hở chữ tới đường kích thước (mm)",
        ["SC"] = "hệ số tỉ lệ tổng thể của kiểu",
        ["DIMSCALE"] = "hệ số tỉ lệ tổng thể của kiểu",
        ["R"]  = "làm tròn trị số đo (mm, 0 = không)",
        ["DIMRND"] = "làm tròn trị số đo (mm, 0 = không)",
        ["D"]  = "số chữ số thập phân (0–8)",
        ["DIMDEC"] = "số chữ số thập phân (0–8)",
        ["AT"] = "kiểu đầu mút [M=mũi tên/G=gạch chéo/C=chấm/K=không]",
        ["DIMBLK"] = "kiểu đầu mút [M=mũi tên/G=gạch chéo/C=chấm/K=không]",
        ["TZ"] = "cỡ gạch chéo (mm, 0 = lấy theo cỡ đầu mút)",
        ["DIMTSZ"] = "cỡ gạch chéo (mm, 0 = lấy theo cỡ đầu mút)",
        ["TA"] = "góc nghiêng gạch chéo (độ, 0 < góc < 180)",
        ["LF"] = "hệ số nhân trị số đo (không đổi hình vẽ)",
        ["DIMLFAC"] = "hệ số nhân trị số đo (không đổi hình vẽ)",
        ["ZL"] = "bỏ số 0 trước dấu thập phân [C=có/K=không]",
        ["ZT"] = "bỏ số 0 thừa ở đuôi số lẻ [C=có/K=không]",
        ["AD"] = "số chữ số thập phân của GÓC (-1 = theo D, 0–8)",
        ["DIMADEC"] = "số chữ số thập phân của GÓC (-1 = theo D, 0–8)",
        ["AU"] = "đơn vị góc [D=độ thập phân/DMS=độ-phút-giây/R=radian]",
        ["DIMAUNIT"] = "đơn vị góc [D=độ thập phân/DMS=độ-phút-giây/R=radian]",
        ["ZA"] = "bỏ số 0 đuôi của GÓC [C=có/K=không/T=theo ZT]",
        ["DIMAZIN"] = "bỏ số 0 đuôi của GÓC [C=có/K=không/T=theo ZT]",
        ["TV"] = "vị trí chữ [T=trên/G=giữa/D=dưới]",
        ["DIMTAD"] = "vị trí chữ [T=trên/G=giữa/D=dưới]",
        ["TO"] = "phương chữ [T=theo đường kt/N=nằm ngang]",
        ["DIMTIH"] = "phương chữ [T=theo đường kt/N=nằm ngang]",
        ["U"] = "đơn vị in ra [MM/CM/M]",
        ["DIMLUNIT"] = "đơn vị in ra [MM/CM/M]",
        ["TS"] = "nhóm hàng nghìn [K=không/P=phẩy/C=chấm/S=cách]",
        ["DS"] = "dấu thập phân (. hoặc ,)",
        ["DIMDSEP"] = "dấu thập phân (. hoặc ,)",
        ["P"] = "hậu tố đơn vị (rỗng = không ghi)",
        ["DIMPOST"] = "hậu tố đơn vị (rỗng = không ghi)",
        ["T"] = "chữ đè trị số đo, <> = chỗ đặt trị số",
        ["CD"]  = "màu đường kích thước (ACI)",
        ["DIMCLRD"] = "màu đường kích thước (ACI)",
        ["CE"]  = "màu đường gióng (ACI)",
        ["DIMCLRE"] = "màu đường gióng (ACI)",
        ["CT"]  = "màu chữ (ACI)",
        ["DIMCLRT"] = "màu chữ (ACI)",
        ["WD"] = "bề dày nét đường kích thước",
        ["DIMLWD"] = "bề dày nét đường kích thước",
        ["WE"] = "bề dày nét đường gióng",
        ["DIMLWE"] = "bề dày nét đường gióng",
        ["LD"] = "lớp riêng của đường kích thước (rỗng = theo đối tượng)",
        ["LE"] = "lớp riêng của đường gióng (rỗng = theo đối tượng)",
        ["LT"] = "lớp riêng của chữ kích thước (rỗng = theo đối tượng)",
    };

    /// <summary>
    /// Up to four decimals with '.' always, whatever the current culture: 0.12345 prints as
    /// "0.1235" and 3.0 as "3".
    /// </summary>
    internal static string SoGon(double v) => v.ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>
    /// Keeps the prompt open after listing the accepted options.
    /// </summary>
    private static CommandResult UnknownOption(CommandContext ctx)
    {
        ctx.Msg("DIMSTYLE: chỉ nhận AN / S / R / ST / V / A / ? (hoặc khoá=giá trị; K = bảng chữ tắt).");
        return CommandResult.Continue;
    }

    /// <summary>
    /// Gắn kiểu hiện hành cho một kích thước: bỏ chiều cao chữ / cỡ đầu mút riêng,
    /// rồi chép các giá trị đang đè tạm của kiểu hiện hành (nếu có).
    /// </summary>
    public static void ApplyCurrentStyle(CadDimension dim, CommandContext ctx)
    {
        // Calls EnsureStandard before reading the current style name.
        var lib = ctx.Document.DimStyles;
        lib.EnsureStandard();
        // Only a blank style name is replaced; a dimension that already names another style keeps
        // it.
        if (string.IsNullOrWhiteSpace(dim.StyleName))
            dim.StyleName = lib.CurrentStyleName ?? "";
        // Zero is written to both per-dimension sizes. This happens even when the dimension keeps
        // a style other than the current one.
        dim.TextHeightMm = 0;
        dim.ArrowSizeMm = 0;
        // Pending overrides are copied only when the dimension's style is the current style,
        // compared without regard to case, and only when there are any; each pair goes through
        // DimOverrideCommand.SetOverride.
        if (dim.StyleName.Equals(lib.CurrentStyleName, StringComparison.OrdinalIgnoreCase)
            && lib.HasPendingOverrides)
        {
            foreach (var (key, value) in lib.PendingOverrides)
                DimOverrideCommand.SetOverride(dim, key, value);
        }
    }
}
