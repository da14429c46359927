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
}
