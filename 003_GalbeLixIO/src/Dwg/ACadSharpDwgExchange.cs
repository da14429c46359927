/*
 * Converts raster images and wipeouts between the GalbeLix model and ACadSharp entities in both
 * directions, and stores long strings as chunked XRecords in a named dictionary under the file's
 * root dictionary. On import, an image's pixel frame is turned into drawing coordinates through
 * the insertion point and its U/V vectors. Rotated or polygon-clipped images are reduced to
 * axis-aligned boxes. On export, the inverse mapping is used with axis-aligned U/V vectors. Items
 * that are skipped or approximated are tallied by kind in thread-static counters. Those counters
 * are only active when a caller has assigned a dictionary to them.
 */
using ACadSharp;
using ACadSharp.Attributes;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Objects;
using ACadSharp.Objects.Evaluations;
using ACadSharp.Tables;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using CSMath;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Arc = ACadSharp.Entities.Arc;
using Hatch = ACadSharp.Entities.Hatch;
using Spline = ACadSharp.Entities.Spline;

namespace GalbeLix.IO.Dwg;

/// <summary>Nhập/xuất DWG qua ACadSharp.</summary>
public sealed partial class ACadSharpDwgExchange : IDwgExporter, IDwgImporter
{
    // ── Bộ đếm phần chưa chuyển sang/từ ACadSharp khi nhập/xuất DWG ─────────
    [ThreadStatic]
    private static Dictionary<string, int>? _boQuaKhiGhi;
    /// <summary>
    /// Tally of import-time approximations for raster images, keyed by message. MapRasterImage adds
    /// to it; while it is null, nothing is counted.
    /// </summary>
    [ThreadStatic]
    private static Dictionary<string, int>? _ghiChuAnhLucNhap;

    /// <summary>
    /// Adds one to the count for the given kind. A null dictionary means counting is switched off
    /// for the current thread, so the call does nothing.
    /// </summary>
    private static void DemVao(Dictionary<string, int>? dem, string loai)
    {
        if (dem is null) return;
        dem[loai] = dem.TryGetValue(loai, out var c) ? c + 1 : 1;
    }

    private const string AppAcad = "ACAD";
    private const string AppChuGiai = "AcadAnnotative";
    private const string DuLieuChuGiai = "AnnotativeData";
    private const string AppTiLeChuGiai = "ZALLETIA_ANNOSCALE";
    [ThreadStatic] private static List<(CadHatch Vung, double[] Ti)>? _tiLeChuGiaiLucNhap;
    // ── Tiến độ khi ghi file ────────────────────────────────────────────
    public static Action<string, double>? NhipGhi;
    [ThreadStatic] private static Dictionary<string, int>? _mauLaLucNhap;
    [ThreadStatic] private static Dictionary<string, string>? _tenLopGocLucNhap;
    private const double CaoChuKetCau = 250.0;
    private const double CaoChuCoDien = 200.0;

