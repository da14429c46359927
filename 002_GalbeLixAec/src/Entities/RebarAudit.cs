using System;
using System.Collections.Generic;
using System.Linq;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Entities;

/// <summary>Một vấn đề của cốt thép, gắn vào chỗ người đọc vẽ.</summary>
/// <param name="Item">Thanh — hoặc cấu kiện chứa nó — gây ra vấn đề này.</param>
/// <param name="Fault">Vấn đề thuộc hạng nào.</param>
/// <param name="Message">Câu hiển thị — ghi rõ lỗi, không đưa kiểu "nghi ngờ" cho có.</param>
public readonly record struct RebarIssue(Entity Item, RebarFault Fault, string Message);

/// <summary>Những lỗi của cốt thép đọc cùng cấu kiện chứa nó.</summary>
public static class RebarAudit
{
    /// <summary>Mọi vấn đề của một bộ entity.</summary>
    public static IReadOnlyList<RebarIssue> Audit(IReadOnlyCollection<Entity> entities)
    {
        var ketQua = new List<RebarIssue>();
        if (entities is null || entities.Count == 0) return ketQua;

        // ToDictionary throws if two hosts share an Id.
        var hosts = entities
            .Where(e => RebarHost.TryDescribe(e, out _))
            .ToDictionary(e => e.Id, e => e);

        // This includes stirrups, which also go through the diameter, host and cover checks below.
        var bars = entities.OfType<AecReinforcement>().ToList();
        if (bars.Count == 0) return ketQua;

        foreach (var t in bars)
        {
            if (t.DiameterMm > 0 && !RebarSteel.IsStandard(t.DiameterMm))
            {
                ketQua.Add(new RebarIssue(t, RebarFault.DiameterNotStandard,
                    $"Ø{t.DiameterMm:0.#} không có trong thang đường kính bán sẵn — " +
                    $"gần nhất là Ø{RebarSteel.Nearest(t.DiameterMm):0.#}."));
            }

            if (!hosts.ContainsKey(t.HostMemberId))
            {
                ketQua.Add(new RebarIssue(t, RebarFault.NoHost,
                    "không neo vào cột hay dầm nào đang có trong bản vẽ — thép mồ côi vẫn được " +
                    "cộng vào bảng khối lượng nhưng không thi công được."));
                // An orphaned bar skips the cover check, so at most a diameter issue is added
                // alongside NoHost.
                continue;
            }

            // Lớp bảo vệ tối thiểu 15 mm mà cũng không mỏng hơn đường kính.
            double canToi = Math.Max(15, t.DiameterMm);
            // Example: D12 at 14 mm fails against 15 mm, and D22 needs at least 22 mm.
            if (t.CoverMm < canToi)
            {
                ketQua.Add(new RebarIssue(t, RebarFault.CoverTooThin,
                    $"lớp bảo vệ {t.CoverMm:0.#} mm mỏng hơn mức tối thiểu {canToi:0.#} mm " +
                    "— thép sát mặt bê tông thì gỉ trước cả khi công trình bàn giao."));
            }
        }

        foreach (var (id, host) in hosts)
        {
            // This always succeeds, because hosts holds only entities that passed TryDescribe.
            if (!RebarHost.TryDescribe(host, out var shape)) continue;
            var thanhCuaKieu = bars.OfType<AecRebar>().Where(t => t.HostMemberId == id).ToList();
            if (thanhCuaKieu.Count == 0) continue;

            // Only the first stirrup of a member counts toward fit and spacing.
            var dai = bars.OfType<AecStirrup>().FirstOrDefault(d => d.HostMemberId == id);
            double dayTim = dai?.DiameterMm ?? 0;

            // Thanh không lọt tiết diện được báo riêng và không báo thêm lỗi xếp sát.
            var khongLot = thanhCuaKieu.Where(t =>
            {
                double voi = t.CoverMm + dayTim + t.DiameterMm / 2;
                // This uses the same offset as RebarSection.Build, so these are exactly the bars
                // the drawing leaves out.
                return shape.WidthMm / 2 - voi < 0 || shape.DepthMm / 2 - voi < 0;
            }).ToList();

            foreach (var t in khongLot)
            {
                ketQua.Add(new RebarIssue(t, RebarFault.DoesNotFit,
                    $"{t.Label} với lớp bảo vệ {t.CoverMm:0.#} mm không lọt vào tiết diện " +
                    $"{shape.WidthMm:0}×{shape.DepthMm:0} mm."));
            }

            var phac = RebarSection.Build(shape, thanhCuaKieu, dai);
            if (phac.Bars.Count < 2) continue;

            // So theo tim và bằng đường kính trung bình — tim cách nhau < (d₁+d₂)/2 + 25 mm
            // là đá dăm không lọt xuống được.
            bool xepSat = false;
            // The search stops at the first close pair, and then every fitting bar of the member
            // is flagged, not just that pair.
            for (int i = 0; i < phac.Bars.Count && !xepSat; i++)
            for (int j = i + 1; j < phac.Bars.Count; j++)
            {
                var x = phac.Bars[i]; var y = phac.Bars[j];
                double canBan = (x.DiameterMm + y.DiameterMm) / 2 + RebarSection.MinClearMm;
                // The 1e-9 margin lets a pair exactly at the limit pass. Example: two D20 need 45
                // mm between centres.
                if (Vec2.Distance(x.Center, y.Center) < canBan - 1e-9)
                {
                    xepSat = true;
                    break;
                }
            }

            if (xepSat)
            {
                foreach (var t in thanhCuaKieu.Except(khongLot))
                {
                    ketQua.Add(new RebarIssue(t, RebarFault.BarsClash,
                        $"{t.Label} xếp sát nhau dưới {RebarSection.MinClearMm:0} mm hở — " +
                        "đá dăm không lọt xuống, đổ xong là rỗ tổ ong đúng chỗ chịu lực."));
                }
            }
        }

        return ketQua;
    }
}
