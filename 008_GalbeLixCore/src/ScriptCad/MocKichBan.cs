using GalbeLix.Core.Commands;
using GalbeLix.Core.Document;

namespace GalbeLix.Core.ScriptCad;

/// <summary>
/// Móc vào ứng dụng mà kịch bản cần nhưng Core không tự có: mở/lưu tệp bản vẽ, bộ lệnh, bộ ghi PDF.
/// Ứng dụng đặt <see cref="MacDinh"/> lúc khởi động; thiếu móc nào thì phép tương ứng báo hỏng.
/// </summary>
public sealed class MocKichBan
{
    /// <summary>Móc dùng khi người gọi không đưa móc riêng.</summary>
    public static MocKichBan MacDinh { get; set; } = new();

    public Func<string, ProjectDocument>? MoTaiLieu { get; init; }

    public Action<ProjectDocument, string>? LuuTaiLieu { get; init; }

    /// <summary>Bộ lệnh cho «lenh»; null thì phiên tự dựng một bộ lệnh lõi.</summary>
    public CommandEngine? BoLenh { get; init; }

    /// <summary>Ghi các tờ của bản vẽ ra tệp PDF; trả số trang đã ghi.</summary>
    public Func<ProjectDocument, string, int>? GhiPdf { get; init; }
}
