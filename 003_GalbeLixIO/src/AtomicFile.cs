using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace GalbeLix.IO;

/// <summary>
/// Ghi file an toàn: ghi ra file tạm rồi mới thay thế file đích.
/// <para>
/// Nếu không, sự cố GIỮA lúc ghi (mất điện, hết ổ đĩa, thao tác quá trễ)
/// sẽ để lại file đích bị cắt dở — mất luôn cả bản cũ. Ghi ra tạm
/// (<see cref="File.Replace(string,string,string?)"/> chỉ đổi tên ở
/// cấp đĩa nếu tạm và đích cùng thư mục) nên bản đích luôn là toàn bộ
/// bản cũ hoặc toàn bộ bản mới.
/// </para>
/// </summary>
public static class AtomicFile
{
    /// <summary>
    /// Ghi toàn bộ chuỗi vào file: kiểm chỗ trống TRƯỚC khi ghi, ghi ra file tạm
    /// cùng thư mục, ép xuống đĩa rồi thay thế file đích. Lỗi giữa chừng thì
    /// file tạm bị xoá và bản đích cũ giữ nguyên.
    /// </summary>
    public static void WriteAllText(string duongDan, string noiDung, Encoding? mahoa = null)
    {
        var thuMuc = Path.GetDirectoryName(Path.GetFullPath(duongDan));
        if (!string.IsNullOrEmpty(thuMuc))
        {
            Directory.CreateDirectory(thuMuc);
        }

        // UTF8 không BOM mặc định.
        var mh = mahoa ?? new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
        // Space is checked before any temp file is created, so a full disk fails with a clear
        // message and leaves nothing behind.
        KiemChoTrong(duongDan, mh.GetByteCount(noiDung));
        // Stale temp files from earlier crashed saves are removed first; files written within the
        // last hour are kept because another save may still own them.
        DonTamMoCoi(thuMuc ?? "");
        // The temp name sits beside the target so File.Replace and File.Move stay within one
        // volume; the random middle part keeps two saves of the same file from colliding.
        var tmp = duongDan + "." + Path.GetRandomFileName() + DuoiTam;
        try
        {
            // CreateNew: tạm trùng tên hiếm nhưng nếu có thì fail rõ ràng
            // thay vì âm thầm ghi đè như File.Create.
            using (var stream = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var writer = new StreamWriter(stream, mh))
            {
                writer.Write(noiDung);
                writer.Flush();
                // Without flushing to disk, the rename could reach the disk before the data and a
                // power cut would leave an empty or short target.
                stream.Flush(flushToDisk: true); // ép xuống đĩa — không còn nằm trên lazy-writer cache
            }
            // The replace runs only after the temp file is closed, because an open handle would
            // block the rename on Windows.
            ThayThe(tmp, duongDan);
        }
        catch
        {
            // On any failure the temp file is dropped and the exception is rethrown unchanged, so
            // the caller sees the original error and the old target stays untouched.
            XoaTamNeuCon(tmp);
            throw;
        }
    }

    /// <inheritdoc cref="WriteAllText"/>
    public static void WriteAllBytes(string duongDan, byte[] noiDung)
    {
        var thuMuc = Path.GetDirectoryName(Path.GetFullPath(duongDan));
        if (!string.IsNullOrEmpty(thuMuc))
        {
            Directory.CreateDirectory(thuMuc);
        }

        // The bytes are written exactly as given, so the space check can use the array length
        // directly.
        KiemChoTrong(duongDan, noiDung.Length);
        DonTamMoCoi(thuMuc ?? "");
        var tmp = duongDan + "." + Path.GetRandomFileName() + DuoiTam;
        try
        {
            using (var stream = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(noiDung, 0, noiDung.Length);
                stream.Flush(flushToDisk: true);
            }
            ThayThe(tmp, duongDan);
        }
        catch
        {
            XoaTamNeuCon(tmp);
            throw;
        }
    }

    /// <summary>
    /// Chỗ tạm cho một <b>lần ghi dần</b> — nơi gọi tự ghi vào file tạm này thay vì
    /// dựng cả file trong RAM. Tạm nằm cùng thư mục đích ⇒ chốt bằng
    /// <see cref="ChotTepTam"/> không chạm bản đích đến lúc ghi xong.
    /// </summary>
    public static string TenTamCho(string duongDan)
    {
        var thuMuc = Path.GetDirectoryName(Path.GetFullPath(duongDan));
        if (!string.IsNullOrEmpty(thuMuc))
        {
            Directory.CreateDirectory(thuMuc);
        }
        DonTamMoCoi(thuMuc ?? "");
        // The caller owns this path until it passes it to ChotTepTam or XoaTepTam; nothing here
        // deletes it.
        return duongDan + "." + Path.GetRandomFileName() + DuoiTam;
    }

    /// <summary>Chốt tạm lần ghi dần thành file đích (đảo an toàn: giữ bản cũ đến cuối).</summary>
    public static void ChotTepTam(string duongDanTam, string duongDanDich)
        => ThayThe(duongDanTam, duongDanDich);

    /// <summary>Bỏ tạm khi ghi lỗi giữa chừng — để bản đích cũ y nguyên.</summary>
    public static void XoaTepTam(string duongDanTam) => XoaTamNeuCon(duongDanTam);

