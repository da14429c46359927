/*
 * Runs the interactive plot dialogue as a step machine. Each typed line or picked point goes to
 * the handler for the current step, which checks it, updates a private copy of the layout's page
 * setup or the document's plot area and window, then sets the next step and prompt. Answering N to
 * the first question gives a short path: layout, device, file name, save page setup, proceed.
 * Answering Y adds paper, units, orientation, area, scale, offset and style steps. ApplyPlot is a
 * separate one-shot path that writes straight to a given path without any prompts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using GalbeLix.Core.Document;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Lệnh PLOT: hỏi lần lượt layout, thiết bị (PDF/SVG), khổ giấy, vùng in, tỉ lệ, kiểu in và tên tệp rồi ghi bản vẽ ra tệp.
/// Mặc định lấy từ page setup của layout; bỏ lệnh thì trả lại vùng in/khung in cũ.
/// </summary>
public sealed class PlotCommand : CadCommandBase
{
    /// <summary>
    /// Canonical device names. These are the only values this command stores in the page setup's
    /// Device, and they are compared case-insensitively wherever they are read back.
    /// </summary>
    public const string ThietBiPdf = "PDF";

    public const string ThietBiSvg = "SVG";

    /// <summary>
    /// None is recognised by DocThietBi but rejected at the device step, so a run never goes on
    /// with it.
    /// </summary>
    public const string ThietBiNone = "None";

    /// <summary>
    /// Selects which handler OnText and OnPoint call; every handler sets the next value before
    /// returning.
    /// </summary>
    private Buoc _buoc = Buoc.ChiTiet;
    /// <summary>
    /// True when the first answer was Y. It decides whether the device step jumps straight to the
    /// file name or goes through the detailed steps.
    /// </summary>
    private bool _chiTiet;
    /// <summary>
    /// Either the literal "Model" or the exact key found in NamedLayouts. It feeds the writer, the
    /// default file name and, through CauHinhKhoiDau, the page setup name.
    /// </summary>
    private string _layout = "Model";
    // Bản sao page setup đang chỉnh trong phiên.
    private PageSetupRecord _cauHinh = new();
    /// <summary>
    /// Unit of the numbers typed for paper, chosen at the units step. It only affects how scale and
    /// offset values are converted to millimetres and is not stored in the page setup.
    /// </summary>
    private bool _inch;
    /// <summary>
    /// Final output path, extension included, fixed at the file-name step.
    /// </summary>
    private string _tenTep = "";
    private bool _luuPageSetup;
    // Vùng in đang có trước khi hỏi — bỏ lệnh (Esc hay từ chối) thì trả lại, đừng tự nhiên đổi khung của view.
    private string _vungInTruoc = "Display";
    /// <summary>
    /// Window captured together with the area at Start, so both can be put back as a pair.
    /// </summary>
    private PlotRect? _khungTruoc;
    /// <summary>
    /// First window corner. It is set only between GocKhung1 and GocKhung2, which is what lets the
    /// GocKhung2 branch read it with the null-forgiving operator.
    /// </summary>
    private Vec2? _goc1;

    public override string Name => "PLOT";

    /// <summary>
    /// Resets per-run fields so answers from an earlier run do not carry over. _cauHinh is not
    /// reset here because the layout step replaces it before any later step reads it.
    /// </summary>
    public override void Start(CommandContext ctx)
    {
        _buoc = Buoc.ChiTiet;
        _chiTiet = false;
        _layout = "Model";
        _inch = false;
        _goc1 = null;
        _tenTep = "";
        _luuPageSetup = false;
        // Capture the area and window before any step can change them, for cancel, decline and the
        // non-saving finish.
        _vungInTruoc = ctx.Document.PlotArea;
        _khungTruoc = ctx.Document.PlotWindow;
        ExpectsFreeText = false;
        RubberBandFrom = null;
        Prompt = "Cấu hình chi tiết? [Y/N] <N>:";
    }

    /// <summary>
    /// Enter is treated as empty text, which each step reads as "keep the default shown in the
    /// prompt".
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) => OnText("", ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null becomes empty and trimming makes whitespace-only input count as Enter.
        var input = (text ?? "").Trim();
        return _buoc switch
        {
            Buoc.ChiTiet => BuocChiTiet(input, ctx),
            Buoc.Layout => BuocLayout(input, ctx),
            Buoc.ThietBi => BuocThietBi(input, ctx),
            Buoc.KhoGiay => BuocKhoGiay(input, ctx),
            Buoc.DonVi => BuocDonVi(input, ctx),
            Buoc.Huong => BuocHuong(input, ctx),
            Buoc.InNguoc => BuocInNguoc(input, ctx),
            Buoc.VungIn => BuocVungIn(input, ctx),
            Buoc.TenView => BuocTenView(input, ctx),
            Buoc.GocKhung1 or Buoc.GocKhung2 => BaoCanGoc(ctx),
            Buoc.TiLe => BuocTiLe(input, ctx),
            Buoc.LechGoc => BuocLechGoc(input, ctx),
            Buoc.KieuIn => BuocKieuIn(input, ctx),
            Buoc.BangKieuIn => BuocBangKieuIn(input, ctx),
            Buoc.BeRongNet => BuocBeRongNet(input, ctx),
            Buoc.DoBong => BuocDoBong(input, ctx),
            Buoc.TenTep => BuocTenTep(input, ctx),
            Buoc.LuuPageSetup => BuocLuuPageSetup(input, ctx),
            Buoc.TienHanh => BuocTienHanh(input, ctx),
            _ => CommandResult.Continue,
        };
    }

    /// <summary>
    /// Points matter only while picking the two window corners and the offset; every other step
    /// reports that it wants text.
    /// </summary>
    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        switch (_buoc)
        {
            case Buoc.GocKhung1:
                _goc1 = point;
                // Anchors the rubber band at the first corner so the window can be dragged out on
                // the canvas.
                RubberBandFrom = point;
                _buoc = Buoc.GocKhung2;
                Prompt = "Góc đối diện khung in:";
                return CommandResult.Continue;
            case Buoc.GocKhung2:
                var khung = PlotRect.FromCorners(_goc1!.Value, point);
                RubberBandFrom = null;
                _goc1 = null;
                // Two clicks on the same horizontal or vertical line give a zero-area rectangle;
                // the first corner is discarded and picking starts over.
                if (!khung.IsUsable)
                {
                    ctx.Msg("-PLOT: khung in phải có diện tích dương — chỉ lại góc thứ nhất.");
                    _buoc = Buoc.GocKhung1;
                    Prompt = "Góc thứ nhất khung in:";
                    return CommandResult.Continue;
                }
                // The document switches to Window now, before the scale is asked, so later steps
                // see the new area; the previous area is restored at the end unless the page setup
                // is saved.
                ctx.Document.PlotArea = "Window";
                ctx.Document.PlotWindow = khung;
                return HoiTiLe();
            case Buoc.LechGoc:
                // The point is read in paper units. In inch mode it is converted to mm, for
                // example (1,2) becomes 25.4, 50.8. Typed x,y text is rejected at this step, so a
                // point is the only way to set a numeric offset.
                var giay = _inch ? 25.4 : 1;
                _cauHinh.OffsetXMm = point.X * giay;
                _cauHinh.OffsetYMm = point.Y * giay;
                return HoiKieuIn();
            default:
                ctx.Msg("-PLOT: bước này chờ chữ, không chờ điểm.");
                return CommandResult.Continue;
        }
    }

    /// <summary>
    /// Bỏ lệnh: trả lại vùng in / khung in như trước lệnh, không ghi file.
    /// </summary>
    public override void OnCancel(CommandContext ctx)
    {
        ctx.Document.PlotArea = _vungInTruoc;
        ctx.Document.PlotWindow = _khungTruoc;
        ctx.Document.PlotSessionSetup = null;
        ExpectsFreeText = false;
        base.OnCancel(ctx);
    }

    private CommandResult BuocChiTiet(string input, CommandContext ctx)
    {
        // Enter means N, which takes the short path.
        if (!TryYesNo(input, false, out _chiTiet))
            return Nhac(ctx, "-PLOT: trả lời Y hoặc N.");
        return HoiLayout(ctx);
    }

    private CommandResult HoiLayout(CommandContext ctx)
    {
        _buoc = Buoc.Layout;
        ExpectsFreeText = true;
        // The default shown is the current layout, or Model when no layout name is set.
        var hien = string.IsNullOrWhiteSpace(ctx.Document.CurrentLayoutName) ? "Model" : ctx.Document.CurrentLayoutName;
        Prompt = $"Tên layout hoặc [?] <{hien}>:";
        return CommandResult.Continue;
    }

    private CommandResult BuocLayout(string input, CommandContext ctx)
    {
        var doc = ctx.Document;
        // "?" lists the layouts and stays on this step.
        if (input == "?")
        {
            ctx.Msg("Các layout: " + string.Join(", ", NamedLayoutLibrary.Names(doc)));
            return CommandResult.Continue;
        }
        var ten = input.Length == 0 ? (string.IsNullOrWhiteSpace(doc.CurrentLayoutName) ? "Model" : doc.CurrentLayoutName) : input;
        // Any spelling that NamedLayoutLibrary treats as model space is stored as the literal
        // "Model".
        if (NamedLayoutLibrary.IsModelLayout(ten))
            _layout = "Model";
        else
        {
            // Case-insensitive lookup; the first matching key wins.
            var layout = doc.NamedLayouts.Keys.FirstOrDefault(k => k.Equals(ten, StringComparison.OrdinalIgnoreCase));
            if (layout is null)
                return Nhac(ctx, $"-PLOT: không có layout '{ten}'. Gõ ? để xem danh sách.");
            // Giữ đúng chữ hoa/thường của khóa trong NamedLayouts.
            _layout = layout;
        }
        // Sửa trên bản sao — page setup đã lưu chỉ đổi khi người dùng chọn lưu.
        _cauHinh = CauHinhKhoiDau(doc, _layout);
        // The device question reads its default from the freshly cloned setup, so the clone must
        // exist before that step.
        return HoiThietBi();
    }

    /// Bản sao độc lập của cấu hình page setup — sửa trong phiên không đụng record đã lưu.
    /// Thứ tự nguồn: record trong <see cref="PageSetupTable"/> của layout → cấu hình ngầm định theo bản vẽ.
    private static PageSetupRecord CauHinhKhoiDau(ProjectDocument doc, string layout)
    {
        // A stored record that is null counts as absent. If the document resolves no record
        // either, a new landscape record is used. The clone is renamed to the layout so a later
        // save files it under that layout.
        PageSetupRecord? goc = null;
        if (doc.PageSetups.TryGet(layout, out var rec) && rec is not null)
            goc = rec;

        goc ??= PlotPageGeometry.ResolveRecord(doc);
        var clone = goc?.Clone() ?? new PageSetupRecord { Landscape = true };
        clone.Name = layout;
        return clone;
    }

    private CommandResult HoiThietBi()
    {
        _buoc = Buoc.ThietBi;
        ExpectsFreeText = true;
        // The default shows the stored device, or None if the setup has none.
        Prompt = $"Thiết bị in hoặc [?] <{_cauHinh.Device ?? ThietBiNone}>:";
        return CommandResult.Continue;
    }

    private CommandResult BuocThietBi(string input, CommandContext ctx)
    {
        if (input == "?")
        {
            ctx.Msg($"Thiết bị in: {ThietBiPdf} (tệp .pdf), {ThietBiSvg} (tệp .svg), {ThietBiNone} (chưa gán).");
            return CommandResult.Continue;
        }
        // With no device stored, Enter becomes None and is then rejected, so the user has to type
        // PDF or SVG.
        var go = input.Length == 0 ? (_cauHinh.Device ?? ThietBiNone) : input;
        var tb = DocThietBi(go);
        if (tb is null)
            return Nhac(ctx, $"-PLOT: không có thiết bị '{go}'. Gõ ? để xem danh sách.");
        if (tb == ThietBiNone)
            return Nhac(ctx, "-PLOT: thiết bị None — không có gì để ghi. Chọn PDF hoặc SVG (? = danh sách).");

        _cauHinh.Device = tb;
        // The short path skips every layout question and goes straight to the file name.
        return _chiTiet ? HoiKhoGiay() : HoiTenTep(ctx);
    }

    /// <summary>
    /// Nhận chuỗi chứa "PDF" hoặc "SVG" (cả tên driver dài kiểu "DWG To PDF.pc3"), hoặc "None"/"N";
    /// chuỗi khác trả null.
    /// </summary>
    public static string? DocThietBi(string input)
    {
        // PDF is tested before SVG, so text containing both gives PDF. Both are substring matches,
        // so "svg-out" gives SVG, while None and N must match exactly.
        var x = input.Trim();
        if (x.Length == 0)
            return null;
        if (x.Contains(ThietBiPdf, StringComparison.OrdinalIgnoreCase))
            return ThietBiPdf;
        if (x.Contains(ThietBiSvg, StringComparison.OrdinalIgnoreCase))
            return ThietBiSvg;
        if (x.Equals(ThietBiNone, StringComparison.OrdinalIgnoreCase)
            || x.Equals("N", StringComparison.OrdinalIgnoreCase))
            return ThietBiNone;
        return null;
    }

    private CommandResult HoiKhoGiay()
    {
        _buoc = Buoc.KhoGiay;
        ExpectsFreeText = true;
        Prompt = $"Khổ giấy hoặc [?] <{KhoHienTai().Describe()}>:";
        return CommandResult.Continue;
    }

    private PlotPaper KhoHienTai()
    {
        // An unknown or empty stored paper name falls back to A4 for the prompt only; the setup
        // itself is not changed.
        if (PlotPageGeometry.TryGetPaper(_cauHinh.PaperSize, out var kho))
            return kho;
        PlotPageGeometry.TryGetPaper("A4", out kho);
        return kho;
    }

    private CommandResult BuocKhoGiay(string input, CommandContext ctx)
    {
        if (input == "?")
        {
            ctx.Msg("Khổ giấy: " + string.Join(", ", PlotPageGeometry.Papers.Select(p => p.Describe())));
            return CommandResult.Continue;
        }
        // Enter keeps the stored paper. A typed name is replaced by the catalogue's own name so
        // the setup holds the canonical spelling.
        if (input.Length > 0)
        {
            if (!PlotPageGeometry.TryGetPaper(input, out var kho))
                return Nhac(ctx, $"-PLOT: không có khổ giấy '{input}'. Gõ ? để xem danh sách.");
            _cauHinh.PaperSize = kho.Name;
        }
        _buoc = Buoc.DonVi;
        // The remaining answers are short codes, so free text is switched off.
        ExpectsFreeText = false;
        Prompt = "Đơn vị giấy [I=inch/M=mm] <M>:";
        return CommandResult.Continue;
    }

    private CommandResult BuocDonVi(string input, CommandContext ctx)
    {
        // The unit is not remembered between runs; Enter always means millimetres.
        switch (input.ToUpperInvariant())
        {
            case "" or "M" or "MM" or "MILLIMETERS" or "MILIMET":
                _inch = false;
                break;
            case "I" or "IN" or "INCH" or "INCHES":
                _inch = true;
                break;
            default:
                return Nhac(ctx, "-PLOT: đơn vị giấy là I (inch) hoặc M (mm).");
        }
        _buoc = Buoc.Huong;
        Prompt = $"Hướng giấy [P=đứng/L=ngang] <{(_cauHinh.Landscape ? "L" : "P")}>:";
        return CommandResult.Continue;
    }

    private CommandResult BuocHuong(string input, CommandContext ctx)
    {
        // Enter falls to the default branch with empty input, which keeps the current orientation.
        switch (input.ToUpperInvariant())
        {
            case "P" or "PORTRAIT" or "DUNG":
                _cauHinh.Landscape = false;
                break;
            case "L" or "LANDSCAPE" or "NGANG":
                _cauHinh.Landscape = true;
                break;
            default:
                // Nhập rỗng giữ hướng cũ (AutoCAD <mặc định>), chữ lạ thì bắt gõ lại.
                if (input.Length > 0)
                    return Nhac(ctx, "-PLOT: hướng giấy là P (đứng) hoặc L (ngang).");
                break;
        }
        _buoc = Buoc.InNguoc;
        Prompt = $"In ngược? [Y/N] <{(_cauHinh.UpsideDown ? "Y" : "N")}>:";
        return CommandResult.Continue;
    }

    private CommandResult BuocInNguoc(string input, CommandContext ctx)
    {
        // Enter keeps the current upside-down flag.
        if (!TryYesNo(input, _cauHinh.UpsideDown, out var r))
            return Nhac(ctx, "-PLOT: trả lời Y hoặc N.");
        _cauHinh.UpsideDown = r;
        _buoc = Buoc.VungIn;
        // The default letter comes from the document's current plot area, not from the page setup
        // copy.
        Prompt = $"Vùng in [D=màn hình/E=toàn bộ/L=giới hạn/V=view/W=khung] <{ChuTatVungIn(ctx.Document.PlotArea)}>:";
        return CommandResult.Continue;
    }

    /// Chữ tắt của vùng in dùng trong dòng hỏi.
    private static string ChuTatVungIn(string? vung) => PreviewCommand.NormalizePlotArea(vung) switch
    {
        "Extents" => "E",
        "Limits" => "L",
        "Window" => "W",
        _ => "D",
    };

    private CommandResult BuocVungIn(string input, CommandContext ctx)
    {
        var doc = ctx.Document;
        var x = input.ToUpperInvariant();
        // Enter reuses the current letter. A document already in Window mode therefore goes back
        // to corner picking instead of keeping its old window.
        if (x.Length == 0)
            x = ChuTatVungIn(doc.PlotArea); // AutoCAD: Enter giữ vùng đang có.
        // View is handled before parsing because it leads to a name prompt rather than to an area
        // value.
        if (x is "V" or "VIEW")
        {
            _buoc = Buoc.TenView;
            ExpectsFreeText = true;
            Prompt = "Tên view:";
            return CommandResult.Continue;
        }
        if (!PreviewCommand.TryParsePlotArea(x, out var canon))
            return Nhac(ctx, "-PLOT: vùng in là D, E, L, V hoặc W.");
        if (PreviewCommand.IsWindow(canon))
        {
            _buoc = Buoc.GocKhung1;
            ExpectsFreeText = false; // Chờ 2 điểm trên canvas.
            Prompt = "Góc thứ nhất khung in:";
            return CommandResult.Continue;
        }
        // Display, Extents and Limits are written to the document immediately and need no further
        // input.
        doc.PlotArea = canon;
        return HoiTiLe();
    }

    private CommandResult BuocTenView(string input, CommandContext ctx)
    {
        var doc = ctx.Document;
        if (input.Length == 0)
            return Nhac(ctx, "-PLOT: cần tên view (VIEW ? để xem danh sách).");
        if (!doc.NamedViews.TryGetValue(input, out var view))
            return Nhac(ctx, $"-PLOT: không có view '{input}'.");
        // Có khung view dùng được thì đặt khung cùng kích thước quanh tâm của view; không thì lấy toàn bộ bản vẽ.
        var khung = doc.PlotViewRect is { IsUsable: true } khungView
            ? KhungQuanhTam(new Vec2(view.TargetX, view.TargetY), khungView.Width, khungView.Height)
            : PlotAreaGeometry.Extents(doc);
        // For an empty drawing the extents rectangle is unusable, so the step asks again.
        if (!khung.IsUsable)
            return Nhac(ctx, "-PLOT: bản vẽ trống, view không có gì để in.");
        // A named view is plotted as a Window area built from the view's centre.
        doc.PlotArea = "Window";
        doc.PlotWindow = khung;
        ctx.Msg($"-PLOT: in theo view '{input}' — khung {khung.Describe()}.");
        return HoiTiLe();
    }

    /// <summary>
    /// Rectangle of the given size centred on tam; for example, centre (10,20) with 40 by 30 gives
    /// corners (-10,5) and (30,35).
    /// </summary>
    private static PlotRect KhungQuanhTam(Vec2 tam, double rong, double cao)
        => new(new Vec2(tam.X - rong / 2, tam.Y - cao / 2), new Vec2(tam.X + rong / 2, tam.Y + cao / 2));

    /// <summary>
    /// Text typed while corners are expected does not move the step forward; it only repeats which
    /// corner is wanted.
    /// </summary>
    private CommandResult BaoCanGoc(CommandContext ctx)
    {
        ctx.Msg(_buoc == Buoc.GocKhung1 ? "-PLOT: chỉ góc thứ nhất khung in." : "-PLOT: chỉ góc đối diện khung in.");
        return CommandResult.Continue;
    }

    private CommandResult HoiTiLe()
    {
        _buoc = Buoc.TiLe;
        ExpectsFreeText = false;
        // A positive stored scale is shown as 1=denominator; null or non-positive is shown as F,
        // meaning fit to paper.
        var macDinh = _cauHinh.Scale is > 0 ? $"1={Num(_cauHinh.Scale!.Value)}" : "F";
        var don = _inch ? "inch giấy" : "mm giấy";
        Prompt = $"Tỉ lệ ({don}=đơn vị vẽ) hoặc [F=vừa khổ] <{macDinh}>:";
        return CommandResult.Continue;
    }

    private CommandResult BuocTiLe(string input, CommandContext ctx)
    {
        var x = input.ToUpperInvariant();
        if (x.Length > 0)
        {
            // F clears the scale, which later steps treat as fit to paper.
            if (x is "F" or "FIT" or "VUA" or "VUAKHO")
                _cauHinh.Scale = null;
            else if (TryDocTiLe(x, _inch, out var mauSo))
                _cauHinh.Scale = mauSo;
            else
                return Nhac(ctx, "-PLOT: tỉ lệ ghi dạng 1=100 (1 mm giấy = 100 đơn vị vẽ), 1:100, hay F để vừa khổ.");
        }
        _buoc = Buoc.LechGoc;
        // The default shows the stored offset in mm, or C when no offset is set.
        var giu = _cauHinh.OffsetMm is { } o ? $"{Num(o.Item1)},{Num(o.Item2)}" : "C";
        Prompt = $"Lệch gốc in (x,y) hoặc [C=canh giữa] <{giu}>:";
        return CommandResult.Continue;
    }

    /// "1=100" hay "1:100" (1 đơn vị giấy = 100 đơn vị vẽ) → mẫu số 100; một số đơn lẻ là mẫu số
    /// (số nhỏ hơn 1 thì lấy nghịch đảo: "0.5" → 2). Trả false khi không đọc được hoặc không dương.
    public static bool TryDocTiLe(string input, bool inch, out double mauSo)
    {
        // The result is drawing units per millimetre of paper. For example, "1=100" in mm gives
        // 100, "2:100" gives 50, and "1=100" in inch mode gives 100/25.4, about 3.937.
        mauSo = 0;
        // Spaces are removed so "1 : 100" reads like "1:100".
        var x = input.Trim().Replace(" ", "");
        // Splits at the first = or : only, so "1=2=3" leaves "2=3" on the right, which fails to
        // parse.
        var cap = x.Split(['=', ':'], 2);
        if (cap.Length == 2)
        {
            if (!DocSo(cap[0], out var a) || !DocSo(cap[1], out var b) || a <= 0 || b <= 0)
                return false;
            var giay = inch ? a * 25.4 : a;
            mauSo = b / giay;
            // The finiteness check rejects ratios that overflow, such as a very small paper value.
            return mauSo > 0 && double.IsFinite(mauSo);
        }
        if (!DocSo(x, out var so) || so <= 0 || !double.IsFinite(so))
            return false;
        // A lone number below 1 is read as a fraction of the drawing and inverted, so "0.5" gives
        // 2 and "100" stays 100. In inch mode a lone number is converted to per millimetre, like
        // the paired form.
        mauSo = so >= 1 ? so : 1 / so;
        if (inch)
            mauSo /= 25.4;
        return true;
    }

    /// <summary>
    /// Tries the invariant culture first, so "0.5" always works, then the user's culture, so a
    /// decimal comma is also accepted where that culture uses one.
    /// </summary>
    private static bool DocSo(string s, out double v)
        => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v)
           || double.TryParse(s, NumberStyles.Float, CultureInfo.CurrentCulture, out v);

    /// <summary>
    /// As text, only C or Enter is accepted; C clears the offset and Enter keeps the stored one.
    /// </summary>
    private CommandResult BuocLechGoc(string input, CommandContext ctx)
    {
        var x = input.ToUpperInvariant();
        if (x is "C" or "CENTER" or "CANHGIUA" or "GIUA")
        {
            _cauHinh.OffsetXMm = null;
            _cauHinh.OffsetYMm = null;
        }
        else if (x.Length > 0)
        {
            return Nhac(ctx, "-PLOT: lệch gốc ghi dạng x,y (mm giấy) hoặc C để canh giữa.");
        }
        return HoiKieuIn();
    }

    private CommandResult HoiKieuIn()
    {
        _buoc = Buoc.KieuIn;
        ExpectsFreeText = false;
        // Clears any rubber band left from corner picking before moving on.
        RubberBandFrom = null;
        Prompt = $"In kèm kiểu in? [Y/N] <{(_cauHinh.PlotStyles ? "Y" : "N")}>:";
        return CommandResult.Continue;
    }

    private CommandResult BuocKieuIn(string input, CommandContext ctx)
    {
        if (!TryYesNo(input, _cauHinh.PlotStyles, out var r))
            return Nhac(ctx, "-PLOT: trả lời Y hoặc N.");
        _cauHinh.PlotStyles = r;
        _buoc = Buoc.BangKieuIn;
        ExpectsFreeText = true;
        // A dot stands for "no table" and is also the default when none is stored.
        Prompt = $"Tên bảng kiểu in hoặc [?] (. = không) <{_cauHinh.StyleTableName ?? "."}>:";
        return CommandResult.Continue;
    }

    private CommandResult BuocBangKieuIn(string input, CommandContext ctx)
    {
        if (input == "?")
        {
            ctx.Msg("Bảng kiểu in: " + string.Join(", ", TenBangKieuIn(ctx.Document)) + " (. = không dùng bảng)");
            return CommandResult.Continue;
        }
        // Enter reuses the stored table name, or "." when there is none.
        var chon = input.Length == 0 ? (_cauHinh.StyleTableName ?? ".") : input;
        if (chon == ".")
            _cauHinh.StyleTableName = null;
        else
        {
            // The matched entry replaces the typed text, so the stored name keeps the list's
            // casing.
            var ten = TenBangKieuIn(ctx.Document).FirstOrDefault(n => n.Equals(chon, StringComparison.OrdinalIgnoreCase));
            if (ten is null)
                return Nhac(ctx, $"-PLOT: không có bảng kiểu in '{chon}'. Gõ ? để xem danh sách, . để không dùng.");
            _cauHinh.StyleTableName = ten;
        }
        _buoc = Buoc.BeRongNet;
        ExpectsFreeText = false;
        Prompt = $"In bề rộng nét? [Y/N] <{(_cauHinh.PlotLineweights ? "Y" : "N")}>:";
        return CommandResult.Continue;
    }

    /// Các bảng dựng sẵn (<see cref="PlotStyleTable.BuiltInNames"/>) cộng bảng đang gắn với bản vẽ
    /// (<see cref="ProjectDocument.ActivePlotStyleTable"/>) nếu tên của nó chưa có trong danh sách dựng sẵn.
    private static IEnumerable<string> TenBangKieuIn(ProjectDocument doc)
    {
        // Lazy sequence: the built-in names first, then the document's active table unless its
        // name matches a built-in.
        foreach (var b in PlotStyleTable.BuiltInNames)
            yield return b;
        var rieng = doc.ActivePlotStyleTable?.Name;
        if (!string.IsNullOrWhiteSpace(rieng) && !PlotStyleTable.BuiltInNames.Any(b => b.Equals(rieng, StringComparison.OrdinalIgnoreCase)))
            yield return rieng!;
    }

    /// <summary>
    /// A name matching the document's active table returns that table object; any other name is
    /// passed to the built-in factory.
    /// </summary>
    private static PlotStyleTable? BangTheoTen(ProjectDocument doc, string? ten)
    {
        if (string.IsNullOrWhiteSpace(ten))
            return null;
        var dangCo = doc.ActivePlotStyleTable;
        if (dangCo is not null && ten.Equals(dangCo.Name, StringComparison.OrdinalIgnoreCase))
            return dangCo;
        return PlotStyleTable.CreateBuiltIn(ten);
    }

    private CommandResult BuocBeRongNet(string input, CommandContext ctx)
    {
        if (!TryYesNo(input, _cauHinh.PlotLineweights, out var r))
            return Nhac(ctx, "-PLOT: trả lời Y hoặc N.");
        _cauHinh.PlotLineweights = r;
        _buoc = Buoc.DoBong;
        Prompt = "Đổ bóng khi in [A=như hiển thị] <A>:";
        return CommandResult.Continue;
    }

    private CommandResult BuocDoBong(string input, CommandContext ctx)
    {
        switch (input.ToUpperInvariant())
        {
            // Only "as displayed" is accepted, so this step records nothing in the setup.
            case "" or "A" or "AS DISPLAYED" or "ASDISPLAYED" or "HIENTHI":
                break;
            default:
                return Nhac(ctx, "-PLOT: bản vẽ 2D chỉ in như hiển thị — Enter hoặc A.");
        }
        return HoiTenTep(ctx);
    }

    private CommandResult HoiTenTep(CommandContext ctx)
    {
        _buoc = Buoc.TenTep;
        ExpectsFreeText = true;
        // Without a device the suggested name uses the PDF extension.
        Prompt = $"Tên tệp <{TenTepMacDinh(ctx.Document, _layout, _cauHinh.Device ?? ThietBiPdf)}>:";
        return CommandResult.Continue;
    }

    /// Tên tệp mặc định: thư mục bản vẽ (chưa lưu thì thư mục tạm) + tên bản vẽ + tên layout,
    /// đuôi .svg cho thiết bị SVG, còn lại .pdf.
    public static string TenTepMacDinh(ProjectDocument doc, string layout, string thietBi)
    {
        // For a drawing named plan, layout A1 and device SVG, this gives plan-A1.svg in the
        // drawing's folder.
        var thuMuc = !string.IsNullOrWhiteSpace(doc.FilePath)
            ? Path.GetDirectoryName(doc.FilePath)
            : null;
        // An unsaved drawing, or a path with no folder part, falls back to the system temp folder.
        if (string.IsNullOrEmpty(thuMuc))
            thuMuc = Path.GetTempPath();
        var goc = string.IsNullOrWhiteSpace(doc.Name) ? "ban-ve" : doc.Name!;
        return Path.Combine(thuMuc, goc + "-" + layout + DuoiCuaThietBi(thietBi));
    }

    private static string DuoiCuaThietBi(string thietBi)
        => thietBi.Equals(ThietBiSvg, StringComparison.OrdinalIgnoreCase) ? ".svg" : ".pdf";

    private CommandResult BuocTenTep(string input, CommandContext ctx)
    {
        var thietBi = _cauHinh.Device ?? ThietBiPdf;
        // Only typed names go through NormalizePath; the default is built already complete.
        var path = input.Length == 0 ? TenTepMacDinh(ctx.Document, _layout, thietBi) : SaveAsCommand.NormalizePath(input);
        // Rejects input that normalises to nothing or ends in a folder separator, leaving no file
        // name.
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrEmpty(Path.GetFileName(path)))
            return Nhac(ctx, "-PLOT: tên tệp không hợp lệ.");
        // Tên tệp có đuôi .pdf/.svg thì đuôi quyết định thiết bị; không có đuôi thì thêm đuôi của thiết bị đã chọn.
        if (IsPdfPath(path) || IsSvgPath(path))
        {
            var dungDuoi = IsPdfPath(path) ? ThietBiPdf : ThietBiSvg;
            if (!dungDuoi.Equals(thietBi, StringComparison.OrdinalIgnoreCase))
            {
                ctx.Msg($"-PLOT: tên tệp có đuôi {Path.GetExtension(path)} — ghi bằng bộ {dungDuoi} thay cho {thietBi}.");
                _cauHinh.Device = dungDuoi;
            }
        }
        else
            path += DuoiCuaThietBi(thietBi);
        _tenTep = path;
        _buoc = Buoc.LuuPageSetup;
        ExpectsFreeText = false;
        Prompt = "Lưu thay đổi vào page setup? [Y/N] <N>:";
        return CommandResult.Continue;
    }

    private CommandResult BuocLuuPageSetup(string input, CommandContext ctx)
    {
        // Enter means N: the copy is discarded after plotting.
        if (!TryYesNo(input, false, out _luuPageSetup))
            return Nhac(ctx, "-PLOT: trả lời Y hoặc N.");
        _buoc = Buoc.TienHanh;
        Prompt = "Tiến hành in? [Y/N] <Y>:";
        return CommandResult.Continue;
    }

    private CommandResult BuocTienHanh(string input, CommandContext ctx)
    {
        // Enter means Y.
        if (!TryYesNo(input, true, out var ok))
            return Nhac(ctx, "-PLOT: trả lời Y hoặc N.");
        if (!ok)
        {
            // Declining happens before the session setup is lent to the document, so restoring the
            // area and window is all there is to undo.
            ctx.Document.PlotArea = _vungInTruoc;
            ctx.Document.PlotWindow = _khungTruoc;
            ctx.Msg("-PLOT: đã bỏ, không ghi tệp.");
            return CommandResult.Completed;
        }
        return ThucHien(ctx);
    }

    /// <summary>
    /// The session setup and style table are placed on the document before writing so the writer
    /// reads them. They are restored in finally even if writing throws.
    /// </summary>
    private CommandResult ThucHien(CommandContext ctx)
    {
        var doc = ctx.Document;
        var bangCu = doc.ActivePlotStyleTable;
        doc.PlotSessionSetup = _cauHinh;
        // With plot styles off, the write runs with no style table at all.
        doc.ActivePlotStyleTable = _cauHinh.PlotStyles ? BangTheoTen(doc, _cauHinh.StyleTableName) : null;
        try
        {
            GhiTep(ctx, _layout, _tenTep, _cauHinh.Device ?? ThietBiPdf);
        }
        finally
        {
            doc.PlotSessionSetup = null;
            doc.ActivePlotStyleTable = bangCu;
            if (_luuPageSetup)
            {
                // Saved under the layout name set in CauHinhKhoiDau and made the active setup. In
                // this branch the area and window chosen during the command are kept.
                doc.PageSetups.Save(_cauHinh);
                doc.ActivePageSetupName = _cauHinh.Name;
                ctx.Msg($"-PLOT: đã lưu page setup '{_cauHinh.Name}'.");
            }
            else
            {
                // Không lưu page setup thì trả vùng in/khung in về như trước lệnh.
                doc.PlotArea = _vungInTruoc;
                doc.PlotWindow = _khungTruoc;
            }
        }
        return CommandResult.Completed;
    }

    /// <summary>
    /// Ghi tệp cho lệnh PLOT: layout giấy đi qua <c>LayoutExport</c>, Model đi qua bộ ghi PDF hoặc SVG theo thiết bị.
    /// </summary>
    /// <param name="layout">Tên layout in; đúng khóa một ô trong <c>doc.NamedLayouts</c>, hoặc "Model".</param>
    private static void GhiTep(CommandContext ctx, string layout, string path, string thietBi)
    {
        // A paper layout needs the layout writer whatever the device; Model uses the PDF writer
        // for PDF and the plot writer for any other device.
        var doc = ctx.Document;
        var laLayout = !NamedLayoutLibrary.IsModelLayout(layout);
        if (laLayout && ctx.LayoutExport is null)
        {
            ctx.Msg("-PLOT: chưa nối bộ ghi tờ layout (App chưa wire LayoutExport) — không ghi gì.");
            return;
        }
        var xuat = thietBi.Equals(ThietBiPdf, StringComparison.OrdinalIgnoreCase) ? ctx.PdfExport : ctx.PlotExport;
        if (!laLayout && xuat is null)
        {
            ctx.Msg(thietBi.Equals(ThietBiPdf, StringComparison.OrdinalIgnoreCase)
                ? "PLOT: không có bộ ghi PDF (App chưa wire PdfExport)."
                : "PLOT: không có plot exporter (App chưa wire).");
            return;
        }
        try
        {
            // Creates the target folder first so writers can open the file.
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            // Field trong bản vẽ được cập nhật trước khi ghi.
            FieldAutoUpdate.RefreshIfEnabled(ctx, FieldUpdateTrigger.Plot);
            // Tỉ lệ chú thích phải gán trước khi gọi bộ ghi.
            doc.PlotAnnotationScale = ctx.Settings.AnnotationScale > 0 ? ctx.Settings.AnnotationScale : 1;
            if (laLayout)
                ctx.LayoutExport.Invoke(layout, path);
            else
                xuat!(path);
            ctx.Msg("-PLOT: đã ghi " + path);
            // Warnings are read from the document after the writer has run.
            foreach (var w in doc.ExportWarnings)
                ctx.Msg("-PLOT: " + w);
            // Called while the session setup is still on the document, so the summary describes
            // the setup that was just used.
            var plan = PlotPageGeometry.Resolve(doc, PlotAreaGeometry.Resolve(doc).Rect);
            if (plan is not null)
                ctx.Msg($"-PLOT: {plan.PaperSize} {(plan.Landscape ? "ngang" : "đứng")}, tỉ lệ 1:{plan.ScaleDenominator:0.###}{(plan.ScaleFittedToPaper ? " (vừa khổ)" : "")}, vùng {PreviewCommand.NormalizePlotArea(doc.PlotArea)}.");
        }
        catch (Exception ex)
        {
            // Any failure in folder creation, refresh or writing becomes a message; the caller
            // still finishes normally.
            ctx.Msg("-PLOT: lỗi — " + ex.Message);
        }
    }

    /// Ghi thẳng theo đường dẫn, không hỏi gì; đuôi .pdf hay .svg chọn bộ ghi.
    public static CommandResult ApplyPlot(CommandContext ctx, string rawPath)
    {
        // Returns Continue for a bad path or extension so the caller can ask again, and Completed
        // once a write was attempted or no writer is available. It uses the document's own setup
        // and style table, not a session copy.
        var path = SaveAsCommand.NormalizePath(rawPath);
        if (string.IsNullOrWhiteSpace(path))
        {
            ctx.Msg("PLOT: đường dẫn không hợp lệ.");
            return CommandResult.Continue;
        }
        var pdf = IsPdfPath(path);
        if (!pdf && !IsSvgPath(path))
        {
            ctx.Msg("PLOT: file phải có đuôi .svg hoặc .pdf.");
            return CommandResult.Continue;
        }
        var xuat = pdf ? ctx.PdfExport : ctx.PlotExport;
        if (xuat is null)
        {
            ctx.Msg(pdf
                ? "PLOT: không có bộ ghi PDF (App chưa wire PdfExport)."
                : "PLOT: không có plot exporter (App chưa wire).");
            return CommandResult.Completed;
        }
        try
        {
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            FieldAutoUpdate.RefreshIfEnabled(ctx, FieldUpdateTrigger.Plot);
            ctx.Document.PlotAnnotationScale = ctx.Settings.AnnotationScale > 0 ? ctx.Settings.AnnotationScale : 1;
            xuat(path);
            ctx.Msg("PLOT: đã xuất " + path);
            foreach (var w in ctx.Document.ExportWarnings)
                ctx.Msg("PLOT: " + w);
            // Báo vùng in và page setup đang áp dụng.
            ctx.Msg(PlotAreaCommand.FormatStatus(ctx.Document));
            ctx.Msg(PlotPageSetupCommand.FormatStatus(ctx.Document));
            return CommandResult.Completed;
        }
        catch (Exception ex)
        {
            ctx.Msg("PLOT: lỗi — " + ex.Message);
            return CommandResult.Completed;
        }
    }

    /// <summary>Báo lỗi rồi chờ nhập lại ở cùng bước.</summary>
    private static CommandResult Nhac(CommandContext ctx, string loi)
    {
        // Used for every validation failure; the step is left unchanged, so the same prompt
        // applies to the next input.
        ctx.Msg(loi);
        return CommandResult.Continue;
    }

    /// <summary>Enter = <paramref name="macDinh"/>. Trả lại false nếu chữ gõ không phải Y/N.</summary>
    private static bool TryYesNo(string input, bool macDinh, out bool ketQua)
    {
        // Accepts English and Vietnamese answers, with or without diacritics; upper-casing turns
        // "có" into "CÓ", which matches.
        ketQua = macDinh;
        var x = input.Trim().ToUpperInvariant();
        if (x.Length == 0)
            return true;
        switch (x)
        {
            case "Y" or "YES" or "CO" or "CÓ":
                ketQua = true;
                return true;
            case "N" or "NO" or "KHONG" or "KHÔNG":
                ketQua = false;
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Up to three decimals with trailing zeros dropped; for example 100.0 gives "100" and
    /// 3.93700787 gives "3.937".
    /// </summary>
    private static string Num(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// A plain suffix test on the path text.
    /// </summary>
    internal static bool IsSvgPath(string path) =>
        path.EndsWith(".svg", StringComparison.OrdinalIgnoreCase);

    internal static bool IsPdfPath(string path) =>
        path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Declaration order is not the visiting order; each handler picks the next step. TenView,
    /// GocKhung1 and GocKhung2 are reached only from the area step.
    /// </summary>
    private enum Buoc
    {
        ChiTiet,
        Layout,
        ThietBi,
        KhoGiay,
        DonVi,
        Huong,
        InNguoc,
        VungIn,
        TenView,
        GocKhung1,
        GocKhung2,
        TiLe,
        LechGoc,
        KieuIn,
        BangKieuIn,
        BeRongNet,
        DoBong,
        TenTep,
        LuuPageSetup,
        TienHanh,
    }
}
