namespace GalbeLix.Aec.Model;

using System.Collections.Generic;

/// <summary>Loại vi phạm của tủ: vượt aptomat thì không cắt, dây mảnh hơn aptomat thì cháy trước.</summary>
public enum PanelFindingKind
{
    /// <summary>Lộ chưa đấu thiết bị nào — tính 0 W cho nó.</summary>
    ChuaCoDiemTai,
    /// <summary>Aptomat nhỏ hơn dòng tính toán: cắt ngay khi tải chạy đủ.</summary>
    AptomatMenhHonTai,
    /// <summary>Tiết diện chịu <b>dưới</b> aptomat: dây cháy trước khi aptomat kịp nhảy.</summary>
    DayMenhHonAptomat,
    /// <summary>Dòng tính toán của lộ vượt cấp aptomat lớn nhất của thang.</summary>
    VuotThangAptomat,
    /// <summary>Dòng tính toán của tủ vượt aptomat tổng.</summary>
    VuotThang,
}

/// <summary>Một vi phạm của tủ: loại, lộ liên quan và lời nói rõ nguyên nhân và cách sửa.</summary>
public readonly record struct PanelFinding(PanelFindingKind Loai, string SoHieu, string MoTa);

/// <summary>
/// Kiểm tra một <see cref="PanelBoard"/> đã tính có an toàn không.
/// </summary>
/// <remarks>
/// Quy tắc: <br/>
/// &#8211; Lộ chưa có tải được báo và bỏ qua các kiểm tra khác. <br/>
/// &#8211; Dòng tính toán vượt cấp lớn nhất của thang tiêu chuẩn (63 A) → lỗi. <br/>
/// &#8211; Aptomat <b>nhỏ hơn</b> dòng tính toán → lỗi: cắt ngay khi tải chạy. <br/>
/// &#8211; Tiết diện chịu dưới aptomat → lỗi: dây cháy trước khi aptomat nhảy. <br/>
/// &#8211; Aptomat tổng nhỏ hơn dòng tính toán của tủ → lỗi.
/// </remarks>
public static class PanelAudit
{
    /// <summary>Danh sách vi phạm theo thứ tự lộ; vi phạm của cả tủ đứng cuối.</summary>
    public static IReadOnlyList<PanelFinding> Check(PanelBoard tu)
    {
        var list = new List<PanelFinding>();
        foreach (var lo in tu.Lo)
        {
            // A blank number falls back to the load name so the finding still names the circuit.
            var so = string.IsNullOrWhiteSpace(lo.SoHieu) ? lo.TenPhuTai : lo.SoHieu;

            // The continue means an empty circuit reports only this finding.
            if (lo.ChuaCoDiemTai)
            { list.Add(new PanelFinding(PanelFindingKind.ChuaCoDiemTai, so, $"{so}: lộ chưa đấu thiết bị nào — bảng đang tính 0 W cho nó.")); continue; }
            // Over the ladder the suggested breaker is null, so the checks below run only if a
            // breaker is locked.
            if (lo.VuotThangAptomat)
                list.Add(new PanelFinding(PanelFindingKind.VuotThangAptomat, so, $"{so}: dòng tính toán {So(lo.DongTinhToanA)} A vượt cấp aptomat lớn nhất {So(ThangThietBiDien.AptomatA[^1])} A — tách bớt lộ hoặc tra bảng riêng."));

            if (lo.AptomatA is { } ap)
            {
                // The 1e-9 slack keeps a breaker exactly equal to the current from being reported.
                if (ap < lo.DongTinhToanA - 1e-9)
                    list.Add(new PanelFinding(PanelFindingKind.AptomatMenhHonTai, so, $"{so}: aptomat {So(ap)} A nhỏ hơn dòng tính toán {So(lo.DongTinhToanA)} A — cắt ngay khi tải chạy đủ."));
                // Skipped when the section is null or not a ladder value.
                if (ThangThietBiDien.DongChoPhepCuaTietDien(lo.TietDienMm2) is { } i2 && i2 < ap - 1e-9)
                    list.Add(new PanelFinding(PanelFindingKind.DayMenhHonAptomat, so, $"{so}: dây {So(lo.TietDienMm2)} mm² chịu {So(i2)} A, nhỏ hơn aptomat {So(ap)} A — dây cháy trước khi aptomat kịp nhảy."));
            }
        }

        var ten = string.IsNullOrWhiteSpace(tu.Ten) ? "Tủ" : tu.Ten;
        // Skipped when no main breaker is locked or suggested, so a board above 63 A with nothing
        // locked gets no board finding.
        if (tu.AptomatTongA is { } tong && tong < tu.DongTinhToanA - 1e-9)
            list.Add(new PanelFinding(PanelFindingKind.VuotThang, ten, $"{ten}: tổng tải tính toán {So(tu.DongTinhToanA)} A vượt aptomat tổng {So(tong)} A."));
        return list;
    }

    /// <summary>
    /// Shares the table's number format so values in messages match the printed schedule.
    /// </summary>
    private static string So(double? v) => PanelScheduleTable.So(v);
}
