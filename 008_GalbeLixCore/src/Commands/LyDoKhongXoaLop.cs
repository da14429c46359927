namespace GalbeLix.Core.Commands;

/// <summary>Lý do không xoá được một lớp trong bảng lớp (Khong = xoá được).</summary>
public enum LyDoKhongXoaLop
{
    Khong,
    DuocBaoVe,
    DangHienHanh,
    ConDoiTuong,
    DangKhoa,
    LopThamChieu,
}
