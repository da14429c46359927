namespace GalbeLix.Core.Document;

/// <summary>Thuộc tính tóm tắt của bản vẽ (DWGPROPS).</summary>
public sealed class DrawingProperties
{
    public string Title { get; set; } = "";
    public string Subject { get; set; } = "";
    public string Author { get; set; } = "";
    public string Keywords { get; set; } = "";
    public string Comments { get; set; } = "";

    public DrawingProperties Clone() => (DrawingProperties)MemberwiseClone();

    /// <summary>Chép mọi trường từ <paramref name="other"/> vào chính đối tượng này.</summary>
    public void CopyFrom(DrawingProperties other)
    {
        Title = other.Title; Subject = other.Subject; Author = other.Author;
        Keywords = other.Keywords; Comments = other.Comments;
    }

    public bool ValuesEqual(DrawingProperties other) =>
        Title == other.Title && Subject == other.Subject && Author == other.Author
        && Keywords == other.Keywords && Comments == other.Comments;
}
