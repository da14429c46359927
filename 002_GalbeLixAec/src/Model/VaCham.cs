using System;
using System.Collections.Generic;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Model;

/// <summary>
/// Va chạm hình học giữa 2 cấu kiện theo một mục — <c>(mục, A, B, vị trí, chồng lấn)</c>.
/// </summary>
/// <param name="Muc">Mục va chạm.</param>
/// <param name="AId">Cấu kiện A.</param>
/// <param name="BId">Cấu kiện B.</param>
/// <param name="A">Tên A — để dựng nhãn lỗi.</param>
/// <param name="B">Tên B.</param>
/// <param name="Diem">Vị trí điểm va chạm/chồng tại mặt bằng.</param>
/// <param name="ChongLanMm">Bao nhiêu chồng nhau tại điểm đó — đơn vị phụ thuộc vào <see cref="Muc"/>.</param>
/// <param name="HoMatBangMm">Phần <b>hở mặt bằng</b> còn lại — cũng theo đơn vị của <see cref="Muc"/>.</param>
/// <param name="TheoQuyUocNgam">Có dùng quy ước ngầm.</param>
/// <param name="MoTa">Diễn giải để hợp nhất phiếu kiểm.</param>
public readonly record struct VaCham(
    MucVaCham Muc, Guid AId, Guid BId, string A, string B, Vec2 Diem, double ChongLanMm,
    double HoMatBangMm, bool TheoQuyUocNgam, string MoTa);

/// <summary>
/// Một cấu kiện không bóc được diện tích chồng — nêu tên và lý do, không bỏ qua.
/// </summary>
public readonly record struct ChuaDoDuoc(Guid Id, string Ten, string LyDo)
{
    /// <summary>Một dòng hiển thị — gọn để dính vào phiếu.</summary>
    public string Dong => Ten + ": " + LyDo;
}

/// <summary>
/// Đầu ra của thẩm định va chạm — trả <em>phát hiện</em>, không trả kết luận pass/fail.
/// </summary>
public sealed class KetQuaVaCham
{
    /// <summary>
    /// Only code in this assembly can build a result. The counts are taken as given and are not
    /// checked against the lists.
    /// </summary>
    internal KetQuaVaCham(IReadOnlyList<VaCham> vaChams, IReadOnlyList<ChuaDoDuoc> chuaDo,
        int soTuyenDaDo, int soDamDaDo, int soCapDaSo)
    {
        // The lists are stored by reference and not copied here, so the builder must not change
        // them afterwards or readers will see the result change.
        VaChams = vaChams;
        // KetLuanDayDu reads this list's Count, so it must not be null. An empty list is what
        // marks the result complete.
        ChuaDo = chuaDo;
        SoTuyenDaDo = soTuyenDaDo;
        SoDamDaDo = soDamDaDo;
        SoCapDaSo = soCapDaSo;
    }

    /// <summary>Các va chạm tìm được.</summary>
    public IReadOnlyList<VaCham> VaChams { get; }

    /// <summary>
    /// Các cấu kiện không bóc được diện tích chồng, cùng lý do.
    /// </summary>
    public IReadOnlyList<ChuaDoDuoc> ChuaDo { get; }

    /// <summary>Số tuyến đã bóc được.</summary>
    public int SoTuyenDaDo { get; }

    /// <summary>Số dầm đã bóc được.</summary>
    public int SoDamDaDo { get; }

    /// <summary>Số cặp đã so.</summary>
    public int SoCapDaSo { get; }

    /// <summary>Mọi cấu kiện đều bóc được.</summary>
    public bool KetLuanDayDu => ChuaDo.Count == 0;
}
