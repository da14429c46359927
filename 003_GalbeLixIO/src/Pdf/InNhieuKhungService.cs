using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using SkiaSharp;

namespace GalbeLix.IO.Pdf;

/// <summary>In từ khung chữ nhật do người dùng vẽ — mỗi khung là một trang in.</summary>
public static class InNhieuKhungService
{
    /// <summary>Lề nới quanh khung (mm giấy) cho khung nhìn của mỗi trang.</summary>
    public const double NoiOCatMm = 0.5;

    /// <summary>Lập mọi trang in của danh sách khung, theo đúng một tùy chọn dàn trang.</summary>
    public static IReadOnlyList<TrangKhung> LapCacTrang(IReadOnlyList<KhungIn> khung, TuyChonInNhieuKhung tc)
    {
        var cacTrang = new List<TrangKhung>(khung.Count);
        for (var i = 0; i < khung.Count; i++)
        {
            cacTrang.Add(LapTrang(i + 1, khung[i], tc));
        }

        return cacTrang;
    }

    /// <summary>Lập một trang: chọn khổ và chiều giấy, ghép khung nhìn hình khung, tính giấy ra.</summary>
    public static TrangKhung LapTrang(int soThuTu, KhungIn k, TuyChonInNhieuKhung tc)
    {
        // An unknown paper name falls back to A4, so a page always gets a paper size.
        if (!PlotPageGeometry.TryGetPaper(tc.KhoGiay, out var giay))
        {
            PlotPageGeometry.TryGetPaper("A4", out giay);
        }

        // In automatic orientation a square frame prints landscape, because the test is Rong >=
        // Cao.
        var ngang = tc.Huong switch
        {
            HuongGiayKhung.Ngang => true,
            HuongGiayKhung.Dung => false,
            _ => k.Rong >= k.Cao,
        };
        // bb and cc are the paper width and height after orientation; landscape swaps the paper's
        // own sides.
        var bb = ngang ? giay.HeightMm : giay.WidthMm;
        var cc = ngang ? giay.WidthMm : giay.HeightMm;

        bool tuVua;
        double mauSo;
        // A missing, zero or negative scale means fit to paper. mauSo is drawing units per paper
        // mm; for example, a 4200×2970 frame on 297×210 paper with 10 mm margins gives
        // max(4200/277, 2970/190) ≈ 15.63.
        if (tc.TiLe is null or <= 0)
        {
            // Max(…, 1) keeps the divisor positive when the margins use up the whole paper.
            var vungX = Math.Max(bb - 2 * giay.LeMm, 1);
            var vungY = Math.Max(cc - 2 * giay.LeMm, 1);
            mauSo = Math.Max(k.Rong / vungX, k.Cao / vungY);
            // A zero-size frame gives 0, and a bad paper entry can give NaN or infinity; both fall
            // back to scale 1.
            if (!double.IsFinite(mauSo) || mauSo <= 0)
            {
                mauSo = 1;
            }

            tuVua = true;
        }
        else
        {
            mauSo = tc.TiLe.Value;
            tuVua = false;
        }

        // padX and padY are the whole sheet measured in drawing units.
        var padX = bb * mauSo;
        var padY = cc * mauSo;
        double cachX;
        double cachY;
        if (tc.CanGiua)
        {
            // When the frame is larger than the sheet, these offsets go negative and the frame
            // overhangs evenly on both sides.
            cachX = (padX - k.Rong) / 2;
            cachY = (padY - k.Cao) / 2;
        }
        else
        {
            cachX = tc.LechXMm * mauSo;
            // The Y offset is measured down from the top of the sheet (padY), so the frame's top
            // edge sits LechYMm below it.
            cachY = padY - k.Cao - tc.LechYMm * mauSo;
        }

        return new TrangKhung(soThuTu, k, giay.Name, ngang, bb, cc, mauSo, tuVua, cachX, cachY);
    }

    /// <summary>Mở khung nhìn của một trang (nới <see cref="NoiOCatMm"/> quanh khung) lên sink
    /// và vẽ các thực thể vào đúng khung đó; khung xoay thì xoay quanh tâm khung trên trang.</summary>
    public static void DungTrang(IPlotSink sink, ProjectDocument doc, TrangKhung trang,
        DraftingSettings? settings = null, BoLocTheoKhung? loc = null)
    {
        var k = trang.Khung;
        // The 0.5 mm paper margin is converted to drawing units.
        var noi = NoiOCatMm * trang.MauSo;
        sink.BeginViewport(new Vec2(trang.PadX - noi, trang.PadY - noi), k.Rong + 2 * noi, k.Cao + 2 * noi,
            Vec2.Zero, 1, Vec2.Zero);
        var tam = new Vec2(trang.PadX + k.Rong / 2, trang.PadY + k.Cao / 2);
        var dichX = k.Tam.X - tam.X;
        var dichY = k.Tam.Y + tam.Y;
        var goc = k.GocDo;
        // A near-zero angle skips the rotating wrapper. Otherwise the drawing turns by -GocDo
        // about the frame centre so the frame prints upright.
        IPlotSink viSink = Math.Abs(goc) < 1e-9
            ? sink
            : new XoayTrangSink(sink, tam, -goc);
        // Without a filter, every entity is passed to the page.
        var boLoc = loc is null ? null : new Func<Entity, bool>(e => loc.Cham(e, k));
        PlotService.WriteEntities(viSink, doc, trang.Pen, dichX, dichY, 1, settings, boLoc, null);
        sink.EndViewport();
    }

