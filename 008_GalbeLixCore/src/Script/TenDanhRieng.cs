namespace GalbeLix.Core.Script;

/// <summary>Các tên Salsa giữ sẵn.</summary>
public static class TenDanhRieng
{
    /// <summary>
    /// These spellings match the display text of LuanLy values in ChuoiVietRa.
    /// </summary>
    public const string Dung = "đúng";
    public const string Sai = "sai";
    public const string Rong = "rỗng";

    /// <summary>Đúng khi tên là một trong ba tên giữ riêng.</summary>
    public static bool LaDanhRieng(string ten) => ten == Dung || ten == Sai || ten == Rong;
}
