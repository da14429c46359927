namespace GalbeLix.Ui.Wpf;

/// <summary>Loại kích thước tạm của nhập động.</summary>
public enum LoaiKichThuocTam
{
    /// <summary>Đo chiều dài một đoạn, đường kích thước lệch song song.</summary>
    DoanDuoi,

    /// <summary>Đo góc bằng cung quanh một tâm, từ 0° theo chiều dương.</summary>
    GocXoay,
}
