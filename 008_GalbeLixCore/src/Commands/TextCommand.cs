using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// TEXT / DTEXT — đặt chữ text một dòng tại 1 điểm, hoặc 2 điểm chân chữ để đặt chữ
/// vừa hai điểm (A/F).
/// <para>Lệnh đa bước: CaoChu chỉ hiện khi kiểu chữ để size tự do.</para>
/// </summary>
public sealed class TextCommand : CadCommandBase
{
    /// <summary>Bỏ tập chọn sẵn khi bắt đầu — lệnh chỉ điểm, không chọn.</summary>
    public override bool BoTapChonSanKhiBatDau => true;

    private const string NhacDiemMacDinh = "Chỉ điểm chèn text hoặc [J=canh lề/S=kiểu chữ]:";

    private Vec2? _pos;
    private Buoc _buoc;
    private double _caoChu;
    private double _gocXoay;
    private TextJustify _canhLe;
    private TextVerticalJustify _canhDoc;
    private CoGian _coGian;
    private double _doanChan;

    /// <summary>Khoảng dòng giữa hai lần TEXT nối nhau, tính theo bội số cao chữ.</summary>
    internal const double BuocDongTiepTheo = 1.6064;

    /// <summary>
    /// Nhớ chữ vừa tạo theo từng tài liệu — Enter ở bước đầu của lần TEXT tiếp theo đặt
    /// dòng mới ngay dưới nó.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<GalbeLix.Core.Document.ProjectDocument, GalbeLix.Core.Entities.CadText>
        _chuVuaTao = new();

    /// <summary>
    /// Có chữ vừa tạo và nó còn trên tài liệu — đặt DƯỚI NÓ (cùng góc xoay, cùng cao chữ,
    /// cùng canh lề, cách một khoảng dòng) rồi vào nội dung luôn.
    /// </summary>
    private bool DatDuoiChuVuaTao(CommandContext ctx)
    {
        // Both checks are needed. The table keeps only a weak key on the document, and the
        // remembered text may since have been erased or undone. Without the Contains check, a
        // deleted entity would still anchor the next line.
        if (!_chuVuaTao.TryGetValue(ctx.Document, out CadText vua)
            || !ctx.Document.ActiveEntities.Contains(vua))
            return false;
        // Hướng "dòng sau" = vuông góc với trục dòng, theo góc xoay của dòng vừa rồi.
        double u = vua.RotationDeg * Math.PI / 180;
        // Unit vector perpendicular to the baseline on its clockwise side, i.e. "down" relative to
        // the text. At 0° it is (0, -1), so the next line sits straight below; at 90° it is (1,
        // 0), to the right of upright text.
        var huong = new Vec2(Math.Sin(u), -Math.Cos(u));
        // The offset scales with the previous text's height. For example, height 2.5 gives a step
        // of 1.6064 × 2.5 ≈ 4.016 along that direction.
        _pos = vua.Position + huong * (BuocDongTiepTheo * vua.Height);
        _caoChu = vua.Height;
        _gocXoay = vua.RotationDeg;
        _canhLe = vua.Justify;
        _canhDoc = vua.VerticalJustify;
        // A chained line never inherits Align/Fit, because it has no two-point baseline. Resetting
        // the stretch mode keeps OnText from fitting against a stale _doanChan.
        _coGian = CoGian.Khong;
        SangNoiDung();
        return true;
    }

    private enum Buoc { Diem, CanhLe, KieuChu, CaoChu, GocXoay, NoiDung, DiemDauDoan, DiemCuoiDoan }

    /// <summary>Canh giãn chữ cho vừa hai điểm — không, Align hoặc Fit.</summary>
    private enum CoGian { Khong, Align, Fit }

    public override string Name => "TEXT";

