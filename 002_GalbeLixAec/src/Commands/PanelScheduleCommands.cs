/*
 * Builds panel boards from the drawing's electrical circuit entities and offers four commands over
 * them: placing schedule tables, listing rows in the message area, auditing, and exporting CSV.
 * Each command calls DocTu afresh. DocTu groups circuits by trimmed panel name, sorts the groups
 * by current culture, and turns each circuit into a row carrying its devices, distinct conductor
 * counts and minimum conductor size. When the drawing has no circuit, each command reports
 * ChuaCoMach and releases itself without prompting. PANELOUT reads the drawing again when the path
 * is entered, so the export reflects the drawing at that moment, not at Start.
 */
using GalbeLix.Aec.Entities;
using GalbeLix.Aec.Model;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using System.Text;

namespace GalbeLix.Aec.Commands;

/// <summary>
/// PANELSCHEDULE / PANELLIST / PANELCHECK / PANELOUT — bảng tủ điện dựng từ các mạch điện
/// trong bản vẽ: đặt bảng, liệt kê, kiểm tra và xuất CSV.
/// </summary>
public static class PanelScheduleCommands
{
    /// <summary>
    /// Each registration passes a factory lambda that builds a new command object whenever it is
    /// invoked; PANELSCHEDULE and PSCHED share one factory.
    /// </summary>
    public static void Register(CommandEngine engine)
    {
        engine.RegisterMany(new[] { "PANELSCHEDULE", "PSCHED" }, () => new PanelScheduleCommand());
        engine.Register("PANELLIST", () => new PanelListCommand());
        engine.Register("PANELCHECK", () => new PanelCheckCommand());
        engine.Register("PANELOUT", () => new PanelOutCommand());
    }
}

/// <summary>Đọc bảng tủ từ đối tượng mạch điện (AecElectricalCircuit) trong bản vẽ.</summary>
public static class PanelScheduleFromDrawing
{
    /// <summary>
    /// Circuits whose panel name is blank or whitespace are gathered under this key, so they form
    /// one board instead of being dropped.
    /// </summary>
    private const string TuChuaDatTen = "Tủ chưa đặt tên";

    public static IReadOnlyList<PanelBoard> DocTu(Core.Document.ProjectDocument doc)
    {
        // The active entities are materialised once and passed to WireRuns, Devices and Tally, so
        // every circuit looks up its wires and devices in the same snapshot.
        var mach = doc.ActiveEntities.ToList();

        var circuits = mach.OfType<AecElectricalCircuit>().ToList();
        if (circuits.Count == 0)
            return Array.Empty<PanelBoard>();

        var tu = new List<PanelBoard>();
        // Grouping uses the default case-sensitive string equality on the trimmed name, so "DB-1"
        // and "db-1" become two boards; current culture is used only for sorting.
        foreach (var nhom in circuits
            .GroupBy(m => string.IsNullOrWhiteSpace(m.PanelName) ? TuChuaDatTen : m.PanelName!.Trim())
            .OrderBy(g => g.Key, StringComparer.CurrentCulture))
        {
            // A board is three-phase as soon as any one of its circuits has Phases of 3 or more;
            // two single-phase circuits plus one with Phases = 3 give BaPha.
            var board = new PanelBoard
            {
                Ten = nhom.Key,
                SoPha = nhom.Any(m => m.Phases >= 3) ? PanelPhase.BaPha : PanelPhase.MotPha,
            };
            // stt counts every circuit in the group, named or not, so an unnamed third circuit
            // becomes "L3" even when the first two have names.
            var stt = 1;
            foreach (var circuit in nhom)
            {
                // A non-positive demand factor falls back to 1.0, and a non-positive breaker
                // rating or conductor size becomes null. SoRuot keeps only positive conductor
                // counts, removes duplicates and sorts them, so wire runs with 3, 2, 3 and 0
                // conductors give [2, 3].
                var po = new PanelCircuit
                {
                    SoHieu = string.IsNullOrWhiteSpace(circuit.Name) ? $"L{stt}" : circuit.Name!.Trim(),
                    SoPha = circuit.Phases >= 3 ? PanelPhase.BaPha : PanelPhase.MotPha,
                    HeSoSuDung = circuit.DemandFactor > 0 ? circuit.DemandFactor : 1.0,
                    AptomatChotA = circuit.BreakerRatingA > 0 ? circuit.BreakerRatingA : null,
                    TietDienChotMm2 = circuit.ConductorSizeMm2 > 0 ? circuit.ConductorSizeMm2 : null,
                    TuCon = string.IsNullOrWhiteSpace(circuit.FeedsPanelName) ? null : circuit.FeedsPanelName!.Trim(),
                    SoRuot = circuit.WireRuns(mach)
                        .Select(w => w.ConductorCount)
                        .Where(n => n > 0)
                        .Distinct()
                        .Order()
                        .ToList(),
                };
                stt++;
                // A load point is named by the device tag, or by its KindLabel when the tag is
                // blank.
                foreach (var dev in circuit.Devices(mach))
                    po.DiemTai.Add(new PanelLoadPoint(
                        string.IsNullOrWhiteSpace(dev.Tag) ? dev.KindLabel : dev.Tag!,
                        dev.PowerW, dev.Quantity, dev.PowerFactor));
                // This must run after all load points are added, because the name column is
                // derived from DiemTai.
                po.TenPhuTai = TenPhuTai(po);
                // Tiết diện tối thiểu chỉ ghi khi mạch đã có tuyến dây để kiểm tải.
                var tally = circuit.Tally(mach);
                // The minimum size is left unset when the circuit has no route or the tally
                // returns zero.
                if (tally.HasRoute && tally.RequiredConductorMm2 > 0)
                    po.TietDienToiThieuMm2 = tally.RequiredConductorMm2;
                board.Lo.Add(po);
            }
            tu.Add(board);
        }
        return tu;
    }