    private const string AppBang = "ZALLETIA_TABLE";
    private const string AppBangPhu = "ZALLETIA_TABLE_SHADOW";
    private const string TuDienBang = "ZALLETIA_TABLES";
    private const string KhoaKieuBang = "@STYLES";
    private const int PhienBanBang = 1;
    /// <summary>
    /// Maximum number of characters in each string entry that LuuChuoiVaoTuDien writes to an
    /// XRecord.
    /// </summary>
    private const int DoDaiKhucBang = 400;
    [ThreadStatic] private static List<BangGocCho>? _bangGocKhiGhi;
    internal const double DoVongCungTuongDoi = 0.0005;
    private const double DoVongSplineTuongDoi = 1e-05;
    private const int ToiDaDoanMotCanh = 1024;
    private const double SaiSoKhopMacDinhDxf = 1e-10;
    private const string AppKieuKichThuoc = "ZALLETIA_DIMSTYLE";
    private const string KhoaDimadecTheoDai = "adec=-1";
    private const HatchPatternType KieuMauNguoiDung = HatchPatternType.UserDefined;
    private const HatchPatternType KieuMauDungSan = HatchPatternType.PreDefined;
    private const HatchPatternType KieuMauTuyChinh = HatchPatternType.Custom;
    private const string DStyle = "DSTYLE";
    private const short MaDimldrblk = 341;
    private const short MaDimasz = 41;
    private const short MaDimscale = 40;
    internal const string TienToKhoiCoDien = "RENNOBEX_";
    private const double LechNhanKhoiDong = 71.6472520908;
    private const double GiaTriChuaTinh = 1.797693134862314E+99;
    private const string AppKichThuocRieng = "ZALLETIA_DIM";
    private const string AppMLeaderRieng = "ZALLETIA_MLEADER";
    private const int DoDaiMotMangXData = 200;
    [ThreadStatic] private static Dictionary<ulong, int>? _kieuDaoDxfLucNhap;
    private const string AppMauNenVungTo = "HATCHBACKGROUNDCOLOR";
    private const uint CoPhuongThucACI = 0xC3000000u;
    private const string AppKieuChu = "ZALLETIA_TEXTSTYLE";
    private const string DauPhongMacDinh = "PHONG_MAC_DINH";
    private const string PhongMacDinhRaTep = "arial.ttf";
    [ThreadStatic] private static List<(CadBlockReference, ACadSharp.Entities.Insert)>? _banChenCoThuocTinh;
    [ThreadStatic] private static int _soTheTrung;
    private const string LopNguCanhVungTo = "ACDB_HATCHSCALECONTEXTDATA_CLASS";
    [ThreadStatic] private static List<TiLeGocCho>? _tiLeGocKhiGhi;
    [ThreadStatic] private static Dictionary<ulong, double[]>? _tiLeGocLucNhap;
    private const string AppMoTaLop = "AcAecLayerStandard";
    private const string AppThongSoLop = "ZALLETIA_LAYER";
    private const string KhoaTrongSuot = "TRANSPARENCY=";
    private const int ToiDaChuoiXData = 255;
    [ThreadStatic] private static XrefKhiGhi? _xrefKhiGhi;
    private const string TienToTenTam = "ZALLETIATAMXREF";

    // ── Ảnh raster / wipeout ─────────────────────────────────────────────
    internal static Vec2 DiemAnhRaBanVe(XYZ chen, XYZ u, XYZ v, double soDiemAnhDoc, double px, double py)
    {
        // Pixel coordinates count rows from the top and place pixel centres at whole numbers.
        // Pixel corner (-0.5, -0.5) gives a = 0 and b = height, which is insert + V·height, the
        // top-left corner. Pixel (w-0.5, h-0.5) gives a = w and b = 0, which is insert + U·w, the
        // bottom-right corner.
        double a = px + 0.5;
        double b = soDiemAnhDoc - 0.5 - py;
        return new Vec2(chen.X + u.X * a + v.X * b, chen.Y + u.Y * a + v.Y * b);
    }

    /// <summary>
    /// Returns the outline of an image in pixel coordinates. This is either the full pixel frame, a
    /// rectangle expanded from two opposite corners, or the clip polygon as stored.
    /// </summary>
    private static List<XY> RanhGioiDiemAnh(CadWipeoutBase anh, bool dungRanhGioi)
    {
        // A zero or negative pixel size falls back to 1, so the frame is never degenerate.
        double rong = anh.Size.X > 0 ? anh.Size.X : 1.0;
        double cao = anh.Size.Y > 0 ? anh.Size.Y : 1.0;
        var ranh = anh.ClipBoundaryVertices;
        // Without the clip boundary, or with fewer than two clip vertices, the whole image frame
        // from -0.5 to size-0.5 is used.
        if (!dungRanhGioi || ranh.Count < 2)
        {
            return
            [
                new XY(-0.5, -0.5),
                new XY(rong - 0.5, -0.5),
                new XY(rong - 0.5, cao - 0.5),
                new XY(-0.5, cao - 0.5),
            ];
        }
        // A rectangular clip is stored as two opposite corners. The other two corners are made by
        // swapping their X and Y values.
        if (anh.ClipType == ClipType.Rectangular || ranh.Count == 2)
        {
            var g1 = ranh[0];
            var g2 = ranh[1];
            return
            [
                new XY(g1.X, g1.Y),
                new XY(g2.X, g1.Y),
                new XY(g2.X, g2.Y),
                new XY(g1.X, g2.Y),
            ];
        }
        return [.. ranh];
    }