    public override void Start(CommandContext ctx)
    {
        _pos = null;
        _buoc = Buoc.Diem;
        // Mặc định canh trái, canh dọc theo chân chữ; J để chọn kiểu khác.
        _canhLe = TextJustify.Left;
        _canhDoc = TextVerticalJustify.Baseline;
        _coGian = CoGian.Khong;
        _doanChan = 0;
        _gocXoay = 0;
        ExpectsFreeText = false;
        ExpectsNumericText = false;
        RubberBandFrom = null;
        Prompt = NhacDiemMacDinh;
        var sb = ctx.Document.TextStyles;
        string sizeInfo = sb.CurrentHasFixedHeight
            ? $"{So(sb.GetEffectiveHeightMm(250))} (cố định theo kiểu)"
            : $"{So(TextSizeCommand.ResolveNewTextHeight(ctx))} (hỏi mỗi lần)";
        ctx.Msg($"TEXT — kiểu chữ \"{Text.TextStyleCurrent.Effective(ctx.Document, ctx.Settings)}\", " +
                $"chiều cao {sizeInfo}, canh lề {_canhLe}");
    }
    /// <summary>
    /// Invariant culture keeps the decimal point as '.', whatever the user's locale. Trailing zeros
    /// are dropped, so 2.5000 shows as "2.5".
    /// </summary>
    private static string So(double v) => v.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Sau bước điểm — hỏi cao chữ nếu kiểu chữ để size tự do, không thì bỏ qua bước này.</summary>
    private void SangCaoChuHoacBoQua(CommandContext ctx)
    {
        // A style with fixed height skips the height prompt entirely. The value is taken from the
        // style, and 250 is passed through to GetEffectiveHeightMm unchanged.
        if (ctx.Document.TextStyles.CurrentHasFixedHeight)
        {
            // kiểu có chiều cao cứng — bỏ bước cao chữ, _caoChu = effective height của kiểu
            _caoChu = ctx.Document.TextStyles.GetEffectiveHeightMm(250);
            SauCaoChu();
            return;
        }
        _caoChu = TextSizeCommand.ResolveNewTextHeight(ctx);
        _buoc = Buoc.CaoChu;
        ExpectsNumericText = true;
        Prompt = "Cao chữ <" + So(_caoChu) + ">:";
    }

    /// <summary>Nhắc điểm chân chữ thay đổi theo canh lề.</summary>
    private static string NhacDiemTheoCanhLe(TextJustify ngang, TextVerticalJustify doc)
    {
        if (doc == TextVerticalJustify.Baseline)
        {
            return ngang switch
            {
                TextJustify.Center => "Chỉ điểm giữa đường chân chữ:",
                TextJustify.Right => "Chỉ điểm cuối bên phải của đường chân chữ:",
                _ => NhacDiemMacDinh,
            };
        }
        string doc_vn = doc switch
        {
            TextVerticalJustify.Bottom => "dưới",
            TextVerticalJustify.Top => "trên",
            _ => "giữa",
        };
        string ngang_vn = ngang switch
        {
            TextJustify.Center => "giữa",
            TextJustify.Right => "phải",
            _ => "trái",
        };
        // Middle with Center gets its own wording; every other combination uses
        // "vertical-horizontal".
        if (doc == TextVerticalJustify.Middle && ngang == TextJustify.Center)
            return "Chỉ điểm chính giữa của chữ:";
        return $"Chỉ điểm {doc_vn}-{ngang_vn} của chữ:";
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        switch (_buoc)
        {
            case Buoc.DiemDauDoan:
                // Canh cho vừa hai điểm — điểm đầu của đoạn chân chữ, neo rubber band.
                _pos = point;
                RubberBandFrom = point;
                _buoc = Buoc.DiemCuoiDoan;
                Prompt = "Chỉ điểm cuối của đường chân chữ:";
                return CommandResult.Continue;
            case Buoc.DiemCuoiDoan:
            {
                Vec2 dau = _pos!.Value;
                double doan = Vec2.Distance(dau, point);
                // A zero-length baseline gives no direction for Atan2 and no length to fit into.
                // The command stays on this step so only the end point is re-picked.
                if (doan <= 1e-9)
                {
                    ctx.Msg("TEXT: hai điểm trùng nhau, không có đoạn để đặt chữ — chỉ lại điểm cuối.");
                    return CommandResult.Continue;
                }
                _doanChan = doan;
                // Góc chân chữ theo hướng từ điểm đầu đến điểm cuối.
                _gocXoay = Math.Atan2(point.Y - dau.Y, point.X - dau.X) * 180.0 / Math.PI;
                RubberBandFrom = null;
                // Only Fit asks for a height, because it stretches the width to a given height.
                // Align derives the height itself from the segment, so it goes straight to
                // content.
                if (_coGian == CoGian.Fit)
                    SangCaoChuHoacBoQua(ctx);
                else
                    SangNoiDung();
                return CommandResult.Continue;
            }
            case Buoc.Diem:
                _pos = point;
                SangCaoChuHoacBoQua(ctx);
                return CommandResult.Continue;
            default:
                return CommandResult.Continue;
        }
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        switch (_buoc)
        {
            case Buoc.Diem:
                // Enter ở bước đầu — đặt dòng mới dưới chữ vừa tạo nếu có.
                if (DatDuoiChuVuaTao(ctx))
                    return CommandResult.Continue;
                ctx.Msg("TEXT: chỉ một điểm, hoặc J / S.");
                return CommandResult.Continue;
            case Buoc.CaoChu:
                SauCaoChu();
                return CommandResult.Continue;
            case Buoc.GocXoay:
                SangNoiDung();
                return CommandResult.Continue;
            case Buoc.CanhLe:
            case Buoc.KieuChu:
                // Enter trống ở bước canh lề/kiểu chữ: bắt đầu lại lệnh.
                Start(ctx);
                return CommandResult.Continue;
            default:
                // The content step reaches here when Enter is given with no text, ending the
                // command without creating an entity. The two baseline-point steps also land here,
                // so Enter there cancels as well.
                return CommandResult.Cancelled;   // Enter trống ở bước nội dung = huỷ lệnh
        }
    }

