namespace GalbeLix.Aec.Commands;

/// <summary>Loại dòng chú giải MEP.</summary>
public enum LoaiDongChuGiai
{
    KyHieu,
    TuyenDay,
    TuyenOng,
}