    /// <summary>
    /// Converts a wipeout into a solid, fully opaque hatch flagged as a wipeout. Returns null if
    /// fewer than three distinct corners remain.
    /// </summary>
    private static CadHatch? MapWipeout(Wipeout wipeout, Guid layerId, Guid levelId)
    {
        double ph = wipeout.Size.Y > 0 ? wipeout.Size.Y : 1.0;
        var diem = new List<Vec2>();
        foreach (var p in RanhGioiDiemAnh(wipeout, true))
        {
            var q = DiemAnhRaBanVe(wipeout.InsertPoint, wipeout.UVector, wipeout.VVector, ph, p.X, p.Y);
            // Drops a point that lies within 1e-9 of the previous one, so repeated clip vertices
            // do not create zero-length edges.
            if (diem.Count > 0 && Vec2.Distance(diem[^1], q) < 1e-09) continue;
            diem.Add(q);
        }
        // The closing vertex that repeats the first, which ToAcWipeout adds, is removed here
        // because the hatch boundary is treated as implicitly closed.
        if (diem.Count >= 3 && Vec2.Distance(diem[0], diem[^1]) < 1e-06)
            diem.RemoveAt(diem.Count - 1);
        if (diem.Count < 3) return null;
        return new CadHatch
        {
            Boundary = diem,
            Pattern = "SOLID",
            FillOpacity = 255,
            IsWipeout = true,
            LayerId = layerId,
            LevelId = levelId,
        };
    }

    /// <summary>
    /// Builds the image reference from the axis-aligned bounding box of the transformed pixel
    /// frame. The rotation and skew of U/V are lost. Only the tally records that this happened.
    /// </summary>
    private static CadImageReference MapRasterImage(RasterImage raster, Guid layerId, Guid levelId)
    {
        double ph = raster.Size.Y > 0 ? raster.Size.Y : 1.0;
        var u = raster.UVector;
        var v = raster.VVector;
        var khung = RanhGioiDiemAnh(raster, false)
            .Select(p => DiemAnhRaBanVe(raster.InsertPoint, u, v, ph, p.X, p.Y))
            .ToList();
        var min = new Vec2(khung.Min(p => p.X), khung.Min(p => p.Y));
        var max = new Vec2(khung.Max(p => p.X), khung.Max(p => p.Y));

        double doDaiU = Math.Sqrt(u.X * u.X + u.Y * u.Y);
        double doDaiV = Math.Sqrt(v.X * v.X + v.Y * v.Y);
        // Straight means U points along +X and V along +Y, with cross components no larger than
        // 1e-9 of their length. A flipped or rotated image fails this test.
        bool thang = u.X > 0 && v.Y > 0
            && Math.Abs(u.Y) <= 1e-09 * Math.Max(doDaiU, 1e-12)
            && Math.Abs(v.X) <= 1e-09 * Math.Max(doDaiV, 1e-12);
        if (!thang)
            DemVao(_ghiChuAnhLucNhap, "ảnh xoay/lật (nhập về khung thẳng bao ngoài)");

        Vec2? catMin = null;
        Vec2? catMax = null;
        // The clip is kept only as its bounding box in drawing units. A polygonal clip with more
        // than two vertices is noted as approximated.
        if (raster.ClippingState && raster.ClipBoundaryVertices.Count >= 2)
        {
            var cat = RanhGioiDiemAnh(raster, true)
                .Select(p => DiemAnhRaBanVe(raster.InsertPoint, u, v, ph, p.X, p.Y))
                .ToList();
            catMin = new Vec2(cat.Min(p => p.X), cat.Min(p => p.Y));
            catMax = new Vec2(cat.Max(p => p.X), cat.Max(p => p.Y));
            if (raster.ClipType == ClipType.Polygonal && raster.ClipBoundaryVertices.Count > 2)
                DemVao(_ghiChuAnhLucNhap, "ảnh cắt theo đa giác (nhập về khung cắt chữ nhật bao ngoài)");
        }

        var anh = new CadImageReference
        {
            Path = raster.Definition?.FileName ?? "",
            Insertion = min,
            Width = max.X - min.X,
            Height = max.Y - min.Y,
            Scale = 1.0,
        };
        // A non-positive pixel size is stored as 0 here, while the import mapping itself used 1.
        anh.PixelWidth = raster.Size.X > 0 ? raster.Size.X : 0.0;
        anh.PixelHeight = raster.Size.Y > 0 ? raster.Size.Y : 0.0;
        anh.IsLoaded = raster.Definition?.IsLoaded ?? false;
        anh.Brightness = raster.Brightness;
        anh.Contrast = raster.Contrast;
        anh.Fade = raster.Fade;
        anh.ClipMin = catMin;
        anh.ClipMax = catMax;
        anh.LayerId = layerId;
        anh.LevelId = levelId;
        return anh;
    }

