using System.IO;
using SkiaSharp;

namespace GalbeLix.IO.Pdf;

/// <summary>
/// Bộ nhớ đệm ảnh raster đã giải mã cho việc vẽ/in. Ảnh lớn được thu nhỏ ngay khi nạp
/// về cạnh dài tối đa <see cref="CanhHienThiToiDa"/>.
/// </summary>
public static class AnhRasterBoNho
{
    /// <summary>
    /// Bộ giải mã dự phòng khi SkiaSharp không đọc được tệp; trả null nếu cũng không đọc được.
    /// </summary>
    public static Func<string, SKBitmap?>? GiaiMaDuPhong { get; set; }
    /// <summary>Cạnh dài tối đa cho ảnh hiển thị (px, sau thu nhỏ).</summary>
    public const int CanhHienThiToiDa = 4096;
    /// <summary>Số ảnh tối đa giữ đồng thời.</summary>
    public const int SoAnhToiDa = 8;
    /// <summary>Khoảng cách tối thiểu giữa hai lần kiểm lại tệp (ms) — một giây.</summary>
    private const long GiayKiemLai = 1000L;
    /// <summary>
    /// Keys ignore case, so paths that differ only in letter case share one entry.
    /// </summary>
    private static readonly Dictionary<string, Muc> _bo = new(StringComparer.OrdinalIgnoreCase);
    private static readonly object _khoa = new();

    private sealed class Muc
    {
        public SKImage? Anh;
        public DateTime GioSua;
        public long Dai;
        /// <summary>Lần gần nhất kiểm tra tệp còn nguyên.</summary>
        public long LanKiem;
        /// <summary>Lần gần nhất được trả về.</summary>
        public long LanDung;
    }

    /// <summary>Số ảnh đang giữ — kiểm tra thử nghiệm.</summary>
    public static int SoDangGiu
    {
        get
        {
            lock (_khoa)
                return _bo.Count(m => m.Value.Anh is not null);
        }
    }

    public static void XoaTatCa()
    {
        lock (_khoa)
        {
            foreach (var m in _bo.Values) m.Anh?.Dispose();
            _bo.Clear();
        }
    }

    /// <summary>Trả ảnh hoặc null nếu không đọc được.</summary>
    public static SKImage? Lay(string? duongDan)
    {
        if (string.IsNullOrWhiteSpace(duongDan)) return null;
        lock (_khoa)
        {
            var bayGio = Environment.TickCount64;
            // Within one second of the last check the file is not stat'ed, so an edit can take up
            // to a second to show.
            if (_bo.TryGetValue(duongDan, out var muc))
            {
                // Vừa kiểm tệp gần đây — dùng luôn.
                if (bayGio - muc.LanKiem < GiayKiemLai)
                {
                    muc.LanDung = bayGio;
                    return muc.Anh;
                }
                muc.LanKiem = bayGio;
                if (TepNhuCu(duongDan, muc))
                {
                    muc.LanDung = bayGio;
                    return muc.Anh;
                }
                // Tệp đổi — dẹp rồi nạp lại, không trả cái cũ mù.
                muc.Anh?.Dispose();
                _bo.Remove(duongDan);
            }
            // Missing or undecodable files also get an entry with a null image, so they are not
            // retried until the file changes.
            var moi = Nap(duongDan, bayGio);
            _bo[duongDan] = moi;
            // Eviction runs after insertion and never removes the entry just loaded.
            DonBoNho(duongDan);
            return moi.Anh;
        }
    }

    private static bool TepNhuCu(string duongDan, Muc m)
    {
        // Any error while reading file info counts as unchanged, so the cached image keeps being
        // served.
        try
        {
            var fi = new FileInfo(duongDan);
            // Tệp không còn — chỉ coi là như cũ nếu lúc nạp cũng không có.
            return fi.Exists ? fi.LastWriteTimeUtc == m.GioSua && fi.Length == m.Dai : m.Anh is null && m.Dai < 0;
        }
        catch { return true; }
    }

