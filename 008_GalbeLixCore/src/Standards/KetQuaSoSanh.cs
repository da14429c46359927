using GalbeLix.Core.Entities;

namespace GalbeLix.Core.Standards;

/// <summary>Kết quả <see cref="SoSanhHinhHoc.So"/>: thực thể chỉ ở mỗi bên, số chung, nhóm của từng thực thể bản này và các chỗ khác.</summary>
public sealed class KetQuaSoSanh
{
    /// <summary>Nhóm của mỗi thực thể bản đang mở (so theo tham chiếu).</summary>
    public Dictionary<Entity, NhomSoSanh> NhomCua { get; } = new(ReferenceEqualityComparer.Instance);
    public List<Entity> ChiBanNay { get; } = new();
    public List<Entity> ChiBanKia { get; } = new();
    /// <summary>Thực thể chỉ ở bản kia, đã phá khối để lấy hộp bao không cần bản kia.</summary>
    public List<Entity> HinhChiBanKia { get; } = new();
    public List<ChoKhac> ChoKhac { get; } = new();
    public int SoChung { get; set; }
    public int SoMangToBoQua { get; set; }
    /// <summary>Lề (đơn vị bản vẽ) đã nở quanh mỗi hộp khi gom cụm.</summary>
    public double LeMay { get; set; }

    public int SoKhac => ChiBanNay.Count + ChiBanKia.Count;
}