    /// <summary>
    /// Inverse of MapRasterImage. It returns null, and counts the reason, when the path is blank or
    /// the frame is non-finite or no larger than 1e-9.
    /// </summary>
    private static RasterImage? ToAcRasterImage(CadImageReference image, CadDocument cad)
    {
        if (string.IsNullOrWhiteSpace(image.Path))
        {
            DemVao(_boQuaKhiGhi, "ảnh không có đường dẫn tệp");
            return null;
        }
        double rong = image.EffectiveWidth;
        double cao = image.EffectiveHeight;
        if (!double.IsFinite(rong) || !double.IsFinite(cao) || rong <= 1e-09 || cao <= 1e-09
            || !double.IsFinite(image.Insertion.X) || !double.IsFinite(image.Insertion.Y))
        {
            DemVao(_boQuaKhiGhi, "ảnh có khung cỡ 0 hoặc toạ độ hỏng");
            return null;
        }

        double pw = image.PixelWidth > 0 ? image.PixelWidth : 1.0;
        double ph = image.PixelHeight > 0 ? image.PixelHeight : 1.0;

        // Image definitions are shared by file path, compared without regard to case. Several
        // images of the same file therefore reuse one definition.
        var dinhNghia = cad.ImageDefinitions
            .FirstOrDefault(d => string.Equals(d.FileName, image.Path, StringComparison.OrdinalIgnoreCase));
        if (dinhNghia is null)
        {
            string goc = System.IO.Path.GetFileNameWithoutExtension(image.Path);
            if (string.IsNullOrWhiteSpace(goc)) goc = "Anh";
            string tenDuyNhat = goc;
            int so = 2;
            // A new definition takes the file's base name. If that name is taken, suffixes are
            // tried in turn: "plan", then "plan_2", then "plan_3". A blank base name becomes
            // "Anh".
            while (cad.ImageDefinitions.Any(d => string.Equals(d.Name, tenDuyNhat, StringComparison.OrdinalIgnoreCase)))
            {
                tenDuyNhat = $"{goc}_{so}";
                so++;
            }
            dinhNghia = new ImageDefinition
            {
                Name = tenDuyNhat,
                FileName = image.Path,
                Size = new XY(pw, ph),
                IsLoaded = image.IsLoaded,
            };
            cad.ImageDefinitions.Add(dinhNghia);
        }

        // Drawing units per pixel. For example, a 200-unit-wide image of 100 pixels gives tiLeX =
        // 2.
        double tiLeX = rong / pw;
        double tiLeY = cao / ph;

        // Inverts DiemAnhRaBanVe for axis-aligned U/V. With tiLeX = 2, the point x = Insertion.X +
        // 10 maps to pixel X 4.5. Y is flipped because pixel rows run downward.
        XY RaDiemAnh(double x, double y) =>
            new XY((x - image.Insertion.X) / tiLeX - 0.5, ph - 0.5 - (y - image.Insertion.Y) / tiLeY);

        var raster = new RasterImage(dinhNghia)
        {
            InsertPoint = new XYZ(image.Insertion.X, image.Insertion.Y, 0),
            Size = new XY(pw, ph),
            UVector = new XYZ(tiLeX, 0, 0),
            VVector = new XYZ(0, tiLeY, 0),
            Brightness = (byte)Math.Clamp(image.Brightness, 0, 100),
            Contrast = (byte)Math.Clamp(image.Contrast, 0, 100),
            Fade = (byte)Math.Clamp(image.Fade, 0, 100),
            Flags = ImageDisplayFlags.ShowImage | ImageDisplayFlags.ShowNotAlignedImage,
        };
        raster.ClipBoundaryVertices.Clear();
        if (image.HasClip && image.ClipMin is Vec2 cMin && image.ClipMax is Vec2 cMax)
        {
            raster.ClippingState = true;
            raster.Flags |= ImageDisplayFlags.UseClippingBoundary;
            // The top-left drawing corner (min X, max Y) becomes the smaller pixel corner, so the
            // two stored vertices are ordered from top-left to bottom-right in pixel space.
            raster.ClipBoundaryVertices.Add(RaDiemAnh(cMin.X, cMax.Y));
            raster.ClipBoundaryVertices.Add(RaDiemAnh(cMax.X, cMin.Y));
        }
        else
        {
            raster.ClippingState = false;
            // Without a clip, the boundary still spans the full pixel frame, matching the default
            // RanhGioiDiemAnh returns on import.
            raster.ClipBoundaryVertices.Add(new XY(-0.5, -0.5));
            raster.ClipBoundaryVertices.Add(new XY(pw - 0.5, ph - 0.5));
        }
        return raster;
    }

