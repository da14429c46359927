namespace GalbeLix.Core.Text;

/// <summary>Kiểu đầu dòng danh sách trong MText: không, gạch đầu dòng, số, chữ thường, chữ hoa.</summary>
public enum MTextDanhSachKieu
{
    Khong,
    GachDau,
    So,
    ChuThuong,
    ChuHoa,

    SoEvrofen = So,
}