    /// <summary>Cột tên phụ tải rút gọn: tối đa ba tên khác nhau, phần còn lại ghi +n.</summary>
    private static string TenPhuTai(Model.PanelCircuit lo)
    {
        // Keeps the first three distinct names in load-point order. Names A, B, A, C, D give [A,
        // B, C]; all names together have 4 distinct values, so khac = 1 and the result is "A, B, C
        // +1".
        var ten = lo.DiemTai.Select(d => d.Ten).Where(t => !string.IsNullOrWhiteSpace(t))
            .Distinct(StringComparer.CurrentCulture).Take(3).ToList();
        if (ten.Count == 0)
            return "";
        var khac = lo.DiemTai.Select(d => d.Ten).Distinct(StringComparer.CurrentCulture).Count() - ten.Count;
        return khac <= 0 ? string.Join(", ", ten) : $"{string.Join(", ", ten)} +{khac}";
    }

    public static string ChuaCoMach(string lenh)
        => lenh + ": bản vẽ chưa có mạch điện nào, nên chưa có bảng tủ điện để dựng.";
}

public sealed class PanelScheduleCommand : CadCommandBase
{
    public override string Name => "PANELSCHEDULE";
    /// <summary>
    /// Filled in Start and read in OnPoint.
    /// </summary>
    private IReadOnlyList<PanelBoard> _tu = Array.Empty<PanelBoard>();

    public override void Start(CommandContext ctx)
    {
        _tu = PanelScheduleFromDrawing.DocTu(ctx.Document);
        if (_tu.Count == 0)
        {
            ctx.Msg(PanelScheduleFromDrawing.ChuaCoMach(Name));
            ctx.Commands?.ReleaseActive();
            return;
        }
        Prompt = "Chỉ điểm đặt góc trên bên trái của bảng:";
        ctx.Msg($"{Name} — {_tu.Count} tủ điện, {_tu.Sum(t => t.Lo.Count)} lộ.");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // Tables are stacked downward from the picked point. With Y = 0, TotalHeight 50 and
        // CellHeight 5, the next table starts at Y = -55.
        var y = point.Y;
        foreach (var board in _tu)
        {
            var bang = PanelScheduleTable.ToCadTable(board, new Vec2(point.X, y));
            // Uses the same layer as PANELDIAGRAM; each table is added through its own
            // AddNewWithUndo call.
            bang.LayerId = ctx.Document.GetOrCreateLayer(PanelDiagramCommand.Lop).Id;
            bang.LevelId = ctx.Document.ActiveLevelId;
            ctx.AddNewWithUndo(bang, Name);
            y -= bang.TotalHeight + bang.CellHeight; // khoảng cách 1 hàng giữa các bảng liền nhau
        }
        ctx.Msg($"{Name}: đã đặt {_tu.Count} bảng tủ điện.");
        ctx.Redraw();
        return CommandResult.Completed;
    }
}

