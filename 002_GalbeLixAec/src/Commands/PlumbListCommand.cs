/*
 * Reports on and checks the plumbing of the active level. Both commands do all their work in Start
 * and end on Enter. PlumbListCommand lists the selected pipe runs, or every run on the level when
 * none is selected, and sums supply and drain lengths. PlumbCheckCommand looks for unconnected
 * fixtures, fixtures or pipes joined to the wrong system, dangling fixture links, and backfall,
 * too-flat or undersized runs. It includes riser ghosts from other levels when testing
 * pipe-to-pipe joins.
 */
using GalbeLix.Aec.Entities;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Commands;

/// <summary>Đường ống của tầng đang mở, theo chiều dốc và lưu lượng đang hiểu được.</summary>
public sealed class PlumbListCommand : CadCommandBase
{
    public override string Name => "PLUMBLIST";

    public override void Start(CommandContext ctx)
    {
        // The entity list is built once and reused for every Tally call and for the fixture count.
        var entities = ctx.Document.ActiveEntities.ToList();
        var runs = ctx.Document.SelectedEntities().OfType<AecPipeRun>().ToList();
        // If the selection holds no pipe runs, the whole level is listed. The same flag also
        // decides whether the ghost-riser note is printed.
        bool coCaTang = runs.Count == 0;
        if (coCaTang) runs = entities.OfType<AecPipeRun>().ToList();
        var bongXuyen = OngDungQuaTang.BongTrenTangDangMo(ctx.Document);
        // Bóng chỉ thuộc về danh sách cả tầng — chọn tay thì người ta đang hỏi ống nào,
        // không phải hỏi cái gì đang vẽ đè lên tầng.
        if (coCaTang && bongXuyen.Count > 0)
            ctx.Msg($"PLUMBLIST: {bongXuyen.Count} ống đứng của tầng khác đi qua tầng này " +
                $"(chiều dài cộng ở tầng chứa nó): {string.Join(", ", bongXuyen.Select(b => b.RiserLabelText))}.");
        // This return can happen after the ghost-riser note has already been printed.
        if (runs.Count == 0)
        {
            ctx.Msg("PLUMBLIST: tầng này chưa có tuyến ống nào. Vẽ bằng PLUMBPIPE.");
            return;
        }

        ctx.Msg($"PLUMBLIST — {runs.Count} tuyến ống{(coCaTang ? " (cả tầng)" : " đang chọn")}:");
        double supplyMm = 0, drainMm = 0;
        // Runs are grouped by system kind and then sorted by name without regard to case.
        foreach (var run in runs.OrderBy(p => p.SystemKind).ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase))
        {
            var tally = run.Tally(entities);
            // Every run that is not IsSupply counts toward the drain total. Lengths are in mm and
            // are divided by 1000 when printed, so 12345 mm shows as 12.35 m.
            if (run.IsSupply) supplyMm += run.TrueLengthMm; else drainMm += run.TrueLengthMm;
            ctx.Msg("  " + PlumbShared.Describe(run, tally) + ".");
            if (tally.FixtureCount > 0)
                ctx.Msg($"      chờ lớn nhất đang phục vụ D{tally.LargestStubMm:0}" +
                    (tally.Undersized ? " — LỚN HƠN cỡ ống." : "."));
        }
        var fixtures = entities.OfType<AecPlumbingFixture>().ToList();
        // A fixture missing both its supply and its drain is counted once.
        var loDo = fixtures.Count(f => f.MissingSupply || f.MissingDrain);
        ctx.Msg($"PLUMBLIST: tổng ống cấp {supplyMm / 1000.0:0.00} m, ống thoát {drainMm / 1000.0:0.00} m, " +
            $"{fixtures.Count} thiết bị vệ sinh." +
            (loDo > 0 ? $" Còn {loDo} thiết bị chưa nối đủ — chạy PLUMBCHECK." : ""));

        // MEP: "có bao nhiêu ống thải" là câu hỏi của hồ sơ vật tư.
        if (runs.Any(p => p.LaHeThoatTach))
        {
            // Per-system totals appear only when some run belongs to a separate drain system. Each
            // group's label is taken from its first run.
            foreach (var nhom in runs.GroupBy(p => p.SystemKind).OrderBy(g => g.Key))
                ctx.Msg($"PLUMBLIST: ống {nhom.First().SystemLabel}: {nhom.Sum(p => p.TrueLengthMm) / 1000.0:0.00} m.");
        }
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;
}

/// <summary>PLUMBCHECK — các lỗi bản vẽ: ống dốc ngược, ống nhỏ hơn chờ nó phục vụ, mối nối trỏ vào tuyến ống đã bị xoá.</summary>
public sealed class PlumbCheckCommand : CadCommandBase
{
    public override string Name => "PLUMBCHECK";

