/*
 * Carries the outcome of one run as read-only values set once through the internal constructor, so
 * only code inside this assembly can create one.
 */
namespace GalbeLix.Core.ScriptBind;

using GalbeLix.Core.Script;

/// <summary>Kết quả chạy chương trình thử AD — không ném ngoại lệ.</summary>
public sealed class KetQuaChayKichBan
{
    /// <summary>
    /// Stores each argument straight into its property with no checks, so a null string or list is
    /// kept as null.
    /// </summary>
    internal KetQuaChayKichBan(
        bool thanhCong,
        string loi,
        LoaiLoi? loai,
        IReadOnlyList<string> dongRa,
        string giaTriChu,
        long soBuoc,
        bool daHoanTac)
    {
        ThanhCong = thanhCong;
        Loi = loi;
        Loai = loai;
        DongRa = dongRa;
        GiaTriChu = giaTriChu;
        SoBuocDaDung = soBuoc;
        DaHoanTac = daHoanTac;
    }

    public bool ThanhCong { get; }
    public string Loi { get; }
    public LoaiLoi? Loai { get; }
    public IReadOnlyList<string> DongRa { get; }
    public string GiaTriChu { get; }
    /// <summary>
    /// Filled from the soBuoc parameter.
    /// </summary>
    public long SoBuocDaDung { get; }
    public bool DaHoanTac { get; }
}
