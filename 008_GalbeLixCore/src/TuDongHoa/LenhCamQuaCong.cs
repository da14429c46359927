namespace GalbeLix.Core.TuDongHoa;

/// <summary>
/// Lệnh run_commands không chạy qua cổng: thẻ duyệt chỉ cho khách thấy các dòng lệnh, không thấy
/// tệp nào bị mở, ghi hay mã nào bị nạp, nên các lệnh đó bị chặn trước khi hỏi khách.
/// </summary>
public static class LenhCamQuaCong
{
    private const string MoDong = "mở, đóng hoặc bỏ bản vẽ đang mở";
    private const string GhiTep = "ghi tệp ra đĩa";
    private const string DocTep = "đọc tệp từ đĩa vào bản vẽ";
    private const string ChayMa = "nạp hoặc chạy mã, kịch bản từ tệp";

    private static readonly Dictionary<string, string> Bang = new(StringComparer.OrdinalIgnoreCase)
    {
        ["OPEN"] = MoDong, ["FULLOPEN"] = MoDong, ["OPENPARTIAL"] = MoDong, ["XOPEN"] = MoDong, ["ONLINEOPEN"] = MoDong,
        ["RECOVER"] = MoDong, ["NEW"] = MoDong, ["QNEW"] = MoDong, ["CLOSE"] = MoDong, ["CLOSEALL"] = MoDong,
        ["QSAVE"] = GhiTep, ["SAVEAS"] = GhiTep, ["SAVEALL"] = GhiTep, ["BSAVE"] = GhiTep, ["BSAVEAS"] = GhiTep,
        ["WBLOCK"] = GhiTep, ["EXPORT"] = GhiTep, ["EXPORTLAYOUT"] = GhiTep, ["DXFOUT"] = GhiTep, ["IFCOUT"] = GhiTep,
        ["ATTEXT"] = GhiTep, ["ATTOUT"] = GhiTep, ["TABLEXPORT"] = GhiTep, ["PLOT"] = GhiTep, ["PUBLISH"] = GhiTep,
        ["IMPORT"] = DocTep, ["DXFIN"] = DocTep, ["XATTACH"] = DocTep, ["ATTACH"] = DocTep, ["IMAGEATTACH"] = DocTep,
        ["XREF"] = DocTep,
        ["SCRIPT"] = ChayMa, ["RSCRIPT"] = ChayMa, ["APPLOAD"] = ChayMa, ["NETLOAD"] = ChayMa, ["VBARUN"] = ChayMa,
        ["ACTPLAY"] = ChayMa, ["MENULOAD"] = ChayMa, ["CUILOAD"] = ChayMa,
    };

    /// <summary>Tên lệnh (đã quy về tên hệ thống) có bị chặn không, và vì sao.</summary>
    public static bool BiCam(string ten, out string lyDo) => Bang.TryGetValue(ten, out lyDo!);

    /// <summary>Chữ đầu của một dòng như dòng lệnh đọc nó: bỏ dấu ' của lệnh trong suốt, cắt ở khoảng trắng đầu tiên.</summary>
    public static string TachTenLenh(string dong)
    {
        var s = dong.Trim().TrimStart('\'').TrimStart();
        var sp = s.IndexOf(' ');
        return sp >= 0 ? s[..sp] : s;
    }

    /// <summary>Phần sau chữ đầu của dòng ("MULTIPLE LINE" → "LINE"); rỗng nếu không có.</summary>
    public static string TachDoiSo(string dong)
    {
        var s = dong.Trim();
        var sp = s.IndexOf(' ');
        return sp >= 0 ? s[(sp + 1)..].Trim() : "";
    }
}