    /// <summary>Xuất tất cả khung vào một tệp PDF — khung i tương ứng trang i.</summary>
    public static int XuatPdfMotTep(ProjectDocument doc, IReadOnlyList<TrangKhung> cacTrang, string duongDan,
        TuyChonInNhieuKhung tc, DraftingSettings? settings = null, SkiaPlotOptions? options = null)
    {
        // An empty list returns 0 and creates no file.
        if (cacTrang.Count == 0)
        {
            return 0;
        }

        var soTrang = 0;
        ChayVoiBangNet(doc, tc, () =>
        {
            using var tepXuat = TaoTep(duongDan);
            using var pdf = SKDocument.CreatePdf(tepXuat, SieuDuLieu(doc));
            // One filter serves every page, so each entity's bounding box is computed only once
            // per export.
            var loc = new BoLocTheoKhung(doc);
            var canhBaoChung = new List<string>();
            foreach (var trang in cacTrang)
            {
                GhiTrangPdf(pdf, doc, trang, settings, options, loc);
                // Warnings are gathered after each page, because GopCanhBao clears
                // doc.ExportWarnings and writes back only the merged list.
                canhBaoChung.AddRange(doc.ExportWarnings);
                soTrang++;
            }

            // Close finishes the PDF before the stream is disposed.
            pdf.Close();
            GopCanhBao(doc, canhBaoChung, cacTrang);
        });
        return soTrang;
    }

