using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Sheets;

/// <summary>
/// Ghi chú Markup hiện trường trên bản in — nhúng trong tờ (<c>DrawingSheet.MarkupNotes</c>).
/// </summary>
public sealed class MarkupNote
{
    /// <summary>Id ổn định — để sửa/xoá đúng ghi chú.</summary>
    public Guid Id { get; set; }

    /// <summary>
    /// SameContent compares each coordinate with a 1e-9 tolerance, and Text and Author are compared
    /// ordinally, so they are case-sensitive.
    /// </summary>
    public Vec2 Position { get; set; }
    public string Text { get; set; } = "";

    /// <summary>Người ghi chú.</summary>
    public string Author { get; set; } = "";

    /// <summary>Ngày ghi (<c>null</c> nếu không có).</summary>
    public DateOnly? Date { get; set; } = null;

    /// <summary>Trạng thái xử lý ghi chú.</summary>
    public MarkupStatus Status { get; set; } = MarkupStatus.Moi;

    /// <summary>Bản sao.</summary>
    public MarkupNote Copy() => new()
    {
        Id = Id, Position = Position, Text = Text, Author = Author, Date = Date, Status = Status,
    };

    /// <summary>Cùng Id và cùng nội dung với <paramref name="other"/>.</summary>
    public bool SameContent(MarkupNote? other)
        => other is not null && Id == other.Id && Math.Abs(Position.X - other.Position.X) < 1e-9
           && Math.Abs(Position.Y - other.Position.Y) < 1e-9
           && string.Equals(Text, other.Text, StringComparison.Ordinal)
           && string.Equals(Author, other.Author, StringComparison.Ordinal)
           && Date == other.Date
           && Status == other.Status;

    /// <summary>Nhãn trạng thái hiển thị.</summary>
    public static string StatusLabel(MarkupStatus status) => status switch
    {
        MarkupStatus.DaSua => "đã sửa",
        MarkupStatus.BoQua => "bỏ qua",
        _ => "mới",
    };

    /// <summary>Đọc trạng thái từ chữ; <c>false</c> nếu không nhận ra.</summary>
    public static bool TryParseStatus(string? raw, out MarkupStatus status)
    {
        // status is Moi even when parsing fails, so callers must check the return value.
        status = MarkupStatus.Moi;
        // Null is read as empty and fails. Matching ignores case and surrounding spaces, so "mới"
        // and " s " are accepted.
        switch ((raw ?? "").Trim().ToUpperInvariant())
        {
            case "MOI" or "MỚI" or "M": status = MarkupStatus.Moi; return true;
            case "DASUA" or "ĐÃ SỬA" or "DA SUA" or "S": status = MarkupStatus.DaSua; return true;
            case "BOQUA" or "BỎ QUA" or "BO QUA" or "B": status = MarkupStatus.BoQua; return true;
            default: return false;
        }
    }
}
