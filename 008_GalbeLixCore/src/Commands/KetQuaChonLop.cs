namespace GalbeLix.Core.Commands;

/// <summary>Chọn một lớp trong danh sách lớp: đổi lớp hiện hành, chuyển đối tượng chọn sang lớp, không đổi, bị từ chối, hay không xử lý.</summary>
public enum KetQuaChonLop
{
    KhongDoi,
    DatLopHienHanh,
    ChuyenDoiTuong,
    TuChoi,
}
