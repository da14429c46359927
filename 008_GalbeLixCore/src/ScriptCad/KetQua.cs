namespace GalbeLix.Core.ScriptCad;

/// <summary>Kết quả một phép của <see cref="HamKichBan"/> không mang giá trị: xong, hoặc hỏng kèm lời mô tả.</summary>
public readonly record struct KetQua(bool ThanhCong, string Loi)
{
    public static KetQua Xong() => new(true, "");

    public static KetQua Hong(string loi) => new(false, loi);
}

/// <summary>Kết quả một phép của <see cref="HamKichBan"/>: giá trị khi xong, lời mô tả khi hỏng.</summary>
public readonly record struct KetQua<T>(bool ThanhCong, T GiaTri, string Loi)
{
    public static KetQua<T> Xong(T giaTri) => new(true, giaTri, "");

    public static KetQua<T> Hong(string loi) => new(false, default!, loi);

    /// <summary>Bỏ giá trị, giữ xong/hỏng và lời mô tả.</summary>
    public KetQua BoGiaTri() => new(ThanhCong, Loi);
}