    private static Muc Nap(string duongDan, long bayGio)
    {
        // Dai = -1 marks that the file did not exist at load time; TepNhuCu relies on this.
        var muc = new Muc { LanKiem = bayGio, LanDung = bayGio, Dai = -1 };
        try
        {
            var fi = new FileInfo(duongDan);
            if (!fi.Exists) return muc;
            muc.GioSua = fi.LastWriteTimeUtc;
            muc.Dai = fi.Length;
            using var bitmap = SKBitmap.Decode(duongDan) ?? GiaiMaDuPhong?.Invoke(duongDan);
            if (bitmap is null || bitmap.Width < 1 || bitmap.Height < 1) return muc;
            var lon = Math.Max(bitmap.Width, bitmap.Height);
            if (lon > CanhHienThiToiDa)
            {
                // Example: 8000×6000 gives ti = 0.512 and a 4096×3072 image.
                var ti = (double)CanhHienThiToiDa / lon;
                var moi = new SKImageInfo(Math.Max(1, (int)Math.Round(bitmap.Width * ti)),
                                          Math.Max(1, (int)Math.Round(bitmap.Height * ti)),
                                          SKColorType.Rgba8888, SKAlphaType.Premul);
                using var nho = bitmap.Resize(moi, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
                // If Resize returns null, the full-size image is kept instead.
                muc.Anh = nho is not null ? SKImage.FromBitmap(nho) : SKImage.FromBitmap(bitmap);
            }
            else
                muc.Anh = SKImage.FromBitmap(bitmap);
        }
        catch
        {
            // Ảnh hỏng — giữ mục rỗng, chỉ nạp lại khi tệp đổi.
            muc.Anh?.Dispose();
            muc.Anh = null;
        }
        return muc;
    }

    private static void DonBoNho(string vuaNap)
    {
        // Entries with null images count toward the limit too.
        while (_bo.Count > SoAnhToiDa)
        {
            // Count > 8 guarantees at least one other key, so First() has a match.
            var tam = _bo.Where(k => !string.Equals(k.Key, vuaNap, StringComparison.OrdinalIgnoreCase))
                         .OrderBy(k => k.Value.LanDung).First();
            tam.Value.Anh?.Dispose();
            _bo.Remove(tam.Key);
        }
    }

    /// <summary>
    /// Cột dịch của ma trận màu tính theo thang 0..255; Skia cần thang 0..1.
    /// </summary>
    private static float[] ChoSkia(float[] m)
    {
        // Cloned so the caller's matrix is not altered.
        var kq = (float[])m.Clone();
        // Indices 4, 9, 14 and 19 are the translation column of a 4×5 row-major matrix, e.g. 51
        // becomes 0.2.
        kq[4] /= 255f; kq[9] /= 255f; kq[14] /= 255f; kq[19] /= 255f;
        return kq;
    }

    public static void Ve(SKCanvas canvas, SKImage anh, double u0, double v0, double u1, double v1,
                          SKRect dich, double doDuc, int doSang, int tuongPhan)
    {
        if (doDuc <= 0 || dich.Width <= 0 || dich.Height <= 0) return;
        // u and v are fractions of the image size, so they still hold after downscaling.
        var nguon = new SKRect((float)(u0 * anh.Width), (float)(v0 * anh.Height),
                               (float)(u1 * anh.Width), (float)(v1 * anh.Height));
        if (nguon.Width <= 0 || nguon.Height <= 0) return;
        var lay = new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear);
        // Example: an opacity of 0.5 gives Math.Round(127.5) = 128.
        var alpha = (byte)Math.Clamp((int)Math.Round(doDuc * 255), 0, 255);
        // Neutral settings skip the extra layer.
        if (GalbeLix.Core.Geometry.AnhRasterHienThi.LaTrungTinh(doSang, tuongPhan))
        {
            using var pChinh = new SKPaint { Color = new SKColor(255, 255, 255, alpha) };
            canvas.DrawImage(anh, nguon, dich, lay, pChinh);
            return;
        }
        using var mauSang = SKColorFilter.CreateColorMatrix(ChoSkia(
            GalbeLix.Core.Geometry.AnhRasterHienThi.MaTranDoSang(doSang)));
        using var mauTuong = SKColorFilter.CreateColorMatrix(ChoSkia(
            GalbeLix.Core.Geometry.AnhRasterHienThi.MaTranTuongPhan(tuongPhan)));
        using var pAlpha = new SKPaint { Color = new SKColor(255, 255, 255, alpha), ColorFilter = mauSang };
        // Contrast is applied as the image is drawn into the layer, and brightness plus opacity
        // when Restore composites the layer, so contrast comes first.
        canvas.SaveLayer(dich, pAlpha);
        using var pMau = new SKPaint { Color = SKColors.White, ColorFilter = mauTuong };
        canvas.DrawImage(anh, nguon, dich, lay, pMau);
        canvas.Restore();
    }
}