    /// <summary>
    /// Writes a hatch boundary as a wipeout over its bounding box. The pixel size is 1x1, so U and
    /// V carry the full width and height. Returns null for fewer than three vertices, non-finite
    /// points or a flat box.
    /// </summary>
    private static Wipeout? ToAcWipeout(CadHatch vung)
    {
        var ranh = vung.Boundary;
        if (ranh.Count < 3 || ranh.Any(p => !double.IsFinite(p.X) || !double.IsFinite(p.Y)))
        {
            DemVao(_boQuaKhiGhi, "wipeout có ranh giới dưới 3 đỉnh hoặc toạ độ hỏng");
            return null;
        }
        double minX = ranh.Min(p => p.X);
        double minY = ranh.Min(p => p.Y);
        double rong = ranh.Max(p => p.X) - minX;
        double cao = ranh.Max(p => p.Y) - minY;
        if (rong <= 1e-09 || cao <= 1e-09)
        {
            DemVao(_boQuaKhiGhi, "wipeout dẹt (các đỉnh thẳng hàng)");
            return null;
        }
        var wipeout = new Wipeout
        {
            InsertPoint = new XYZ(minX, minY, 0),
            UVector = new XYZ(rong, 0, 0),
            VVector = new XYZ(0, cao, 0),
            Size = new XY(1, 1),
            ClippingState = true,
            Flags = ImageDisplayFlags.ShowImage | ImageDisplayFlags.ShowNotAlignedImage | ImageDisplayFlags.UseClippingBoundary,
            Brightness = 50,
            Contrast = 50,
            Fade = 0,
        };
        wipeout.ClipBoundaryVertices.Clear();
        foreach (var p in ranh)
            wipeout.ClipBoundaryVertices.Add(new XY((p.X - minX) / rong - 0.5, 0.5 - (p.Y - minY) / cao));
        // Repeats the first vertex to close the polygon. MapWipeout strips it again on import.
        wipeout.ClipBoundaryVertices.Add(wipeout.ClipBoundaryVertices[0]);
        return wipeout;
    }

