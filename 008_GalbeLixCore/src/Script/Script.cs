namespace GalbeLix.Core.Script;


// ============================================================================
// Kịch bản HayBanVe - phần nền
//
// Các khối phục vụ mọi phần sau, để ở đây một lần cho dễ thấy:
//   HanMuc        - hạn mức thực thi
//   ViTri         - dòng/cột (tọa độ hiển thị, 1-cơ-sở; 0 = không rõ)
//   LoiKichBan    - lỗi gắn ViTri, để hiện cho người viết
//   MoiTruong     - phạm vi biến
// ============================================================================

/// <summary>
/// Hạn mức thực thi - chống kịch bản vòng vô hạn treo ứng dụng.
/// </summary>
public sealed class HanMuc
{
    /// <summary>Số bước (biểu thức) tối đa một lần chạy.</summary>
    public long SoBuocToiDa { get; init; } = 1_000_000;

    /// <summary>Độ sâu gọi hàm tối đa (hàm đệ quy).</summary>
    public int DoSauToiDa { get; init; } = 500;

    /// <summary>Số mảnh vẽ tối đa một lần chạy.</summary>
    public int SoDongRaToiDa { get; init; } = 10_000;

    public static HanMuc MacDinh { get; } = new();
}

/// <summary>Dòng/cột trong kịch bản. 1-cơ-sở.</summary>
public readonly record struct ViTri(int Dong, int Cot)
{
    /// <summary>Không rõ vị trí.</summary>
    public static readonly ViTri KhongRo = new(0, 0);

    /// <summary>
    /// Only the line decides whether the position is known, so a column of 0 still prints when the
    /// line is positive.
    /// </summary>
    public bool CoBiet => Dong > 0;

    public override string ToString() => CoBiet ? $"dòng {Dong}, cột {Cot}" : "không rõ vị trí";
}

/// <summary>
/// Lỗi của kịch bản, gắn vị trí để hiện cho người viết.
///
/// Cố ý là record, không exception: lỗi có thể được gom thành danh sách
/// để người viết xem 1 lần.
/// </summary>
public sealed record LoiKichBan(LoaiLoi Loai, string ThongDiep, ViTri Vi)
{
    public string MoTa => Vi.CoBiet
        ? $"{TieuDe(Loai)} ({Vi}): {ThongDiep}"
        : $"{TieuDe(Loai)}: {ThongDiep}";

    /// <summary>
    /// Unlisted kinds fall through to the internal-error title.
    /// </summary>
    public static string TieuDe(LoaiLoi loai) => loai switch
    {
        LoaiLoi.CuPhap         => "Lỗi cú pháp",
        LoaiLoi.TenChuaBiet    => "Lỗi tên",
        LoaiLoi.KhongGoiDuoc   => "Lỗi gọi hàm",
        LoaiLoi.SaiSoThamSo    => "Lỗi số tham số",
        LoaiLoi.SaiKieu        => "Lỗi kiểu",
        LoaiLoi.ChiaCho0       => "Lỗi phép tính",
        LoaiLoi.TranSo         => "Lỗi phép tính",
        LoaiLoi.NgoaiKhoang    => "Lỗi ngoài khoảng",
        LoaiLoi.VuotHanMuc     => "Vượt hạn mức",
        LoaiLoi.DungCoBao      => "Kịch bản dừng",
        _                      => "Lỗi nội bộ"
    };

    public override string ToString() => MoTa;
}

/// <summary>Ném để hủy cả lần chạy.</summary>
internal sealed class LoiKichBanException : Exception
{
    public LoiKichBan Loi { get; }

    public LoiKichBanException(LoaiLoi loai, string thongDiep, ViTri vi)
        : base(new LoiKichBan(loai, thongDiep, vi).MoTa)
    {
        // The message passed to base is built from an equal record, so Message matches Loi.MoTa.
        Loi = new LoiKichBan(loai, thongDiep, vi);
    }
}

/// <summary>
/// Phạm vi biến cục bộ. Phạm vi con nhìn thấy phạm vi cha.
/// </summary>
public sealed class MoiTruong
{
    /// <summary>
    /// Ordinal comparison makes variable names case-sensitive and culture-independent.
    /// </summary>
    private readonly Dictionary<string, GiaTri> _o = new(StringComparer.Ordinal);

    public MoiTruong(MoiTruong cha = null) { Cha = cha; }

    public MoiTruong Cha { get; }

    /// <summary>Tìm trong cả chuỗi phạm vi cha.</summary>
    public bool ThuTim(string ten, out GiaTri gt)
    {
        for (var o = this; o != null; o = o.Cha)
        {
            // The innermost scope is searched first, so a child's variable shadows a parent's
            // variable of the same name.
            if (o._o.TryGetValue(ten, out gt)) return true;
        }
        gt = GiaTri.Rong;
        return false;
    }

    /// <summary>Khai báo/ghi ở ĐÚNG phạm vi này (biến cục bộ).</summary>
    public void DatTaiDay(string ten, GiaTri gt) { _o[ten] = gt; }

    /// <summary>
    /// Ghi giá trị cho tên ĐÃ CÓ ở đâu đó trong chuỗi phạm vi (gán không khai báo).
    /// False nếu chưa có.
    /// </summary>
    public bool ThuSuaChoCu(string ten, GiaTri gt)
    {
        for (var o = this; o != null; o = o.Cha)
        {
            // Writes into the nearest scope that already holds the name, so assigning inside a
            // child scope updates the parent's variable. It never creates a new entry.
            if (o._o.ContainsKey(ten)) { o._o[ten] = gt; return true; }
        }
        return false;
    }

    /// <summary>
    /// Kiểm tra tên có đúng ở phạm vi NÀY, không tìm phạm vi cha.
    /// </summary>
    public bool CoTaiDay(string ten) => _o.ContainsKey(ten);

    /// <summary>
    /// This is a live view of the keys, so later declarations appear in it.
    /// </summary>
    public IReadOnlyCollection<string> TenTaiDay => _o.Keys;

    /// <summary>
    /// Duyệt tên ở cả chuỗi phạm vi cha.
    /// </summary>
    public IEnumerable<string> TenNhinThay()
    {
        for (var o = this; o != null; o = o.Cha)
        {
            // A name shadowed in a child scope is yielded once per scope that holds it, innermost
            // first, so callers may see duplicates.
            foreach (var t in o._o.Keys) yield return t;
        }
    }
}
