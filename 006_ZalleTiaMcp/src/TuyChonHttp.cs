namespace ZalleTia.Mcp;

/// <summary>Tuỳ chọn của cầu HTTP, đọc từ cờ dòng lệnh (<see cref="CheDoHttp.PhanTich"/>).</summary>
public sealed class TuyChonHttp
{
    /// <summary>Cổng nghe trên máy; mặc định 5320.</summary>
    public int Cong { get; set; } = 5320;

    /// <summary>Origin trình duyệt được nhận thêm ngoài loopback (<c>--allow-origin</c>).</summary>
    public List<string> OriginChoPhep { get; } = new();

    /// <summary>Tên host (header Host, không cổng) được nhận thêm ngoài loopback (<c>--allow-host</c>).</summary>
    public List<string> HostChoPhep { get; } = new();

    /// <summary>Địa chỉ công khai (<c>--public-url</c>); khác null thì bật OAuth.</summary>
    public Uri? DiaChiCongKhai { get; set; }

    /// <summary>Nghe mọi địa chỉ mạng thay vì chỉ loopback; mặc định tắt.</summary>
    public bool NgheMoiDiaChi { get; set; }

    /// <summary>Số yêu cầu MCP xử lý đồng thời; quá thì 503.</summary>
    public int KetNoiToiDa { get; set; } = 16;

    /// <summary>Trần thân một POST, byte; mặc định 1,000,000.</summary>
    public int ThanToiDa { get; set; } = 1_000_000;
}
