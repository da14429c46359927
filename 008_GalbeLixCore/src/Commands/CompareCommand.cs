/*
 * Compares drawings and shows the differences. CompareCommand takes one path, or two separated by
 * ';', stores the input in ComparePath, and TrySoSanh loads the drawings through the context's
 * reader delegates. With one path, the open drawing is compared against it and a comparison
 * session is stored on the document. With two paths, both external files are compared and a text
 * report is printed. CompareNavCommand steps through the session's difference regions and
 * CompareCloseCommand clears the session. CompareSysvarCommand creates one small command per
 * comparison setting. ToMauKhacBiet separately recolours differing entities in the open drawing
 * and records an undo step.
 */
using System.Globalization;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Standards;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>Đóng lượt so sánh — thoát chế độ xem, bản vẽ giữ nguyên.</summary>
public sealed class CompareCloseCommand : CadCommandBase
{
    public override string Name => "COMPARECLOSE";

    public override void Start(CommandContext ctx)
    {
        // Closing only drops the session object held on the document; the redraw then refreshes
        // the view without it.
        if (ctx.Document.PhienSoSanh == null)
        {
            ctx.Msg("COMPARECLOSE: không có lượt so sánh nào đang mở.");
            return;
        }

        ctx.Document.PhienSoSanh = null;
        ctx.Msg("COMPARECLOSE: đã thoát chế độ so sánh — bản vẽ giữ nguyên.");
        ctx.Redraw();
    }
}

/// <summary>Đi tới/lui từng chỗ khác đã tô màu, vẽ phóng hẳn vào vùng đó.</summary>
public sealed class CompareNavCommand : CadCommandBase
{
    /// <summary>
    /// True steps forward as COMPARENEXT; false steps backward as COMPAREPREV.
    /// </summary>
    private readonly bool _toi;
    public CompareNavCommand(bool toi) => _toi = toi;

    public override string Name => _toi ? "COMPARENEXT" : "COMPAREPREV";

    public override void Start(CommandContext ctx)
    {
        var phien = ctx.Document.PhienSoSanh;
        if (phien == null)
        {
            ctx.Msg("COMPARE: chưa có lượt so sánh nào — chạy COMPARE trước.");
            return;
        }

        var dsKhac = phien.KetQua.ChoKhac;
        if (dsKhac.Count == 0)
        {
            ctx.Msg("COMPARE: không có chỗ khác nào.");
            return;
        }

        // A negative ViTri means no region has been visited yet, so the first step goes to the
        // first or last entry. Otherwise the index wraps. C# % keeps the sign of the left operand,
        // so Count is added before the second %; for example, with 5 entries, stepping back from 0
        // gives ((-1 % 5) + 5) % 5 = 4.
        phien.ViTri = phien.ViTri < 0
            ? (_toi ? 0 : dsKhac.Count - 1)
            : ((phien.ViTri + (_toi ? 1 : -1)) % dsKhac.Count + dsKhac.Count) % dsKhac.Count;

        var cho = dsKhac[phien.ViTri];
        var (rongBuc, caoBuc) = ctx.KichThuocVungVe();
        // The larger side of the region's box is passed to the zoom as a size, floored at 1e-3 so
        // that a zero-width or single-point region still gives a positive value.
        var cr = Math.Max(cho.Max.X - cho.Min.X, cho.Max.Y - cho.Min.Y);
        ctx.Camera.ZoomExtents(new[] { cho.Min, cho.Max }, rongBuc, caoBuc, 0.3, Math.Max(cr, 1e-3));
        ctx.Msg($"COMPARE: chỗ khác {phien.ViTri + 1}/{dsKhac.Count}.");
        ctx.Redraw();
    }
}

/// <summary>Một biến số cài đặt cho COMPARE/EXPRESSTOOLS (COMPARETOLERANCE, COMPAREPROPS, COMPARECOLOR1…).</summary>
public sealed class CompareSysvarCommand : CadCommandBase
{
    /// <summary>
    /// Setting name, also returned as the command name.
    /// </summary>
    private readonly string _ten;
    /// <summary>
    /// Inclusive bounds that OnText checks before writing.
    /// </summary>
    private readonly int _min;
    private readonly int _max;
    /// <summary>
    /// Getter and setter delegates for one DraftingSettings field. Boolean fields are mapped to
    /// 0/1, and colour fields are written as invariant-culture strings.
    /// </summary>
    private readonly Func<DraftingSettings, int> _doc;
    private readonly Action<DraftingSettings, int> _ghi;

