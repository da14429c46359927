using static GalbeLix.Tests.Commands.LenhPhien;

namespace GalbeLix.Tests.Commands;

/// <summary>SAVEAS và EXPORT chuyển đường dẫn đã chuẩn hoá tới bộ lưu / bộ xuất mà App nối vào.</summary>
public class FileCommandTests
{
    [Fact]
    public void SaveAsAndExportRouteThePathByExtension()
    {
        var s = new LenhPhien()
            .Run("SAVEAS", "\"C:/du an/nha\"")
            .Run("SAVEAS", "nha.dxf")
            .Run("EXPORT", "mat bang.pdf")
            .Run("EXPORT", "mat bang.svg")
            .Run("DXFOUT", "ban ve")
            .Run("EXPORT", "nha.txt");
        Assert.Equal(new[] { ("save", "C:/du an/nha.zalletia.json"), ("dxf", "nha.dxf"), ("pdf", "mat bang.pdf"),
            ("svg", "mat bang.svg"), ("dxf", "ban ve.dxf") }, s.Ghi);
        Assert.Equal("C:/du an/nha.zalletia.json", s.Doc.FilePath);
        Assert.Contains(s.Log, m => m.StartsWith("EXPORT: không hỗ trợ đuôi '.txt'"));
    }
}
