/*
 * Checks plot output in PDF and SVG. Chu builds a minimal document holding one 4000 mm line and,
 * when given non-empty content, one text entity. Each test writes into a TempDir and then searches
 * the raw file. PDFs are read as Latin-1 so that markers such as /Font and /Count can be found as
 * plain text, and SVG is read as text. The tests cover the active-level PDF, one page per named
 * layout, SVG text and lines, and multi-frame printing to a single PDF or to one PDF per page.
 */
using System.Text;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.IO.Pdf;

namespace GalbeLix.Tests.IO;

public class PlotTests
{
    /// <summary>
    /// Latin-1 maps every byte to exactly one char, so compressed binary streams decode without
    /// error. The ASCII markers stay searchable, where UTF-8 would replace invalid byte sequences.
    /// </summary>
    private static string Latin1(string tep) => Encoding.Latin1.GetString(File.ReadAllBytes(tep));

    private static ProjectDocument Chu(string noiDung)
    {
        var doc = ProjectDocument.CreateDefault();
        doc.AddEntity(new CadLine { Start = new Vec2(0, 0), End = new Vec2(4000, 0) });
        // An empty string adds no text entity. The layout test uses this so that any /Font it
        // finds cannot come from drawing text.
        if (noiDung.Length > 0)
            doc.AddEntity(new CadText { Content = noiDung, Position = new Vec2(0, 500), Height = 250 });
        return doc;
    }

    [Fact]
    public void LevelPdfCarriesItsText()
    {
        using var tam = new TempDir();
        PdfPlotService.ExportActiveLevelPdf(Chu("MAT BANG"), tam.File("mat-bang.pdf"), 500);

        string pdf = Latin1(tam.File("mat-bang.pdf"));
        Assert.StartsWith("%PDF", pdf);
        // Chữ (tiêu đề, khung tên, chữ của tầng) vào PDF thì tệp nhúng phông chữ.
        Assert.Contains("/Font", pdf);
    }

    [Fact]
    public void LayoutsPdfHasOnePagePerLayout()
    {
        using var tam = new TempDir();
        var doc = Chu("");
        Assert.True(NamedLayoutLibrary.Create(doc, "Tờ thêm"));
        // The model layout is excluded, because only the remaining named layouts become pages. The
        // expected page count therefore follows whatever layouts the default document already has,
        // plus "Tờ thêm".
        int soTo = doc.NamedLayouts.Keys.Count(k => !NamedLayoutLibrary.IsModelLayout(k));

        int trang = PdfPlotService.ExportLayoutsPdf(doc, tam.File("to.pdf"));

        Assert.Equal(soTo, trang);
        string pdf = Latin1(tam.File("to.pdf"));
        // The page tree's /Count must equal the number of sheets, which cross-checks the returned
        // page count against the file itself.
        Assert.Contains($"/Count {soTo}", pdf);
        // Mỗi tờ có dòng tên tờ ở chân trang.
        Assert.Contains("/Font", pdf);
    }

    [Fact]
    public void SvgPlotWritesTextAndGeometry()
    {
        using var tam = new TempDir();
        string tep = tam.File("mat-bang.svg");

        PlotService.ExportActiveLevelSvg(Chu("Phòng ngủ"), tep, 500);

        string svg = File.ReadAllText(tep);
        Assert.Contains("<svg", svg);
        Assert.Contains("<line", svg);
        Assert.Matches("<text [^>]*>Phòng ngủ</text>", svg);
    }

    [Fact]
    public void MultiSheetPrintToOnePdfAndOnePdfPerSheet()
    {
        using var tam = new TempDir();
        var doc = Chu("KHUNG");
        KhungIn[] khung =
        [
            new(new Vec2(1000, 0), 2000, 1400, 0, "khung", "01", 0, Guid.NewGuid()),
            new(new Vec2(3000, 0), 2000, 1400, 0, "khung", "02", 1, Guid.NewGuid()),
        ];
        var tc = new TuyChonInNhieuKhung { KhoGiay = "A3" };
        // LapCacTrang turns the two frames and the options into a page list, and both export calls
        // below reuse that same list.
        var trangs = InNhieuKhungService.LapCacTrang(khung, tc);

        int soTrang = InNhieuKhungService.XuatPdfMotTep(doc, trangs, tam.File("tat-ca.pdf"), tc);
        // The tung-to path is passed as a target for many files. The returned list holds one path
        // per page, and each one must start with the %PDF header.
        var tep = InNhieuKhungService.XuatPdfMoiTrangMotTep(doc, trangs, tam.File("tung-to"), tc);

        Assert.Equal(2, soTrang);
        Assert.Contains("/Count 2", Latin1(tam.File("tat-ca.pdf")));
        Assert.Equal(2, tep.Count);
        Assert.All(tep, t => Assert.StartsWith("%PDF", Latin1(t)));
    }
}
