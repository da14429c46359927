using GalbeLix.Aec.Entities;
using GalbeLix.Aec.Model;
using GalbeLix.Aec.Styles;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.ScriptCad;
using System;
using System.Linq;

namespace GalbeLix.Aec.Commands;

/// <summary>
/// Đăng ký hàm CAD <c>khoi-luong</c> vào <see cref="SoDangKyHamKichBan"/>: bóc khối lượng <b>một</b> bức
/// tường theo chỉ tiêu <c>:the-tich</c> (mặc định), <c>:dien-tich</c>, <c>:khoi-luong</c> hoặc <c>:tien</c>,
/// cộng qua mọi lớp của kiểu tường, đã trừ cửa mở.
/// </summary>
public static class HamKichBanAecBootstrap
{
    /// <summary>
    /// Default wall height in mm, passed to EffectiveHeightMm when the wall and level give no
    /// height of their own.
    /// </summary>
    private static double Height => 3000;

    public static void Register() => Register(AecCommandBootstrap.Styles);

    /// <param name="styles">
    /// Thư viện đang dùng, để tra kiểu tường theo tên và vật liệu của các lớp.
    /// </param>
    public static void Register(StyleLibrary styles)
    {
        SoDangKyHamKichBan.DangKy("khoi-luong", goi => BocKhoiLuong(goi, styles));
    }

    private static KetQua<GiaTriHamCad> BocKhoiLuong(LoiGoiHamCad goi, StyleLibrary styles)
    {
        // The first positional argument must refer to an object; anything else fails before the
        // drawing is searched.
        if (goi.TheoViTri.Count == 0 || goi.TheoViTri[0].Vat is not { } vatId)
            return KetQua<GiaTriHamCad>.Hong("«khoi-luong» cần một bức tường ở tham số thứ nhất.");

        Construct? nha = null;
        AecWall? tuong = null;
        // Searches every construct for the id and keeps the owning construct, because openings and
        // the level are taken from that construct.
        foreach (var n in goi.TaiLieu.Constructs)
        {
            foreach (var vat in n.Entities)
                if (vat.Id == vatId && vat is AecWall w) { nha = n; tuong = w; break; }
            if (tuong is not null) break;
        }
        if (tuong is null)
            return KetQua<GiaTriHamCad>.Hong("«khoi-luong» chỉ bóc được TƯỜNG; vật đưa vào không phải tường, hoặc đã bị xoá.");

        string? chiTieu = ChiTieu(goi);
        if (chiTieu is null)
            return KetQua<GiaTriHamCad>.Hong("«khoi-luong» nhận :the-tich, :dien-tich, :khoi-luong hoặc :tien.");

        var tang = goi.TaiLieu.Levels.FirstOrDefault(l => l.Id == nha!.LevelId);
        double cao = tuong.EffectiveHeightMm(tang, Height);
        var cuaMo = nha!.Entities.OfType<AecHostedOpening>().ToList();
        // Opening area is computed at the same height as the layers, so the deduction matches the
        // wall face.
        double dienTichLo = WallQuantityTakeoff.OpeningAreaM2(tuong, cuaMo, cao);
        // Style name lookup ignores case; if no style matches, kieu is null and is passed to
        // ForWall as is.
        var kieu = styles.Walls.FirstOrDefault(s => string.Equals(s.Name, tuong.StyleName, StringComparison.OrdinalIgnoreCase));
        var lop = WallQuantityTakeoff.ForWall(tuong, kieu, styles.Materials, cao, dienTichLo);

        double tong = 0;
        // Sums the chosen measure across all layers of the wall style; any measure not matched
        // falls back to volume.
        foreach (var l in lop)
            tong += chiTieu switch
            {
                ":dien-tich" => l.FaceAreaM2,
                ":khoi-luong" => l.MassKg,
                ":tien" => l.CostVnd,
                _ => l.VolumeM3,
            };
        return KetQua<GiaTriHamCad>.Xong(GiaTriHamCad.Cua(tong));
    }

    private static string? ChiTieu(LoiGoiHamCad goi)
    {
        var ho = new[] { ":the-tich", ":dien-tich", ":khoi-luong", ":tien" };
        // A named keyword comes before any positional one; when several are given, the first in
        // this list's order wins.
        foreach (var t in ho)
            if (goi.TuKhoa.ContainsKey(t)) return t;
        // Không có tham số tên: lấy từ khoá đầu tiên trong các tham số theo vị trí; không có thì :the-tich.
        for (int i = 1; i < goi.TheoViTri.Count; i++)
        {
            var chu = goi.TheoViTri[i].Chu?.Trim();
            if (string.IsNullOrEmpty(chu) || chu[0] != ':') continue;
            // Only the first positional item that starts with a colon is checked; an unknown
            // keyword returns null and the call fails.
            return Array.Exists(ho, t => StringComparer.Ordinal.Equals(t, chu)) ? chu : null;
        }
        return ":the-tich";
    }

}
