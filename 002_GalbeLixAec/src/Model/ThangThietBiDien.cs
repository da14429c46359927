namespace GalbeLix.Aec.Model;

using System;
using System.Collections.Generic;

/// <summary>
/// Các thang <b>mốc chuẩn thương mại</b> mà kỹ sư tra bảng. Không tính cấp giữa: bảng tủ điện lấy mức
/// aptomat <b>lớn hơn gần nhất</b> so với dòng tính toán, vì dây phải chịu được dòng aptomat còn thiết bị
/// thì không được cháy trước khi aptomat nhảy.
/// </summary>
/// <remarks>
/// <para>
/// Tiết diện được chọn <b>theo mức aptomat</b>, không nhắm thẳng vào dòng tính toán: dây phải chịu được
/// dòng của aptomat bảo vệ nó.
/// </para>
/// <para>
/// Aptomat và tiết diện là hai thang tách nhau. Cặp được quyết định bởi dòng chịu tải của từng tiết diện
/// (1,5→15, 4→28, 10→50, 16→66 A), nên aptomat 63 A chỉ tới 16 mm².
/// </para>
/// </remarks>
public static class ThangThietBiDien
{
    /// <summary>Mốc aptomat tiêu chuẩn.</summary>
    public static IReadOnlyList<double> AptomatA { get; } =
        [6, 10, 16, 20, 25, 32, 40, 50, 63];

    /// <summary>Mốc tiết diện dây đồng PVC tương ứng với dải aptomat trên.</summary>
    public static IReadOnlyList<double> TietDienMm2 { get; } =
        [1.5, 2.5, 4.0, 6.0, 10.0, 16.0];

    /// <summary>Dòng chịu tải tương ứng từng tiết diện.</summary>
    public static IReadOnlyList<double> DongChoPhepA { get; } =
        [15.0, 21.0, 28.0, 36.0, 50.0, 66.0];

    /// <summary>Aptomat có dòng danh nghĩa lớn hơn gần nhất; <c>null</c> nếu vượt cấp lớn nhất.</summary>
    public static double? AptomatCapTren(double dongA)
    {
        // Zero or negative current gives no breaker, so an empty circuit shows no breaker and no
        // cross-section.
        if (dongA <= 0) return null;
        foreach (var a in AptomatA)
            if (a >= dongA - 1e-9) return a;
        return null;
    }

    /// <summary>Tiết diện dây ứng với một mốc aptomat, theo đúng cặp của bảng tủ điện.</summary>
    public static double? TietDienChoAptomat(double? aptomatA)
    {
        if (aptomatA is null || aptomatA <= 0) return null;
        for (var i = 0; i < TietDienMm2.Count; i++)
            if (DongChoPhepA[i] >= aptomatA.Value - 1e-9) return TietDienMm2[i];
        return null;
    }

    /// <summary>Tiết diện chuẩn lớn hơn gần nhất; <c>null</c> nếu vượt mốc lớn nhất.</summary>
    public static double? TietDienCapTren(double mm2)
    {
        if (mm2 <= 0) return null;
        foreach (var t in TietDienMm2)
            if (t >= mm2 - 1e-9) return t;
        return null;
    }

    /// <summary>Dòng chịu tải của đúng tiết diện <paramref name="mm2"/>, <c>null</c> nếu không ở mốc.</summary>
    public static double? DongChoPhepCuaTietDien(double? mm2)
    {
        if (mm2 is not { } v) return null;
        for (var i = 0; i < TietDienMm2.Count; i++)
            if (Math.Abs(TietDienMm2[i] - v) < 1e-9) return DongChoPhepA[i];
        return null;
    }
}