    private CompareSysvarCommand(string ten, int min, int max,
        Func<DraftingSettings, int> doc, Action<DraftingSettings, int> ghi)
    { _ten = ten; _min = min; _max = max; _doc = doc; _ghi = ghi; }

    public override string Name => _ten;

    /// <summary>Toàn bộ biến số cài đặt của tác vụ so sánh — bootstrap ghi vào bảng lệnh.</summary>
    public static IEnumerable<CompareSysvarCommand> TatCa()
    {
        // The sequence is lazy, so each enumeration creates fresh instances; each entry pairs a
        // name with its range and field accessors.
        yield return new CompareSysvarCommand("COMPARETOLERANCE", 0, 10, s => s.CompareTolerance, (s, v) => s.CompareTolerance = v);
        yield return new CompareSysvarCommand("COMPAREPROPS", 0, 3, s => s.CompareProps, (s, v) => s.CompareProps = v);
        yield return new CompareSysvarCommand("COMPARETEXT", 0, 1, s => s.CompareText ? 1 : 0, (s, v) => s.CompareText = v == 1);
        yield return new CompareSysvarCommand("COMPAREHATCH", 0, 1, s => s.CompareHatch ? 1 : 0, (s, v) => s.CompareHatch = v == 1);
        yield return new CompareSysvarCommand("COMPARERCMARGIN", 1, 20, s => s.CompareRcMargin, (s, v) => s.CompareRcMargin = v);
        yield return new CompareSysvarCommand("COMPARERCSHAPE", 0, 1, s => s.CompareRcShape, (s, v) => s.CompareRcShape = v);
        yield return new CompareSysvarCommand("COMPAREFRONT", 0, 1, s => s.CompareFront, (s, v) => s.CompareFront = v);
        yield return new CompareSysvarCommand("COMPARESHOW1", 0, 1, s => s.CompareShow1 ? 1 : 0, (s, v) => s.CompareShow1 = v == 1);
        yield return new CompareSysvarCommand("COMPARESHOW2", 0, 1, s => s.CompareShow2 ? 1 : 0, (s, v) => s.CompareShow2 = v == 1);
        yield return new CompareSysvarCommand("COMPARESHOWCOMMON", 0, 1, s => s.CompareShowCommon ? 1 : 0, (s, v) => s.CompareShowCommon = v == 1);
        yield return new CompareSysvarCommand("COMPARESHOWRC", 0, 1, s => s.CompareShowRc ? 1 : 0, (s, v) => s.CompareShowRc = v == 1);
        // Colour settings are stored as text: the getter turns the string into the integer shown
        // in the prompt through SoSanhHinhHoc.MauAci, and the setter writes the number back as
        // invariant-culture text.
        yield return new CompareSysvarCommand("COMPARECOLOR1", 1, 255, s => SoSanhHinhHoc.MauAci(s.CompareColor1, 82), (s, v) => s.CompareColor1 = Chuoi(v));
        yield return new CompareSysvarCommand("COMPARECOLOR2", 1, 255, s => SoSanhHinhHoc.MauAci(s.CompareColor2, 1), (s, v) => s.CompareColor2 = Chuoi(v));
        yield return new CompareSysvarCommand("COMPARECOLORCOMMON", 1, 255, s => SoSanhHinhHoc.MauAci(s.CompareColorCommon, 253), (s, v) => s.CompareColorCommon = Chuoi(v));
    }

    private static string Chuoi(int v) => v.ToString(CultureInfo.InvariantCulture);

    public override void Start(CommandContext ctx)
    {
        // Numeric-text mode is set before the prompt is shown; Enter or blank input completes the
        // command without writing anything.
        ExpectsNumericText = true;
        Prompt = _ten + " <" + Chuoi(_doc(ctx.Settings)) + "> (Enter = giữ):";
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var raw = (text ?? "").Trim();
        if (raw.Length == 0)
            return CommandResult.Completed;
        // Only invariant-culture integers are accepted. For example, COMPARERCMARGIN rejects 0 and
        // 21 because its range is 1 to 20.
        if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var gia) || gia < _min || gia > _max)
        {
            ctx.Msg($"COMPARE: {_ten} nhận số nguyên từ {_min} đến {_max}.");
            return CommandResult.Continue;
        }
        _ghi(ctx.Settings, gia);
        ctx.Msg($"COMPARE: {_ten} = {Chuoi(gia)}.");
        ctx.Redraw();
        return CommandResult.Completed;
    }
}

