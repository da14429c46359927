/*
 * Replaces an installed program folder with a new version, and checks for, downloads and prepares
 * such a version. DichVuCapNhat fetches the feed text through an injected delegate and keeps the
 * parsed BanTinCapNhat. It then downloads the package with BoTaiGoiCapNhat, extracts it into the
 * working folder, and reports progress through TrangThai, DaTai and TongTai. BoThayTep.Thay copies
 * a new-version folder over the install folder one file at a time. It backs up each overwritten
 * file under ThuMucLui, so a failure can be rolled back, and retries steps that fail because a
 * file is held open. ChinhSachCapNhat holds two pure decisions over update state and elapsed time.
 */
namespace GalbeLix.Core.CapNhat;

using System.Net.Http;
using System.Text.RegularExpressions;

public sealed record KetQuaThay(bool ThanhCong, int SoTepDaThay, string Loi, bool DaKhoiPhuc, string GhiChu = "");

public static class BoThayTep
{
    public const string ThuMucLui = ".capnhat-cu";
    private const string DuoiTam = ".capnhat-moi";

    private const int LoiChiaSe = 32;
    private const int LoiKhoaVung = 33;
    private const int LoiTepDangAnhXa = 1224;

    /// <summary>
    /// Four delays, so ThuLai makes at most five attempts and waits at most 3.7 s in total before
    /// giving up.
    /// </summary>
    internal static readonly TimeSpan[] CacKhoangCho =
    [
        TimeSpan.FromMilliseconds(200),
        TimeSpan.FromMilliseconds(500),
        TimeSpan.FromSeconds(1),
        TimeSpan.FromSeconds(2),
    ];

    /// <summary>
    /// Polls conSong every 200 ms until the deadline, then checks once more. A zero or negative
    /// hanCho skips the loop, so the result comes from that single final check. Returns true as
    /// soon as the process is seen gone.
    /// </summary>
    public static bool ChoTienTrinhThoat(int pid, TimeSpan hanCho, Func<int, bool> conSong)
    {
        DateTime han = DateTime.UtcNow + hanCho;
        while (DateTime.UtcNow < han)
        {
            if (!conSong(pid)) return true;
            Thread.Sleep(200);
        }
        return !conSong(pid);
    }

    /// <summary>
    /// Arm order matters: the not-found exception types derive from IOException and must return
    /// false before the IOException arm, so a missing path is not retried as if it were locked. An
    /// IOException counts as "held" only when its HResult matches one of the three codes below.
    /// </summary>
    internal static bool LaLoiTepBiGiu(Exception ex) => ex switch
    {
        UnauthorizedAccessException => true,
        FileNotFoundException or DirectoryNotFoundException
            or PathTooLongException or DriveNotFoundException => false,
        IOException io => io.HResult == MaHResult(LoiChiaSe)
                       || io.HResult == MaHResult(LoiKhoaVung)
                       || io.HResult == MaHResult(LoiTepDangAnhXa),
        _ => false,
    };

    /// <summary>
    /// Puts a Win32 error code into the 0x8007xxxx HRESULT form that IOException.HResult carries,
    /// e.g. 32 gives 0x80070020.
    /// </summary>
    private static int MaHResult(int loiWin32) => unchecked((int)0x80070000 | loiWin32);

    /// <summary>
    /// Runs thaoTac until it succeeds. When an attempt fails with a held-file error, it sleeps
    /// CacKhoangCho[lanThu] and tries again. Any other error, or a fifth held-file failure, escapes
    /// to the caller unchanged. ngu is injectable so callers can avoid real sleeps.
    /// </summary>
    internal static void ThuLai(Action thaoTac, Action<TimeSpan> ngu)
    {
        for (int lanThu = 0; ; lanThu++)
        {
            try { thaoTac(); return; }
            catch (Exception ex) when (lanThu < CacKhoangCho.Length && LaLoiTepBiGiu(ex))
            {
                ngu(CacKhoangCho[lanThu]);
            }
        }
    }