public sealed class PanelListCommand : CadCommandBase
{
    public override string Name => "PANELLIST";

    public override void Start(CommandContext ctx)
    {
        // PANELLIST does all its work in Start and releases itself, so it never waits for input.
        var danhSach = PanelScheduleFromDrawing.DocTu(ctx.Document);
        if (danhSach.Count == 0)
        {
            ctx.Msg(PanelScheduleFromDrawing.ChuaCoMach(Name));
            ctx.Commands?.ReleaseActive();
            return;
        }
        foreach (var board in danhSach)
        {
            ctx.Msg($"{Name} — {(string.IsNullOrWhiteSpace(board.Ten) ? "Tủ" : board.Ten)}:");
            foreach (var dong in PanelScheduleTable.DongLenh(board))
                ctx.Msg("  " + dong);
        }
        ctx.Msg($"{Name}: aptomat và tiết diện dây là gợi ý dựng hồ sơ theo thang thiết bị thông dụng, không thay thế tính toán của kỹ sư điện.");
        ctx.Commands?.ReleaseActive();
    }
}

/// <summary>
/// PANELCHECK — liệt kê những chỗ cần xem lại trong bảng tủ điện dựng từ bản vẽ.
/// </summary>
public sealed class PanelCheckCommand : CadCommandBase
{
    public override string Name => "PANELCHECK";

    public override void Start(CommandContext ctx)
    {
        var danhSach = PanelScheduleFromDrawing.DocTu(ctx.Document);
        if (danhSach.Count == 0)
        {
            ctx.Msg(PanelScheduleFromDrawing.ChuaCoMach(Name));
            ctx.Commands?.ReleaseActive();
            return;
        }
        // Findings are totalled across all boards, and the summary message differs for zero and
        // non-zero counts.
        var soLoi = 0;
        foreach (var board in danhSach)
        {
            var ketQua = PanelAudit.Check(board);
            soLoi += ketQua.Count;
            foreach (var f in ketQua)
                ctx.Msg("  " + f.MoTa);
        }
        ctx.Msg(soLoi == 0
            ? $"{Name}: {danhSach.Count} tủ điện, không thấy chỗ nào sai."
            : $"{Name}: {soLoi} chỗ cần xem lại trong {danhSach.Count} tủ điện.");
        ctx.Commands?.ReleaseActive();
    }
}

/// <summary>PANELOUT — xuất ra CSV (mở được trong Excel).</summary>
public sealed class PanelOutCommand : CadCommandBase
{
    public override string Name => "PANELOUT";

    public override void Start(CommandContext ctx)
    {
        // This only checks that boards exist; the boards are read again in OnText.
        if (PanelScheduleFromDrawing.DocTu(ctx.Document).Count == 0)
        {
            ctx.Msg(PanelScheduleFromDrawing.ChuaCoMach(Name));
            ctx.Commands?.ReleaseActive();
            return;
        }
        ExpectsFreeText = true;
        Prompt = "Đường dẫn file CSV:";
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Whitespace and then surrounding double quotes are trimmed, so a pasted quoted path
        // works; an empty path re-prompts by returning Continue.
        var path = text.Trim().Trim('"');
        if (path.Length == 0)
        {
            ctx.Msg($"{Name}: chưa nhập đường dẫn.");
            return CommandResult.Continue;
        }
        var sb = new StringBuilder();
        // Boards are appended one after another in DocTu order into a single text.
        foreach (var board in PanelScheduleFromDrawing.DocTu(ctx.Document))
            sb.Append(PanelScheduleTable.Csv(board));
        // Written with a UTF-8 byte order mark, which lets Excel recognise the encoding of the
        // Vietnamese text; File.WriteAllText replaces any existing file.
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
        const string ChuThich = "File luôn dùng dấu phẩy và số thập phân dùng dấu chấm, kể cả khi máy đặt locale Việt Nam.";
        ctx.Msg($"{Name}: đã xuất {path}. Excel: mở bằng Data > From Text/CSV, encoding UTF-8, chọn dấu phân cách là dấu phẩy. {ChuThich}");
        return CommandResult.Completed;
    }
}