    /// <summary>Fit thì vào nội dung ngay, không thì sang bước góc xoay.</summary>
    private void SauCaoChu()
    {
        // Fit reaches this step only after both baseline points, so the rotation is already fixed
        // by them.
        if (_coGian == CoGian.Fit)
        {
            // Góc đã định bởi hai điểm — không còn góc tự do để hỏi.
            SangNoiDung();
            return;
        }
        SangGocXoay();
    }

    private void SangGocXoay()
    {
        _buoc = Buoc.GocXoay;
        ExpectsNumericText = true;
        Prompt = "Góc xoay chữ <" + So(_gocXoay) + ">:";
    }

    private void SangNoiDung()
    {
        _buoc = Buoc.NoiDung;
        ExpectsNumericText = false;
        ExpectsFreeText = true;
        Prompt = "Nhập nội dung text:";
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string kw = (text ?? "").Trim();

        switch (_buoc)
        {
            case Buoc.Diem:
                // An empty entry at the first step behaves like Enter, which tries to chain below
                // the last text.
                if (kw.Length == 0)
                    return OnEnter(ctx);
                if (kw.Equals("J", StringComparison.OrdinalIgnoreCase))
                {
                    _buoc = Buoc.CanhLe;
                    Prompt = "Canh lề [L=trái/C=giữa/R=phải/M=giữa cả hai chiều/TL/TC/TR/ML/MC/MR/BL/BC/BR] <L>:";
                    return CommandResult.Continue;
                }
                if (kw.Equals("S", StringComparison.OrdinalIgnoreCase))
                {
                    _buoc = Buoc.KieuChu;
                    Prompt = "Tên kiểu chữ <" + Text.TextStyleCurrent.Effective(ctx.Document, ctx.Settings) + ">:";
                    return CommandResult.Continue;
                }
                ctx.Msg("TEXT: chỉ một điểm, hoặc J / S.");
                return CommandResult.Continue;
            case Buoc.CanhLe:
            {
                // A (Align) / F (Fit): chữ vừa giữa hai điểm; còn lại là mã canh lề thường.
                string ck = kw.ToUpperInvariant();
                if (ck is "A" or "ALIGN" or "F" or "FIT")
                {
                    // After uppercasing, only "A"/"ALIGN" start with 'A', so the first character
                    // is enough to tell Align from Fit.
                    _coGian = ck[0] == 'A' ? CoGian.Align : CoGian.Fit;
                    // The two-point modes always anchor on the left baseline point. This overrides
                    // any earlier J choice so the stored position matches the first picked point.
                    _canhLe = TextJustify.Left;
                    _canhDoc = TextVerticalJustify.Baseline;
                    ctx.Msg($"TEXT: canh lề {ck} — chữ nằm vừa giữa hai điểm.");
                    _buoc = Buoc.DiemDauDoan;
                    Prompt = "Chỉ điểm đầu của đường chân chữ:";
                    return CommandResult.Continue;
                }
                if (!TextJustifyCode.TryParse(ck, out TextJustify canh, out TextVerticalJustify doc))
                {
                    ctx.Msg($"TEXT: không nhận canh lề \"{kw}\" — chỉ L/C/R, M, A, F, TL/TC/TR, ML/MC/MR, BL/BC/BR.");
                    return CommandResult.Continue;
                }
                // Choosing an ordinary justify code clears any earlier A/F choice, so the next
                // text is not stretched.
                _coGian = CoGian.Khong;
                _canhLe = canh;
                _canhDoc = doc;
                ctx.Msg($"TEXT: canh lề {ck}.");
                _buoc = Buoc.Diem;
                Prompt = NhacDiemTheoCanhLe(_canhLe, _canhDoc);
                return CommandResult.Continue;
            }
            case Buoc.KieuChu:
                // "Standard" is accepted even when it is absent from the style table, so the
                // default style can always be selected.
                if (!kw.Equals("Standard", StringComparison.OrdinalIgnoreCase)
                    && !ctx.Document.TextStyles.Styles.ContainsKey(kw))
                {
                    ctx.Msg($"TEXT: chưa có kiểu chữ \"{kw}\" — dùng STYLE để tạo trước, " +
                            "hoặc ? ở STYLE để xem danh sách.");
                    return CommandResult.Continue;
                }
                Text.TextStyleCurrent.Set(ctx.Document, ctx.Settings, kw);
                var sb = ctx.Document.TextStyles;
                ctx.Msg($"TEXT: kiểu chữ \"{sb.CurrentStyleName}\", chiều cao " +
                        (sb.CurrentHasFixedHeight
                            ? $"{So(sb.GetEffectiveHeightMm(250))} (cố định theo kiểu)"
                            : "hỏi mỗi lần"));
                _buoc = Buoc.Diem;
                Prompt = NhacDiemTheoCanhLe(_canhLe, _canhDoc);
                return CommandResult.Continue;
            case Buoc.CaoChu:
                // An empty entry keeps the default height shown in the prompt.
                if (kw.Length == 0)
                    return OnEnter(ctx);   // Enter trống là nhận mặc định
                if (!Geometry.NumberInput.TryParse(kw, out double h) || h <= 0)
                {
                    ctx.Msg("TEXT: cao chữ phải là số dương.");
                    return CommandResult.Continue;
                }
                _caoChu = h;
                SauCaoChu();
                return CommandResult.Continue;
            case Buoc.GocXoay:
                if (kw.Length == 0)
                    return OnEnter(ctx);
                if (!Geometry.NumberInput.TryParse(kw, out double g))
                {
                    ctx.Msg("TEXT: góc xoay phải là một số.");
                    return CommandResult.Continue;
                }
                _gocXoay = g;
                SangNoiDung();
                return CommandResult.Continue;
            case Buoc.DiemDauDoan:
            case Buoc.DiemCuoiDoan:
                ctx.Msg("TEXT: bước này cần chỉ một điểm.");
                return CommandResult.Continue;
        }

        // This is reached only from the content step, since every other step returns inside the
        // switch. If no point was captured, the text is ignored instead of being placed at an
        // undefined position.
        if (_pos is not { } pos)
            return CommandResult.Continue;

        // Viết hoa tất cả nếu thiết lập bật.
        string content = TextallcapsCommand.ApDungNeuBat(text, ctx.Settings);

        // This is a fallback for when no positive height was set. The Enter-chain path copies the
        // previous text's height, and the Align path never runs the height step, so _caoChu may
        // still hold a value from an earlier run.
        double height = _caoChu > 0 ? _caoChu : TextSizeCommand.ResolveNewTextHeight(ctx);
        // Kiểu chữ đang dùng; "" khi chưa có tên kiểu.
        string style = ctx.Document.TextStyles.CurrentStyleName ?? "";

        // Canh giãn cho vừa hai điểm — tính lại chiều cao và hệ số rộng theo đoạn chân chữ.
        double widthFactor = 1;
        if (_coGian != CoGian.Khong)
        {
            // Align and Fit both recompute height and width factor from the baseline length. The
            // boolean selects Align; otherwise it is Fit. A null height means nothing could be
            // fitted, so the command is cancelled rather than placing text.
            var (fitH, fitW) = CanhDeuHaiDiem.Tinh(
                _coGian == CoGian.Align, content, style, height, _doanChan);
            if (fitH == null)
            {
                ctx.Msg("TEXT: chưa có nội dung để đặt vừa hai điểm.");
                return CommandResult.Cancelled;
            }
            height = fitH.Value;
            widthFactor = fitW;
        }

        var entry = new CadText
        {
            Position = pos,
            Justify = _canhLe,
            VerticalJustify = _canhDoc,
            RotationDeg = _gocXoay,
            WidthFactor = widthFactor,
            Content = content,
            Height = height,
            StyleName = style,
            LayerId = Commands.TextlayerCommand.ResolveTextLayerId(ctx),
            LevelId = ctx.Document.ActiveLevelId,
        };
        ColorCommand.ApplyCurrentColor(entry, ctx);   // text cũng ăn màu đặt sẵn
        LinetypeCommand.ApplyCurrentLinetype(entry, ctx);   // nét vẽ cũng theo thiết lập hiện tại
        ctx.AddWithUndo(entry, "TEXT");
        // This runs only after the entity is added, so the next Enter-chained TEXT on this
        // document measures from this text. It replaces any earlier reference for the document.
        _chuVuaTao.AddOrUpdate(ctx.Document, entry);   // chữ thành dòng tham chiếu cho lần tiếp theo
        return CommandResult.Completed;
    }
}