    public override void Start(CommandContext ctx)
    {
        var entities = ctx.Document.ActiveEntities.ToList();
        var runs = entities.OfType<AecPipeRun>().ToList();
        var fixtures = entities.OfType<AecPlumbingFixture>().ToList();
        if (runs.Count == 0 && fixtures.Count == 0)
        {
            ctx.Msg("PLUMBCHECK: tầng này chưa có gì thuộc phần cấp thoát nước.");
            return;
        }

        ctx.Msg($"PLUMBCHECK — soát {runs.Count} tuyến ống, {fixtures.Count} thiết bị vệ sinh.");
        // loiDem counts each fixture-level category once, however many fixtures it covers, but
        // counts backfall, flatness and undersizing once per run.
        int loiDem = 0;

        // Tra ống theo Id một lần.
        var timTheoId = runs.ToDictionary(p => p.Id);
        var chuaCap = fixtures.Where(f => f.MissingSupply).ToList();
        if (chuaCap.Count > 0) { loiDem++; ctx.Msg($"  · {chuaCap.Count} thiết bị chưa nối ống cấp: {KeVaiCai(chuaCap)}"); }
        var chuaThoat = fixtures.Where(f => f.MissingDrain).ToList();
        if (chuaThoat.Count > 0) { loiDem++; ctx.Msg($"  · {chuaThoat.Count} thiết bị chưa nối ống thoát: {KeVaiCai(chuaThoat)}"); }

        // Lỗi chỉ thấy khi soi kỹ bản vẽ: thiết bị nối chờ thoát vào ĐƯỜNG CẤP (hoặc ngược lại).
        var daiSai = new List<string>();
        foreach (var fixture in fixtures)
        {
            // Guid.Empty means no connection. A fixture whose Id matches no run is skipped here
            // and is caught by the dangling-link check below.
            if (fixture.SupplyPipeId != Guid.Empty && timTheoId.TryGetValue(fixture.SupplyPipeId, out var suppPipe)
                && !suppPipe.IsSupply)
                daiSai.Add($"{fixture.KindLabel} {fixture.Tag} nối chờ cấp vào ống {suppPipe.SystemLabel} {suppPipe.Name}");

            // A drain link is wrong if the pipe is not a drain, or if QuyTacHeOng.ThoatDungHe
            // rejects this fixture kind for that system.
            if (fixture.DrainPipeId != Guid.Empty && timTheoId.TryGetValue(fixture.DrainPipeId, out var drainPipe)
                && (!drainPipe.IsDrain || !QuyTacHeOng.ThoatDungHe(fixture.Kind, drainPipe.SystemKind)))
                daiSai.Add($"{fixture.KindLabel} {fixture.Tag} nối chờ thoát vào ống {drainPipe.SystemLabel} {drainPipe.Name}");
        }
        // Only the first four cases are named, and the ellipsis is appended every time.
        if (daiSai.Count > 0) { loiDem++; ctx.Msg($"  · {daiSai.Count} chỗ đấu nhầm hệ: {string.Join("; ", daiSai.Take(4))}…"); }

        var naiSai = OngNoiNhamHe(runs, OngDungQuaTang.BongTrenTangDangMo(ctx.Document));
        if (naiSai.Count > 0) { loiDem++; ctx.Msg($"  · {naiSai.Count} chỗ ống đấu nhầm hệ: {string.Join("; ", naiSai.Take(4))}…"); }

        // Of all dangling references, only the two fixture-to-pipe link kinds identified by the
        // Item2 label are kept.
        var moiNoiTreo = EntityReferenceRegistry.FindDangling(entities)
            .Where(x => x.Item2 is "thiết bị vệ sinh→ống cấp" or "thiết bị vệ sinh→ống thoát")
            .ToList();
        if (moiNoiTreo.Count > 0) { loiDem++; ctx.Msg($"  · {moiNoiTreo.Count} mối nối trỏ vào tuyến ống không còn tồn tại."); }

        foreach (var run in runs.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase))
        {
            var tally = run.Tally(entities);
            var ten = string.IsNullOrWhiteSpace(run.Name) ? "(chưa đặt tên)" : run.Name;
            // Backfall and too-flat are mutually exclusive, with backfall reported first. The
            // slope hint prints the reciprocal, so a MinimumSlope of 0.01 shows as 1/100.
            if (tally.Backfall)
            {
                loiDem++;
                ctx.Msg($"  · Ống {ten} dốc ngược: đáy đầu {run.StartInvertMm:0} mà đáy cuối {run.EndInvertMm:0} — nước phải chảy lên dốc.");
            }
            else if (tally.TooFlat)
            {
                loiDem++;
                ctx.Msg($"  · Ống {ten} D{run.DiameterMm:0} dốc {run.SlopeLabel}, thoải hơn mức " +
                    $"tối thiểu gợi ý 1/{1.0 / tally.MinimumSlope:0}.");
            }
            // Undersizing is checked independently, so one run can add two to loiDem.
            if (tally.Undersized)
            {
                loiDem++;
                ctx.Msg($"  · Ống {ten} D{run.DiameterMm:0} nhỏ hơn chờ D{tally.LargestStubMm:0} " +
                    "của thiết bị nó đang phục vụ.");
            }
        }