/// <summary>
/// Prompts for one or two drawing paths, remembers the input in settings, and runs the comparison
/// through Finish.
/// </summary>
public sealed class CompareCommand : CadCommandBase
{
    public override string Name => "COMPARE";

    public override void Start(CommandContext ctx)
    {
        var path = ResolvePath(ctx.Settings);
        Prompt = $"COMPARE — đường dẫn bản vẽ đối chiếu, hoặc hai đường dẫn cách nhau bằng ';' (path/filename) <{FormatPathDisplay(path)}>:";
        ExpectsFreeText = true;
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        // Blank input only reports the stored path and does not start a comparison.
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        return SetComparePath(trimmed, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("COMPARE: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>
    /// The last-run flag is set before the comparison is attempted. The message saying the path was
    /// only recorded is printed only when TrySoSanh returns false.
    /// </summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.CompareLastRun = true;
        if (!TrySoSanh(ctx, ResolvePath(ctx.Settings)))
            ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetComparePath(string rawPath, CommandContext ctx)
    {
        // An input that normalises to blank is rejected and the prompt stays open; nothing is
        // stored.
        var path = NormalizePath(rawPath);
        if (string.IsNullOrWhiteSpace(path))
        {
            ctx.Msg("COMPARE: cần đường dẫn hoặc tên file bản vẽ.");
            return CommandResult.Continue;
        }

        ctx.Settings.ComparePath = path;
        return Finish(ctx);
    }

    public static CommandResult RunCompare(CommandContext ctx) => ReportCurrent(ctx);

    public static CommandResult RunCompare(string rawPath, CommandContext ctx) => SetComparePath(rawPath, ctx);

    /// <summary>
    /// So sánh hai bản vẽ. Một đường dẫn → so với bản đang mở, tô màu trên màn hình (pha dùng chung).
    /// Hai đường dẫn cách nhau bằng ';' → so hai tệp ngoài, in báo cáo khác biệt ra dòng lệnh.
    /// </summary>
    public static bool TrySoSanh(CommandContext ctx, string rawPath)
    {
        // The input is split on ';', and each piece is trimmed and normalised; empty pieces are
        // dropped, as are pieces that become blank after normalising. For example, 'a.dwg; ;b.dwg'
        // yields two entries.
        var dsDuongDan = (rawPath ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(NormalizePath).Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
        if (dsDuongDan.Count == 0)
            return false;
        // Without either reader delegate nothing can be loaded, so returning false lets Finish
        // print that the path was only recorded.
        if (ctx.DocBanVeSoSanh == null && ctx.LoadProjectDocument == null)
            return false;

        if (dsDuongDan.Count == 1)
        {
            // A failed read still returns true because TryDoc has already printed the reason,
            // which also suppresses the generic message in Finish.
            if (!TryDoc(ctx, dsDuongDan[0], out var banKia) || banKia == null)
                return true;

            VaoCheDoSoSanh(ctx, dsDuongDan[0], banKia!);
            return true;
        }

        // Paths after the second are ignored with a notice; for example, three paths report that 1
        // is skipped.
        if (dsDuongDan.Count > 2)
            ctx.Msg($"COMPARE: chỉ so hai bản vẽ một lượt — bỏ qua {dsDuongDan.Count - 2} đường dẫn phía sau.");

        if (!TryDoc(ctx, dsDuongDan[0], out var banMot) || banMot == null)
            return true;

        if (!TryDoc(ctx, dsDuongDan[1], out var banHai) || banHai == null)
            return true;

        // Two external files are compared with DrawingComparer and reported as text. The open
        // document gets no session and no recolouring.
        var diff = DrawingComparer.Compare(banMot!, banHai!);
        InLoiBao(ctx, dsDuongDan[0], dsDuongDan[1], diff);
        ctx.Msg("COMPARE: so hai tệp ngoài nên không tô màu trên màn hình.");
        return true;
    }

    private static bool TryDoc(CommandContext ctx, string path, out ProjectDocument? doc)
    {
        doc = null;
        try
        {
            // Relative paths are resolved against the open drawing's file path; a blank result
            // falls back to the path as typed.
            var resolved = GalbeLix.Core.Entities.CadXref.ResolvePath(path, ctx.Document.FilePath);
            if (string.IsNullOrWhiteSpace(resolved))
                resolved = path;

            // The dedicated comparison reader takes precedence and the project loader is the
            // fallback; TrySoSanh has already checked that at least one is set.
            doc = ctx.DocBanVeSoSanh != null
                ? ctx.DocBanVeSoSanh(resolved)
                : ctx.LoadProjectDocument!(resolved);
            if (doc == null)
            {
                ctx.Msg($"COMPARE: không đọc được '{path}' — bộ đọc trả về bản vẽ rỗng.");
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            // Any exception from resolving or loading becomes a message naming the typed path, and
            // returning false lets the caller stop cleanly.
            ctx.Msg($"COMPARE: không đọc được '{path}' — {ex.Message}");
            return false;
        }
    }

    /// <summary>Đưa bản đang mở vào chế độ so sánh với <paramref name="banKia"/> và tô màu chỗ khác. Trả kết quả để gọi sau xuất PDF (EXPORTCOMPARE).</summary>
    public static KetQuaSoSanh VaoCheDoSoSanh(CommandContext ctx, string duongDan, ProjectDocument banKia)
    {
        // The current comparison settings are converted through CaiDatSoSanh.Tu and passed to the
        // geometric comparison of the open drawing against the loaded one.
        var ketQua = SoSanhHinhHoc.So(ctx.Document, banKia, CaiDatSoSanh.Tu(ctx.Settings));
        // NEXT, PREV and CLOSE all read this stored session; assigning a new one replaces any
        // earlier session.
        ctx.Document.PhienSoSanh = new() { KetQua = ketQua, DuongDan = duongDan };

        ctx.Msg($"SO SÁNH: {ketQua.ChiBanNay.Count} thêm (chỉ ở bản đang mở), " +
            $"{ketQua.ChiBanKia.Count} mất (chỉ ở bản đem so), " +
            $"{ketQua.SoChung} chung — {ketQua.ChoKhac.Count} chỗ khác.");
        if (ketQua.SoKhac == 0)
            ctx.Msg("Hai bản vẽ không khác nhau.");
        if (ketQua.SoMangToBoQua > 0)
            ctx.Msg($"COMPARE: {ketQua.SoMangToBoQua} mảng tô không đem so (COMPAREHATCH = 0).");
        ctx.Msg("COMPARE: COMPARENEXT / COMPAREPREV đi qua từng chỗ khác, COMPARECLOSE thoát — bản vẽ không bị sửa.");
        ctx.Redraw();
        return ketQua;
    }

    private static void InLoiBao(CommandContext ctx, string ten1, string ten2, DrawingDiff diff)
    {
        ctx.Msg($"COMPARE: '{ten1}' (đối chiếu) ↔ '{ten2}'.");
        foreach (var dong in diff.Report(40))
            ctx.Msg(dong);
        ctx.Msg($"COMPARE: ghép được {diff.MatchedByIdentity} vật theo mã định danh, {diff.MatchedByGeometry} vật theo vân tay hình học.");
    }

    /// <summary>
    /// Tô màu lên bản vẽ đang mở: chỗ thêm mới → xanh lá, chỗ đã đổi → vàng; báo luôn chỗ nào bị mất.
    /// Lớp khoá hoặc lớp đang tắt bị bỏ qua để khỏi ghi vào đồ không sửa được — phần đó kể rõ trong báo cáo.
    /// Trả về số vật vừa tô, để gọi lại sau xuất ảnh (EXPORTCOMPARE).
    /// </summary>
    public static int ToMauKhacBiet(CommandContext ctx, DrawingDiff diff)
    {
        // Lập bảng tra mã vật → vật một lần, thay vì rà lại cả bản vẽ cho từng chỗ khác.
        var theoMa = new Dictionary<Guid, GalbeLix.Core.Entities.Entity>();
        // Later entities with the same Id overwrite earlier ones in the lookup.
        foreach (var ct in ctx.Document.Constructs)
            foreach (var v in ct.Entities)
                theoMa[v.Id] = v;

        // Each entry keeps the entity's previous colour and selection state next to the new
        // colour, so the undo step can put both back exactly.
        var thayDoi = new List<(GalbeLix.Core.Entities.Entity vat, int mauCu, bool chonCu, int mauMoi)>();
        var soKhoa = 0;
        // Shared by the added and changed lists. Items whose NewId is not in the open drawing are
        // skipped without a count, and non-editable ones are counted in soKhoa. The rest are
        // queued, and the helper returns how many it queued.
        int GomThayDoi(IEnumerable<DrawingDiffItem> items, int mau)
        {
            var n = 0;
            foreach (var item in items)
            {
                if (!theoMa.TryGetValue(item.NewId, out var vat)) continue;
                if (!ExpressToolSupport.IsEditable(ctx.Document, vat))
                { soKhoa++; continue; } // lớp khoá / tắt: bỏ qua
                thayDoi.Add((vat, vat.ColorIndex, vat.IsSelected, mau));
                n++;
            }
            return n;
        }

        // Added items are gathered before changed ones. If one entity appeared in both lists it
        // would be queued twice, and the later colour would be the one left applied.
        var soThem = GomThayDoi(diff.Added, 3);
        var soDoi = GomThayDoi(diff.Changed, 2);

        if (soKhoa > 0)
            ctx.Msg($"COMPARE: {soKhoa} vật khác biệt nằm trên lớp khoá hoặc lớp đang tắt nên không tô — chúng vẫn được kể trong danh sách trên.");

        // When nothing was queued, no colour changes and no undo step is pushed, and the result is
        // 0.
        if (thayDoi.Count == 0)
        {
            if (diff.Removed.Count > 0)
                ctx.Msg($"COMPARE: {diff.Removed.Count} vật đã mất nên không tô được trên bản đang mở.");
            return 0;
        }

        // Colours are applied only after every item is gathered, so each saved mauCu is the value
        // from before this call.
        foreach (var (vat, _, _, mau) in thayDoi)
        {
            vat.ColorIndex = mau;
            vat.IsSelected = true; // nổi hẳn lên
        }

        void TraMauGoc() { foreach (var (vat, mauCu, chonCu, _) in thayDoi) { vat.ColorIndex = mauCu; vat.IsSelected = chonCu; } ctx.Redraw(); }
        void ToMauLai() { foreach (var (vat, _, _, mau) in thayDoi) { vat.ColorIndex = mau; vat.IsSelected = true; } ctx.Redraw(); }

        // Pushed after the change is applied. Undo runs TraMauGoc to restore each saved colour and
        // selection, redo runs ToMauLai to reapply them, and both redraw.
        ctx.Undo.Push(new LambdaUndo("COMPARE tô màu", TraMauGoc, ToMauLai));

        ctx.Msg($"COMPARE: tô {soThem} vật thêm mới màu xanh lá, {soDoi} vật đã đổi màu vàng — Ctrl+Z để trả màu gốc.");
        if (diff.Removed.Count > 0)
            ctx.Msg($"COMPARE: {diff.Removed.Count} vật đã mất nên không tô được trên bản đang mở.");
        // Equals soThem + soDoi; entities skipped as missing or on locked or hidden layers are not
        // counted.
        return thayDoi.Count;
    }

    public static string NormalizePath(string? raw) => SaveAsCommand.NormalizePath(raw ?? "");

    /// <summary>
    /// Only trims the stored text; a null setting yields an empty string.
    /// </summary>
    public static string ResolvePath(DraftingSettings settings)
        => (settings.ComparePath ?? "").Trim();

    /// <summary>
    /// Null becomes empty, so later formatting and checks see a string.
    /// </summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        settings.ComparePath ??= "";
    }

    /// <summary>
    /// An empty path is shown as a placeholder word rather than as blank.
    /// </summary>
    public static string FormatPathDisplay(string? path)
        => string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings)
        => $"COMPARE hiện tại: path={FormatPathDisplay(ResolvePath(settings))}, lastRun={(settings.CompareLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"COMPARE: đã ghi đường dẫn {FormatPathDisplay(ResolvePath(settings))}, nhưng chưa mở được bản vẽ đối chiếu nên không so sánh.";
}