    /// <summary>Xuất mỗi khung một tệp PDF riêng vào thư mục đích.
    /// Trả về đường dẫn các tệp đã tạo theo thứ tự trang; tên trùng được đánh thêm số " (2)", " (3)"…
    /// nên tệp sau không ghi đè tệp trước.</summary>
    public static IReadOnlyList<string> XuatPdfMoiTrangMotTep(ProjectDocument doc, IReadOnlyList<TrangKhung> cacTrang,
        string thuMuc, TuyChonInNhieuKhung tc, string? tienTo = null,
        DraftingSettings? settings = null, SkiaPlotOptions? options = null)
    {
        var ketQua = new List<string>();
        if (cacTrang.Count == 0)
        {
            return ketQua;
        }

        ChayVoiBangNet(doc, tc, () =>
        {
            Directory.CreateDirectory(thuMuc);
            var loc = new BoLocTheoKhung(doc);
            var canhBaoChung = new List<string>();
            // Names are compared case-insensitively, so "A.pdf" and "a.pdf" cannot overwrite each
            // other on a case-insensitive file system.
            var daDung = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var trang in cacTrang)
            {
                var ten = TenTepTrang(trang, cacTrang.Count, tienTo);
                var goc = ten;
                var dem = 2;
                // A repeated name gets a suffix on the original base name, for example "01_A.pdf",
                // then "01_A (2).pdf", then "01_A (3).pdf". Names are unique only within this
                // call, so files already in the folder are overwritten.
                while (!daDung.Add(ten))
                {
                    ten = $"{Path.GetFileNameWithoutExtension(goc)} ({dem}).pdf";
                    dem++;
                }

                var duongDan = Path.Combine(thuMuc, ten);
                using (var tepXuat = TaoTep(duongDan))
                using (var pdf = SKDocument.CreatePdf(tepXuat, SieuDuLieu(doc)))
                {
                    GhiTrangPdf(pdf, doc, trang, settings, options, loc);
                    pdf.Close();
                }

                canhBaoChung.AddRange(doc.ExportWarnings);
                ketQua.Add(duongDan);
            }

            GopCanhBao(doc, canhBaoChung, cacTrang);
        });
        return ketQua;
    }

    /// <summary>Tên tệp một trang: [tiền tố_]số trang_nguồn khung[_số tờ].pdf — số trang được
    /// đệm số 0 theo số chữ số của tổng số trang (ít nhất 2).
    /// Cả tên khung lẫn giá trị người dùng gõ đều đi qua <see cref="LamSachTenTep"/>.</summary>
    public static string TenTepTrang(TrangKhung trang, int tongSo, string? tienTo = null)
    {
        // The pad width is the digit count of the total, at least 2. A total of 7 gives "07"; a
        // total of 150 gives "007".
        var n = Math.Max(2, tongSo.ToString(CultureInfo.InvariantCulture).Length);
        var phan = new List<string> { trang.SoThuTu.ToString(new string('0', n), CultureInfo.InvariantCulture) };
        if (!string.IsNullOrWhiteSpace(tienTo))
        {
            phan.Insert(0, tienTo.Trim());
        }

        phan.Add(trang.Khung.Nguon);
        if (!string.IsNullOrWhiteSpace(trang.Khung.SoTo))
        {
            phan.Add(trang.Khung.SoTo);
        }

        return LamSachTenTep(string.Join("_", phan)) + ".pdf";
    }

    private static string LamSachTenTep(string ten)
    {
        // The Windows-reserved characters are added explicitly so a name is cleaned the same way
        // on every OS.
        var cam = Path.GetInvalidFileNameChars().Concat(new[] { '<', '>', ':', '"', '/', '\\', '|', '?', '*' }).ToHashSet();
        var sb = new StringBuilder(ten.Length);
        // FormC composes accented letters into single characters before filtering and length
        // capping.
        foreach (var ky in ten.Normalize(NormalizationForm.FormC))
        {
            sb.Append(cam.Contains(ky) || char.IsControl(ky) ? '_' : ky);
        }

        // Trailing dots and spaces are removed because Windows drops them from file names.
        var s = sb.ToString().Trim().TrimEnd('.');
        // The length is capped at 120 characters, not counting ".pdf".
        if (s.Length > 120)
        {
            s = s[..120].TrimEnd();
        }

        // If nothing is left after cleaning, the name falls back to "trang".
        return s.Length > 0 ? s : "trang";
    }

    private static void GhiTrangPdf(SKDocument pdf, ProjectDocument doc, TrangKhung trang,
        DraftingSettings? settings, SkiaPlotOptions? options, BoLocTheoKhung loc)
    {
        var canvas = pdf.BeginPage((float)trang.PagePointsWidth, (float)trang.PagePointsHeight);
        try
        {
            canvas.Clear(SKColors.White);
            // After this scale, the sink draws in page units, not points.
            canvas.Scale((float)trang.PointsPerPageUnit);
            using var sink = new SkiaPlotSink(canvas, options);
            DungTrang(sink, doc, trang, settings, loc);
        }
        finally
        {
            // EndPage runs in finally so a failed page does not leave a page open.
            pdf.EndPage();
        }
    }

    /// <summary>Chạy việc xuất với bảng nét của tùy chọn (nếu có) và văn hóa bất biến;
    /// bảng nét và văn hóa cũ được trả lại khi xong.</summary>
    public static void ChayVoiBangNet(ProjectDocument doc, TuyChonInNhieuKhung tc, Action viec)
    {
        var bang = doc.ActivePlotStyleTable;
        var cultureCu = CultureInfo.CurrentCulture;
        try
        {
            // With the invariant culture, numbers written during export use '.' as the decimal
            // separator.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            if (tc.BangNet is not null)
            {
                // An unknown built-in table name keeps the current table.
                doc.ActivePlotStyleTable = PlotStyleTable.CreateBuiltIn(tc.BangNet) ?? bang;
            }

            viec();
        }
        finally
        {
            // Both the table and the culture are restored even when the export throws.
            doc.ActivePlotStyleTable = bang;
            CultureInfo.CurrentCulture = cultureCu;
        }
    }

    /// <summary>Gộp cảnh báo của mọi trang — dòng trùng chỉ ghi một lần; đồng thời nêu trang
    /// nào không tự vừa khổ và lớn hơn vùng in được của giấy (phần ngoài sẽ bị cắt).</summary>
    private static void GopCanhBao(ProjectDocument doc, List<string> canhBao, IReadOnlyList<TrangKhung> cacTrang)
    {
        doc.ExportWarnings.Clear();
        // Pages where VuaKho and VuaVungIn are both false get a clipping warning.
        foreach (var t in cacTrang.Where(t => !t.VuaKho && !t.VuaVungIn))
        {
            canhBao.Add(FormattableString.Invariant(
                $"Trang {t.SoThuTu}: khung {t.Khung.Rong:0.#}×{t.Khung.Cao:0.#} lớn hơn vùng in được của khổ ") +
                FormattableString.Invariant($"{t.KhoGiay} ở tỉ lệ 1:{t.MauSo:0.###} — phần ngoài bị cắt."));
        }

        // Distinct keeps the first occurrence of each line, in order.
        foreach (var cb in canhBao.Distinct())
        {
            doc.ExportWarnings.Add(cb);
        }
    }

    /// <summary>Metadata PDF: tiêu đề là tên bản vẽ, kèm tên và phiên bản chương trình.</summary>
    private static SKDocumentPdfMetadata SieuDuLieu(ProjectDocument doc) => new()
    {
        Title = doc.Name,
        Creator = "ZalleTia",
        Producer = "ZalleTia " + doc.Version,
    };

    private static FileStream TaoTep(string duongDan)
    {
        var thuMuc = Path.GetDirectoryName(duongDan);
        if (!string.IsNullOrEmpty(thuMuc))
        {
            Directory.CreateDirectory(thuMuc);
        }

        // File.Create truncates any existing file at that path.
        return File.Create(duongDan);
    }
}