    /// <summary>
    /// Precondition checks return failure without touching anything. The new folder must contain
    /// the program executable, so an empty or wrong extraction never overwrites the install.
    /// </summary>
    public static KetQuaThay Thay(string thuMucMoi, string thuMucCai, Action<TimeSpan>? ngu = null)
    {
        ngu ??= Thread.Sleep;

        if (!Directory.Exists(thuMucMoi))
            return new KetQuaThay(false, 0, "Không thấy thư mục bản mới: " + thuMucMoi, false);
        if (!Directory.Exists(thuMucCai))
            return new KetQuaThay(false, 0, "Không thấy thư mục đang cài: " + thuMucCai, false);
        if (!File.Exists(Path.Combine(thuMucMoi, "ZalleTia.exe")))
            return new KetQuaThay(false, 0, "Thư mục bản mới không có ZalleTia.exe — không thay.", false);

        // The backup folder lives inside the install folder. Its files are kept after success, and
        // DonThuMucLui removes them separately.
        string lui = Path.Combine(thuMucCai, ThuMucLui);
        List<string> daThay = [];
        string? dangXuLy = null;
        string? tamDangXuLy = null;
        try
        {
            // Stale backups from an earlier run are cleared first, so TraLai only ever restores
            // copies made in this run.
            XoaThuMucLui(lui);
            Directory.CreateDirectory(lui);

            foreach (string nguon in Directory.EnumerateFiles(thuMucMoi, "*", SearchOption.AllDirectories))
            {
                string rel = Path.GetRelativePath(thuMucMoi, nguon);
                // Recorded before any step for this file, so an error message can name the file
                // even when the failure happens while backing it up.
                dangXuLy = rel;
                string dich = Path.Combine(thuMucCai, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(dich)!);

                // Only files that already exist are backed up. A file missing from the backup
                // tells TraLai that the file was new and must be deleted.
                if (File.Exists(dich))
                {
                    string noiCat = Path.Combine(lui, rel);
                    Directory.CreateDirectory(Path.GetDirectoryName(noiCat)!);
                    ThuLai(() => File.Copy(dich, noiCat, overwrite: true), ngu);
                }

                // The new content is first copied fully to a sibling temp file and then moved over
                // the target. A failed copy therefore leaves the installed file intact, and the
                // temp path is remembered so rollback can delete a leftover.
                string tam = dich + DuoiTam;
                tamDangXuLy = tam;
                ThuLai(() =>
                {
                    GoCoChiDoc(tam);
                    File.Copy(nguon, tam, overwrite: true);
                }, ngu);

                ThuLai(() =>
                {
                    // Attributes are reset to Normal so a read-only target does not block the
                    // overwriting move.
                    if (File.Exists(dich)) File.SetAttributes(dich, FileAttributes.Normal);
                    File.Move(tam, dich, overwrite: true);
                }, ngu);
                // Cleared only after the move succeeds, because the temp file no longer exists
                // once it has been moved.
                tamDangXuLy = null;

                daThay.Add(rel);
            }
            // Also runs inside the try, so an exception from HopNhatCatalog.SauKhiThay rolls back
            // every replaced file too. Its returned text becomes GhiChu.
            string ghi = HopNhatCatalog.SauKhiThay(thuMucMoi, thuMucCai, lui);
            return new KetQuaThay(true, daThay.Count, "", false, ghi);
        }
        catch (Exception ex)
        {
            bool khoiPhuc = TraLai(lui, thuMucCai, daThay, tamDangXuLy, ngu);
            // The file number is counted from 1, e.g. two files done means the third failed. If
            // the failure happened before the loop, dangXuLy is null and the message names no
            // file.
            string loi = ThongDiepLoi(dangXuLy, daThay.Count + 1, ex);
            return new KetQuaThay(false, daThay.Count, loi, khoiPhuc);
        }
    }

    private static string ThongDiepLoi(string? rel, int thuTu, Exception ex)
    {
        // Backslashes are normalised first, so "mcp\x.dll" and "mcp/x.dll" both match,
        // case-insensitively.
        bool tepCau = rel != null && rel.Replace('\\', '/')
            .StartsWith("mcp/", StringComparison.OrdinalIgnoreCase);
        // Under mcp/, any IOException or access error gets the held-open message, not only the
        // three held-file codes. Elsewhere, only LaLoiTepBiGiu errors get it, and everything else
        // falls back to the exception text.
        if (tepCau && ex is IOException or UnauthorizedAccessException)
            return $"Thay tệp hỏng ở tệp thứ {thuTu} ({rel}): tệp của cầu tự động hoá (mcp\\) " +
                   "đang bị một ứng dụng khác giữ mở — thường là một ứng dụng AI đang nối vào ZalleTia (Claude Desktop, Claude Code…). " +
                   "Đóng hẳn ứng dụng đó rồi thử cập nhật lại.";
        if (rel != null && LaLoiTepBiGiu(ex))
            return $"Thay tệp hỏng ở tệp thứ {thuTu} ({rel}): Windows không cho ghi đè tệp này, " +
                   "thường vì một chương trình khác đang giữ nó (một cửa sổ ZalleTia còn mở, cầu tự động hoá mcp\\ hoặc trình quét virus); đã chờ và thử lại vài lần vẫn chưa được. " +
                   "Đóng hết ZalleTia rồi thử cập nhật lại.";
        return rel == null ? $"Thay tệp hỏng ở tệp thứ {thuTu}: {ex.Message}"
                            : $"Thay tệp hỏng ở tệp thứ {thuTu} ({rel}): {ex.Message}";
    }