    /// <summary>
    /// Checks that an image entity can be written. It needs finite vectors, U and V that are not
    /// parallel (cross product magnitude at least 1e-18), a positive pixel size, finite clip
    /// vertices, and the vertex count the clip type expects: exactly 2 for rectangular, otherwise
    /// at least 3.
    /// </summary>
    private static bool AnhGhiDuoc(CadWipeoutBase anh)
    {
        static bool HuuHan(XYZ p) => double.IsFinite(p.X) && double.IsFinite(p.Y) && double.IsFinite(p.Z);

        if (!HuuHan(anh.InsertPoint) || !HuuHan(anh.UVector) || !HuuHan(anh.VVector)) return false;
        double tichCheo = anh.UVector.X * anh.VVector.Y - anh.UVector.Y * anh.VVector.X;
        if (!double.IsFinite(tichCheo) || Math.Abs(tichCheo) < 1e-18) return false;
        if (!(anh.Size.X > 0) || !(anh.Size.Y > 0)) return false;
        var ranh = anh.ClipBoundaryVertices;
        if (ranh.Any(p => !double.IsFinite(p.X) || !double.IsFinite(p.Y))) return false;
        return anh.ClipType == ClipType.Rectangular ? ranh.Count == 2 : ranh.Count >= 3;
    }

    // ── Chuỗi lưu trong từ điển gốc của tệp ──────────────────────────────
    private static CadDictionary? TuDienBangCuaTep(CadDocument cad, bool taoNeuThieu)
    {
        // Finds the named sub-dictionary under the root dictionary. It is created only when
        // taoNeuThieu is true; otherwise a missing entry gives null.
        var goc = cad.RootDictionary;
        if (goc is null) return null;
        if (goc.TryGetEntry<CadDictionary>(TuDienBang, out var tuDien)) return tuDien;
        if (!taoNeuThieu) return null;
        var moi = new CadDictionary(TuDienBang);
        goc.Add(moi);
        return moi;
    }

    private static void LuuChuoiVaoTuDien(CadDocument cad, string khoa, string json)
    {
        var tuDien = TuDienBangCuaTep(cad, true);
        if (tuDien is null) return;
        var ban = new XRecord(khoa);
        // Splits the text into code-1 entries of at most DoDaiKhucBang characters. For example,
        // 950 characters become entries of 400, 400 and 150. An empty string adds no entries.
        for (int i = 0; i < json.Length; i += DoDaiKhucBang)
            ban.CreateEntry(1, json.Substring(i, Math.Min(DoDaiKhucBang, json.Length - i)));
        tuDien.Add(ban);
    }

    private static string? DocChuoiTuTuDien(CadDocument cad, string khoa)
    {
        var tuDien = TuDienBangCuaTep(cad, false);
        // Returns null if the dictionary or the keyed XRecord is missing.
        if (tuDien is null || !tuDien.TryGetEntry<XRecord>(khoa, out var ban)) return null;
        var sb = new StringBuilder();
        foreach (var muc in ban.Entries)
        {
            // Only string entries with code 1 are joined, in stored order, so the chunks written
            // by LuuChuoiVaoTuDien are rebuilt in sequence.
            if (muc.Code == 1 && muc.Value is string s)
                sb.Append(s);
        }
        // No text, including a stored empty string, reads back as null rather than an empty
        // string.
        return sb.Length != 0 ? sb.ToString() : null;
    }
}
