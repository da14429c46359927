namespace GalbeLix.Core.Script;

/// <summary>Kết quả chạy một kịch bản — hoặc kèm giá trị cuối, hoặc kèm một lỗi, không bao giờ cả hai.</summary>
public sealed class KetQuaChay
{
    /// <summary>
    /// Only built through Xong and Hong, which keeps a value and an error from appearing together.
    /// </summary>
    private KetQuaChay(GiaTri giaTri, LoiKichBan? loi, IReadOnlyList<string> dongRa, long soBuoc)
    {
        GiaTri = giaTri;
        Loi = loi;
        DongRa = dongRa;
        SoBuocDaDung = soBuoc;
    }

    public bool ThanhCong => Loi is null;

    /// <summary>Giá trị cuối cùng; rỗng khi hỏng hoặc khi kịch bản không có biểu thức nào.</summary>
    public GiaTri GiaTri { get; }

    /// <summary>Chỉ có khi <see cref="ThanhCong"/> là sai.</summary>
    public LoiKichBan? Loi { get; }

    /// <summary>Các mẩu đã «ghi» — lời cho người đọc, không phải giá trị điều khiển.</summary>
    public IReadOnlyList<string> DongRa { get; }

    /// <summary>
    /// Steps counted by the evaluator in this run, reported on failure too.
    /// </summary>
    public long SoBuocDaDung { get; }

    /// <summary>Giá trị dưới dạng chuỗi thô.</summary>
    public string GiaTriChu => GiaTri.ChuoiVietRa(GiaTri);

    internal static KetQuaChay Xong(GiaTri gt, IReadOnlyList<string> dongRa, long soBuoc)
        => new(gt, null, dongRa, soBuoc);

    /// <summary>
    /// A failed run keeps the partial output and step count gathered before the error.
    /// </summary>
    internal static KetQuaChay Hong(LoiKichBan loi, IReadOnlyList<string> dongRa, long soBuoc)
        => new(GiaTri.Rong, loi, dongRa, soBuoc);
}