    /// <summary>
    /// Walks every replaced file: it copies the backup back when one exists, and otherwise deletes
    /// the file because it was new. Then it removes a leftover temp file. The first step that still
    /// fails after retries stops the rollback and yields false, leaving later files unrestored.
    /// </summary>
    private static bool TraLai(string lui, string thuMucCai, List<string> daThay,
        string? tamDangXuLy, Action<TimeSpan> ngu)
    {
        try
        {
            foreach (string rel in daThay)
            {
                string cu = Path.Combine(lui, rel);
                string dich = Path.Combine(thuMucCai, rel);
                if (File.Exists(cu))
                    ThuLai(() => { GoCoChiDoc(dich); File.Copy(cu, dich, overwrite: true); }, ngu);
                else
                    ThuLai(() => XoaTep(dich), ngu);
            }
            if (tamDangXuLy != null)
                ThuLai(() => XoaTep(tamDangXuLy), ngu);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Clears only the read-only bit and keeps the other attributes. A missing file is a no-op.
    /// </summary>
    private static void GoCoChiDoc(string duongDan)
    {
        if (!File.Exists(duongDan)) return;
        var a = File.GetAttributes(duongDan);
        if ((a & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
            File.SetAttributes(duongDan, a & ~FileAttributes.ReadOnly);
    }

    private static void XoaTep(string duongDan)
    {
        if (!File.Exists(duongDan)) return;
        GoCoChiDoc(duongDan);
        File.Delete(duongDan);
    }

    private static void XoaThuMucLui(string lui)
    {
        if (!Directory.Exists(lui)) return;
        // Every file is set to Normal first so that read-only backups do not stop the recursive
        // delete.
        foreach (string f in Directory.EnumerateFiles(lui, "*", SearchOption.AllDirectories))
            File.SetAttributes(f, FileAttributes.Normal);
        Directory.Delete(lui, recursive: true);
    }

    /// <summary>
    /// Best-effort cleanup: IO and access errors are swallowed, so the backup may remain. Other
    /// exception types still propagate.
    /// </summary>
    public static void DonThuMucLui(string thuMucCai)
    {
        try { XoaThuMucLui(Path.Combine(thuMucCai, ThuMucLui)); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}

public static class ChinhSachCapNhat
{
    /// <summary>
    /// True only for the three states between finding a new version and having it ready.
    /// </summary>
    public static bool PhaiEp(TrangThaiCapNhat trangThai) => trangThai is
        TrangThaiCapNhat.CoBanMoi or TrangThaiCapNhat.DangTai or TrangThaiCapNhat.SanSang;

    /// <summary>Thời gian hộp ép cập nhật canh trước khi trao quyền huỷ lượt tải.</summary>
    public static readonly TimeSpan LanGac = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Số lần trao quyền huỷ cần làm lúc này: một lần, khi dịch vụ còn giữ quyền, chưa trao lần nào
    /// và hộp đã canh quá <see cref="LanGac"/>; còn lại 0.
    /// </summary>
    public static int TraQuyenMatLanGac(TimeSpan daTroi, bool laNguoiTrao, int soTraQuyen) =>
        laNguoiTrao && soTraQuyen == 0 && daTroi >= LanGac ? 1 : 0;
}

public sealed class DichVuCapNhat
{
    public const string DiaChiBanTinMacDinh = "https://updates.example/cap-nhat.json";
    public const string BienDiaChiBanTin = "ZALLETIA_CAPNHAT_JSON";

    public string Loi { get; private set; } = "";

    /// <summary>
    /// A non-blank environment variable, trimmed, overrides the built-in feed address.
    /// </summary>
    public static string DiaChiBanTin()
    {
        string? tuBien = Environment.GetEnvironmentVariable(BienDiaChiBanTin);
        if (!string.IsNullOrWhiteSpace(tuBien)) return tuBien.Trim();
        return DiaChiBanTinMacDinh;
    }

    /// <summary>
    /// When the environment variable is set, it replaces the whole query address, so phienBan,
    /// maMay and maMoi are ignored.
    /// </summary>
    public static string DiaChiHoi(string phienBan, string maMay, bool maMoi)
    {
        string? tuBien = Environment.GetEnvironmentVariable(BienDiaChiBanTin);
        if (!string.IsNullOrWhiteSpace(tuBien)) return tuBien.Trim();
        return ThongKeApp.DiaChiHoi(phienBan, maMay, maMoi, null);
    }

    public TrangThaiCapNhat TrangThai { get; private set; }
    public BanTinCapNhat? BanTin { get; private set; }
    public string? ThuMucBanMoi { get; private set; }

    public long DaTai { get; private set; }

    /// <summary>Quyền huỷ lượt tải đang chạy.</summary>
    public ChuHuyTai ChuHuyTai { get; } = new();

    /// <summary>Lượt tải đang (hoặc đã dừng) ở chặng mạng, trước khi gói về đủ.</summary>
    public bool TrongNetwork { get; private set; }
    public long TongTai { get; private set; }

    private readonly Func<string, CancellationToken, Task<string>> _layChu;
    private readonly Func<string, CancellationToken, Task<Stream>> _layLuong;
    private readonly string _thuMucLamViec;

    /// <summary>
    /// All network access goes only through these two delegates, so the service can run against any
    /// text and stream source.
    /// </summary>
    public DichVuCapNhat(
        Func<string, CancellationToken, Task<string>> layChu,
        Func<string, CancellationToken, Task<Stream>> layLuong,
        string thuMucLamViec)
    {
        _layChu = layChu;
        _layLuong = layLuong;
        _thuMucLamViec = thuMucLamViec;
    }

    public static DichVuCapNhat DungVoiMang(string thuMucLamViec, HttpClient? khach = null)
    {
        // A client passed in by the caller is used as is. The 20 s timeout and User-Agent apply
        // only to a client created here.
        HttpClient http = khach ?? new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        if (khach == null)
            http.DefaultRequestHeaders.UserAgent.TryParseAdd(ThongKeApp.UserAgent(ProductInfo.Version));
        return new DichVuCapNhat(
            (dc, h) => http.GetStringAsync(dc, h),
            async (dc, h) =>
            {
                // ResponseHeadersRead returns once headers arrive, so the body is streamed rather
                // than buffered. A non-success status throws before any stream is returned.
                var ph = await http.GetAsync(dc, HttpCompletionOption.ResponseHeadersRead, h)
                                   .ConfigureAwait(false);
                ph.EnsureSuccessStatusCode();
                return await ph.Content.ReadAsStreamAsync(h).ConfigureAwait(false);
            },
            thuMucLamViec);
    }

    /// <summary>
    /// Moves TrangThai from DangHoi to Hong (fetch or parse failure, including cancellation),
    /// DangDung (not newer) or CoBanMoi. BanTin is stored even when it is not newer. Returns true
    /// only for CoBanMoi.
    /// </summary>
    public async Task<bool> Hoi(string phienBanDangChay, string diaChiBanTin, CancellationToken huy = default)
    {
        TrangThai = TrangThaiCapNhat.DangHoi;
        Loi = "";
        try
        {
            string json = await _layChu(diaChiBanTin, huy).ConfigureAwait(false);
            BanTinCapNhat? ban = BanTinCapNhat.Doc(json, out string thongDiep);
            if (ban == null)
            {
                TrangThai = TrangThaiCapNhat.Hong;
                Loi = thongDiep;
                return false;
            }
            BanTin = ban;
            if (!BanTinCapNhat.MoiHon(ban.PhienBan, phienBanDangChay))
            {
                TrangThai = TrangThaiCapNhat.DangDung;
                return false;
            }
            TrangThai = TrangThaiCapNhat.CoBanMoi;
            return true;
        }
        catch (Exception ex)
        {
            TrangThai = TrangThaiCapNhat.Hong;
            Loi = "Không hỏi được bản cập nhật: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Requires a successful Hoi first, because BanTin supplies the package address and declared
    /// size. It ends in SanSang with ThuMucBanMoi set, or in Hong with Loi explaining why.
    /// </summary>
    public async Task<bool> TaiVaChuanBi(Action? khiDoiTienDo = null, CancellationToken huy = default)
    {
        if (BanTin == null)
        {
            TrangThai = TrangThaiCapNhat.Hong;
            Loi = "Chưa hỏi máy chủ thì chưa có gì để tải.";
            return false;
        }

        TrangThai = TrangThaiCapNhat.DangTai;
        DaTai = 0;
        // ChuHuyTai is reset and linked with the caller's token, so either one cancels this
        // download. The linked source is disposed when the method returns.
        ChuHuyTai.LamMoi();
        using var huyGop = CancellationTokenSource.CreateLinkedTokenSource(huy, ChuHuyTai.Token);
        TrongNetwork = true;
        // Starts from the declared size. The progress callback then overwrites DaTai and TongTai
        // with the downloader's own figures.
        TongTai = BanTin.CoByte;

        KetQuaTai tai = await BoTaiGoiCapNhat.TaiVaDoiChieu(
            BanTin,
            _thuMucLamViec,
            h => _layLuong(BanTin.DiaChiTep, h),
            (da, tong) => { DaTai = da; TongTai = tong; khiDoiTienDo?.Invoke(); },
            huyGop.Token).ConfigureAwait(false);

        if (!tai.ThanhCong)
        {
            TrangThai = TrangThaiCapNhat.Hong;
            Loi = tai.Loi;
            return false;
        }
        // Left true on a failed download, so TrongNetwork still reports that the run stopped
        // during the network stage.
        TrongNetwork = false;

        KetQuaGiaiNen g = BoGiaiNenGoi.GiaiNen(
            tai.DuongDanGoi, Path.Combine(_thuMucLamViec, "ban-moi"));
        if (!g.ThanhCong)
        {
            TrangThai = TrangThaiCapNhat.Hong;
            Loi = g.Loi;
            return false;
        }
        // Deleting the package is best effort; an IOException leaves it in place.
        try { File.Delete(tai.DuongDanGoi); } catch (IOException) { }

        string? coTrongGoi = PhienBanTrongGoi(g.ThuMucBanMoi);
        // The check only applies when VERSION.txt yields a version. A missing or unreadable file
        // accepts the package without checking. The comparison is ordinal, so "1.2.3" and "1.2.03"
        // differ.
        if (coTrongGoi is not null && !string.Equals(coTrongGoi, BanTin.PhienBan, StringComparison.Ordinal))
        {
            TrangThai = TrangThaiCapNhat.Hong;
            Loi = $"Gói tải về không đúng bản đã khai: bản tin nói {BanTin.PhienBan}, trong gói là {coTrongGoi}.";
            return false;
        }

        ThuMucBanMoi = g.ThuMucBanMoi;
        TrangThai = TrangThaiCapNhat.SanSang;
        return true;
    }

    private static string? PhienBanTrongGoi(string thuMuc)
    {
        try
        {
            string tep = Path.Combine(thuMuc, "VERSION.txt");
            if (!File.Exists(tep)) return null;
            using var doc = new StreamReader(tep);
            string? dong = doc.ReadLine()?.Trim().TrimStart('\uFEFF');
            if (string.IsNullOrWhiteSpace(dong)) return null;
            Match m = Regex.Match(dong, @"(\d+\.\d+\.\d+)");
            return m.Success ? m.Groups[1].Value : null;
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    public string MoTa() => TrangThai switch
    {
        TrangThaiCapNhat.DangHoi => "Đang hỏi bản cập nhật…",
        TrangThaiCapNhat.DangDung => "Đang dùng bản mới nhất.",
        TrangThaiCapNhat.CoBanMoi => "Có bản " + BanTin?.PhienBan + " — đang tải…",
        TrangThaiCapNhat.DangTai => TongTai <= 0
            ? "Đang tải bản " + BanTin?.PhienBan + "…"
            : $"Đang tải bản {BanTin?.PhienBan}: {DaTai * 100 / TongTai}%",
        TrangThaiCapNhat.SanSang => "Đã tải xong bản " + BanTin?.PhienBan + " — bấm để khởi động lại và cập nhật",
        TrangThaiCapNhat.Hong => "Chưa cập nhật được: " + Loi,
        _ => "",
    };
}
