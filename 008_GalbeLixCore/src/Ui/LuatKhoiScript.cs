namespace GalbeLix.Core.Ui;

/// <summary>
/// Luật chuyển trạng thái của khối script trợ lý: chỉ khối đang chờ duyệt mới chạy, bỏ
/// hoặc hết hạn (khi có khối mới) được, và mỗi khối chỉ chuyển đúng một lần.
/// </summary>
public static class LuatKhoiScript
{
    /// <summary>Thử áp <paramref name="thaoTac"/>; được thì đổi <paramref name="trangThai"/> và trả true.</summary>
    public static bool ThuChuyen(ref TrangThaiKhoiScript trangThai, ThaoTacKhoiScript thaoTac)
    {
        if (trangThai != TrangThaiKhoiScript.ChoDuyet) return false;
        trangThai = thaoTac switch
        {
            ThaoTacKhoiScript.Chay => TrangThaiKhoiScript.DaChay,
            ThaoTacKhoiScript.Bo => TrangThaiKhoiScript.DaBo,
            _ => TrangThaiKhoiScript.HetHan,
        };
        return true;
    }
}