        ctx.Msg(loiDem == 0 ? "PLUMBCHECK: không thấy lỗi." : $"PLUMBCHECK: {loiDem} chỗ cần xem lại.");
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    /// <summary>Tìm tuyến có đầu chạm thân một tuyến thuộc hệ không được nối với nó
    /// (<see cref="QuyTacHeOng.HaiHeKhongDuocNoi"/>), tính cả bóng ống đứng của tầng khác.
    /// Mỗi cặp chỉ báo một lần.</summary>
    internal static List<string> OngNoiNhamHe(IReadOnlyList<AecPipeRun> ong, IReadOnlyList<AecPipeRun> bong)
    {
        // The outer loop covers only this level's runs, so a ghost can be a target but never the
        // source of a reported join.
        var tatCa = ong.Concat(bong).ToList();
        var kq = new List<string>();
        var daBao = new HashSet<(Guid, Guid)>();
        foreach (var a in ong)
        {
            if (a.Path.Count == 0) continue;
            foreach (var b in tatCa)
            {
                if (ReferenceEquals(a, b) || b.Path.Count == 0) continue;
                // The pair is skipped unless at least one of the two runs belongs to a separate
                // drain system.
                if (!a.LaHeThoatTach && !b.LaHeThoatTach) continue;
                if (!QuyTacHeOng.HaiHeKhongDuocNoi(a.SystemKind, b.SystemKind)) continue;

                // The tolerance is half the larger absolute diameter, but at least 1 mm; for D110
                // against D50 it is 55 mm.
                double sai = Math.Max(1.0, 0.5 * Math.Max(Math.Abs(a.DiameterMm), Math.Abs(b.DiameterMm)));
                if (!double.IsFinite(sai)) sai = 1.0;
                // The end point is tested only when the start point does not touch b.
                bool cham = ChamThan(a.Path[0], b.Path, sai);
                if (!cham) { var e = a.Path[^1]; var c = ChamThan(e, b.Path, sai); if (!c) continue; }

                // A ghost is mapped to its source pipe's Id, and the pair is put in order, so a
                // join is reported once whether it is found directly, through a ghost, or from the
                // other side.
                var idNguon = b.LaBongTangKhac ? b.NguonBongId : b.Id;
                var cap = a.Id.CompareTo(idNguon) < 0 ? (a.Id, idNguon) : (idNguon, a.Id);
                if (!daBao.Add(cap)) continue;
                kq.Add($"ống {TenOng(a)} ({a.SystemLabel}) đấu vào ống {TenOng(b)} ({b.SystemLabel})");
            }
        }
        return kq;
    }

    private static string TenOng(AecPipeRun p) => string.IsNullOrWhiteSpace(p.Name) ? "(chưa đặt tên)" : p.Name!;

    /// <summary>Trên thân polyline (không chỉ một đoạn) — tuyến kẹp giữa tường chuyển hướng.</summary>
    private static bool ChamThan(Vec2 diem, IReadOnlyList<Vec2> than, double saiSo)
    {
        // A one-point body is compared with that point. With two or more points, a hit on any
        // segment counts, so a run that bends is matched along its whole length.
        if (than.Count == 1) return Vec2.Distance(diem, than[0]) <= saiSo;
        for (int i = 1; i < than.Count; i++)
            if (CadLine.PointToSegmentDistance(diem, than[i - 1], than[i]) <= saiSo) return true;
        return false;
    }

    private static string KeVaiCai(IEnumerable<AecPlumbingFixture> ds)
    {
        // Up to six labels are kept after blank ones are dropped, and the ellipsis is always
        // appended.
        var ten = ds.Select(f => (f.KindLabel + " " + f.Tag).Trim()).Where(x => x.Length > 0).Take(6).ToList();
        return ten.Count == 0 ? "(không có nhãn)" : string.Join(", ", ten) + "…";
    }
}