    /// <summary>
    /// Chặn TRƯỚC khi ghi nếu đĩa không đủ chỗ — biến lỗi
    /// <c>IOException (disk full)</c> giữa chừng thành thông báo rõ ràng
    /// về dung lượng cần và dung lượng còn.
    /// </summary>
    private static void KiemChoTrong(string duongDan, long canBaoNhieuByte)
    {
        if (DuChoTrong(duongDan, canBaoNhieuByte, out var conLai))
        {
            return;
        }
        // For example, 1572864 bytes shows as "1.5"; the invariant culture keeps the decimal point
        // the same on every machine.
        string Mb(long c) => (c / 1024d / 1024d).ToString("0.#", CultureInfo.InvariantCulture);
        throw new IOException(
            $"Không đủ dung lượng đĩa để lưu: cần khoảng {Mb(canBaoNhieuByte)} MB, ổ đĩa còn {Mb(conLai)} MB. " +
            "Bản vẽ cũ vẫn còn nguyên — hãy dọn bớt đĩa rồi lưu lại.");
    }

    /// <summary>
    /// Thay nội dung đích bằng tạm. Nơi <see cref="File.Replace(string,string,string?)"/>
    /// không được hỗ trợ thì fallback "xoá đích rồi đổi tên": vẫn an toàn vì
    /// trước đó tạm đã được ghi XONG hoàn toàn.
    /// </summary>
    private static void ThayThe(string duongDanTam, string duongDanDich)
    {
        // With no existing target there is nothing to keep, so a plain move is enough;
        // File.Replace would throw here.
        if (!File.Exists(duongDanDich))
        {
            File.Move(duongDanTam, duongDanDich);
            return;
        }
        try
        {
            File.Replace(duongDanTam, duongDanDich, destinationBackupFileName: null);
        }
        catch (PlatformNotSupportedException)
        {
            // The fallback leaves a short window with no target at all, but the complete temp file
            // still sits on disk.
            File.Delete(duongDanDich);
            File.Move(duongDanTam, duongDanDich);
        }
    }

    private static void XoaTamNeuCon(string duongDanTam)
    {
        try
        {
            if (File.Exists(duongDanTam))
            {
                File.Delete(duongDanTam);
            }
        }
        catch
        {
            // Tạm rác sót lại, dọn lần sau — không làm hỏng thao tác, ko ném tiếp.
        }
    }

    private const string DuoiTam = ".mepotmp";

    /// <summary>
    /// Xoá các file tạm <c>*.mepotmp</c> còn sót trong <paramref name="thuMuc"/>
    /// (không đệ quy) mà thời điểm ghi cũ hơn <paramref name="quaHanGio"/> giờ.
    /// "Cũ" đo bằng THỜI ĐIỂM GHI chứ KHÔNG dùng giờ truy cập, vì nhiều máy tắt
    /// cập nhật giờ truy cập. <paramref name="quaHanGio"/>=0 → dọn mọi file tạm.
    /// Trả số file dọn được.
    /// </summary>
    public static int DonTamMoCoi(string thuMuc, double quaHanGio = 1.0)
    {
        if (string.IsNullOrWhiteSpace(thuMuc) || !Directory.Exists(thuMuc))
        {
            return 0;
        }

        // Math.Abs means a negative age counts the same as a positive one; with 0 every temp file
        // qualifies.
        var chotGoi = DateTime.UtcNow.AddHours(-Math.Abs(quaHanGio));
        var donDuoc = 0;
        try
        {
            // Reparse points are skipped so the sweep never follows or deletes through a link into
            // another folder.
            foreach (var duong in Directory.EnumerateFiles(
                thuMuc,
                "*" + ".mepotmp",
                new EnumerationOptions
                {
                    RecurseSubdirectories = false,
                    AttributesToSkip = FileAttributes.ReparsePoint
                }))
            {
                try
                {
                    if (File.GetLastWriteTimeUtc(duong) > chotGoi)
                    {
                        continue; // ghi gần đây — có thể đang được dùng
                    }
                    File.Delete(duong);
                    donDuoc++;
                }
                catch
                {
                    // đang khoá / mất quyền — để lượt sau, ko ném tiếp.
                }
            }
        }
        catch
        {
            // EnumerateFiles lỗi IO — ko làm hỏng thao tác ghi
        }
        return donDuoc;
    }

    /// <summary>
    /// Ổ đĩa chứa <paramref name="duongDan"/> còn đủ <paramref name="canBaoNhieuByte"/>
    /// byte cộng hệ số an toàn 10% hay không. Không xác định được thì coi là đủ.
    /// </summary>
    public static bool DuChoTrong(string duongDan, long canBaoNhieuByte, out long conLaiByte)
    {
        // The value stays -1 when the free space could not be read, and the method then returns
        // true.
        conLaiByte = -1;
        try
        {
            var goc = Path.GetPathRoot(Path.GetFullPath(duongDan));
            if (string.IsNullOrEmpty(goc))
            {
                return true; // đường dẫn lạ — đừng chặn
            }
            var mua = new DriveInfo(goc);
            if (!mua.IsReady)
            {
                return true;
            }
            conLaiByte = mua.AvailableFreeSpace;
            // The required size gets 10% headroom: 100 MB of content needs at least 110 MB free.
            return conLaiByte >= (long)(canBaoNhieuByte * 1.10);
        }
        catch
        {
            return true; // ko biết — đừng chặn
        }
    }
}
