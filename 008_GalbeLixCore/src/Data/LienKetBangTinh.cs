using System.Globalization;
using GalbeLix.Core.Entities;

namespace GalbeLix.Core.Data;

/// <summary>Kết quả của một lần cập nhật liên kết — không phải chuỗi văn xuôi để khách hàng/test đếm lỗi một cách ngẫu nhiên.</summary>
public sealed record KetQuaCapNhat(
    TrangThaiLienKet TrangThai,
    string ThongBao,
    int SoHangCu = 0,
    int SoHangMoi = 0,
    int SoCotCu = 0,
    int SoCotMoi = 0)
{
    /// <summary>Đã thay nội dung bảng hay chưa. Không-mất-dữ-liệu: mọi trạng thái ngoài <see cref="TrangThaiLienKet.ThanhCong"/>
    /// đều trả về <c>false</c> — bảng GIỮ NGUYÊN nội dung cũ.</summary>
    public bool DaDoi => TrangThai == TrangThaiLienKet.ThanhCong;
}

/// <summary>
/// Liên kết bảng tính / CSV ra bảng AutoCAD theo chiều đọc.
///
/// <para><b>Gắn liên kết ở đâu:</b> trong <see cref="CadTable.Properties"/> — túi khóa/giá trị chuỗi đã có sẵn trên đối tượng.
/// Không thêm trường vào <see cref="CadTable"/>. Túi này CŨNG chứa khóa do luồng nhập bảng tự sinh, nên liên kết dùng
/// namespace <c>LienKet.</c> để tách khỏi <see cref="Commands.TableImportCommand"/>.</para>
///
/// <para><b>Hợp đồng không-mất-dữ-liệu:</b> cập nhật CHỈ thay nội dung sau khi đọc xong, tách xong, và khuôn mẫu khớp. Tệp
/// mất, rỗng, lỗi đọc, đổi khuôn mẫu → báo lý do và GIỮ NGUYÊN bảng. Nhận khuôn mẫu mới phải qua cờ
/// <c>buocDoiKhuon</c> tường minh.</para>
/// </summary>
public static class LienKetBangTinh
{
    /// <summary>Tệp nguồn chụp lúc gắn liên kết. Có thể là đường dẫn tương đối theo thư mục bản vẽ (xem
    /// <see cref="RutGonDuongDan"/>) — đồng đội đổi tên thư mục dự án thì vẫn mở lại được.</summary>
    public const string KhoaNguon = "LienKet.Nguon";

    /// <summary>Số cột tại lúc gắn liên kết — mốc đối chiếu, đổi khi cập nhật.</summary>
    public const string KhoaSoCot = "LienKet.SoCot";

    /// <summary>Tiêu đề tại lúc gắn liên kết, ngăn bằng <see cref="NganTieuDe"/>. Đối chiếu khuôn mẫu hoàn toàn từ đây.</summary>
    public const string KhoaTieuDe = "LienKet.TieuDe";

    /// <summary>Mốc thời gian cập nhật gần nhất (UTC, "O").</summary>
    public const string KhoaCapNhatLuc = "LienKet.CapNhatLuc";

    /// <summary>Ngăn tiêu đề: 0x1F (Unit Separator) — ký tự điều khiển, gần như không xuất hiện thật trong một ô tiêu đề,
    /// không như dấu phẩy thường.</summary>
    public const char NganTieuDe = '\x1F';

    // ---- chụp / phục hồi trạng thái ----

    /// <summary>Chụp nội dung bảng trước khi đụng vào — đủ cho <see cref="PhucHoi"/>.</summary>
    public static AnhChupBang ChupBang(CadTable bang) =>
        new(bang.Rows, bang.Cols, bang.Cells.ToList(), new Dictionary<string, string>(bang.Properties, StringComparer.OrdinalIgnoreCase));

    /// <summary>Phục hồi ngược lại chính xác những gì <see cref="ChupBang"/> đã ghi.</summary>
    public static void PhucHoi(CadTable bang, AnhChupBang chup)
    {
        // Both the cell list and the property bag are copied again, so later edits to the table
        // cannot reach the snapshot and the same snapshot can be restored more than once. The bag
        // keeps the case-insensitive key comparer that ChupBang used.
        bang.Rows = chup.Rows;
        bang.Cols = chup.Cols;
        bang.Cells = chup.Cells.ToList();
        bang.Properties = new Dictionary<string, string>(chup.Properties, StringComparer.OrdinalIgnoreCase);
    }

    // ---- metadata liên kết ----

    public static bool CoLienKet(CadTable bang) => !string.IsNullOrWhiteSpace(LayNguonLuuTru(bang));

    /// <summary>Đường dẫn nguồn đang LƯU (có thể tương đối). Để giải ra đường dẫn TUYỆT ĐỐI cần biết bản vẽ ở đâu — xem
    /// <see cref="GiaiDuongDan(string, string)"/>.</summary>
    public static string LayNguonLuuTru(CadTable bang) =>
        bang.Properties.TryGetValue(KhoaNguon, out var nguon) ? nguon : "";

    public static string LayCapNhatLuc(CadTable bang) =>
        bang.Properties.TryGetValue(KhoaCapNhatLuc, out var moc) ? moc : "";

    /// <summary>Số cột tại lúc gắn liên kết — 0 nếu không liên kết hoặc khóa hỏng.</summary>
    public static int LaySoCotDaGhi(CadTable bang)
    {
        // A missing key and an unparsable value both give 0. CapNhat reads 0 as "no recorded
        // column count" and skips the layout check.
        if (!bang.Properties.TryGetValue(KhoaSoCot, out var raw)
            || !int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var soCot))
            return 0;
        return soCot;
    }

    /// <summary>Tiêu đề tại lúc gắn liên kết — mảng rỗng nếu không liên kết hoặc khóa rỗng.</summary>
    public static string[] LayTieuDeDaGhi(CadTable bang)
    {
        // An empty stored string returns an empty array rather than the one-element [""] that
        // Split would give. MoTaLechKhuon reads an empty array as "no headers recorded".
        if (!bang.Properties.TryGetValue(KhoaTieuDe, out var raw) || raw.Length == 0)
            return [];
        return raw.Split(NganTieuDe);
    }

    // ---- đường dẫn: lưu tương đối nếu được ----

    /// <summary>Rút gọn thành đường dẫn tương đối so với THƯ MỤC BẢN VẼ nếu có thể.
    /// <para>Nguồn tuyệt đối làm liên kết gãy ngay khi đổi máy/đổi tên ổ đĩa. So ở thư mục bản vẽ vì bản vẽ và bảng tính
    /// thường nằm trong cùng một thư mục dự án.</para>
    /// <para>Giả định: đường dẫn tương đối neo vào thư mục BẢN VẼ — cùng neo với <see cref="GiaiDuongDan(string, string)"/>.</para>
    /// </summary>
    public static string RutGonDuongDan(string? duongDanTep, string? duongDanBanVe)
    {
        // A null or blank path is stored as "", which CoLienKet treats as no link.
        var tep = (duongDanTep ?? "").Trim();
        if (tep.Length == 0)
            return "";

        var thuMucBanVe = ThuMucBanVe(duongDanBanVe);
        // A path that is already relative, or a drawing that has no folder yet, is stored exactly
        // as typed.
        if (thuMucBanVe is null || !Path.IsPathRooted(tep))
            return tep;

        try
        {
            var tuongDoi = Path.GetRelativePath(thuMucBanVe, tep);
            // GetRelativePath trả lại path gốc nguyên vẹn khi không lập được đường tương đối (khác gốc ổ) — khi đó giữ tuyệt
            // đối, đúng nghĩa "không lưu tương đối được thì lưu tuyệt đối".
            return Path.IsPathRooted(tuongDoi) ? tep : tuongDoi;
        }
        catch (ArgumentException)
        {
            // An unusable pair of paths falls back to storing the absolute path.
            return tep;
        }
    }

    /// <summary>Giải đường dẫn đã lưu ra đường dẫn HỆ THỐNG (OS-native) để đọc tệp. Đường dẫn tuyệt đối giữ nguyên; đường dẫn tương
    /// đối nối vào thư mục bản vẽ. Trả nguyên trạng nếu không giải được (chuỗi trống, không có thư mục bản vẽ) — lúc đó báo
    /// "thiếu đường dẫn" thay vì đọc nhầm tệp ở thư mục làm việc hiện tại.</summary>
    public static string GiaiDuongDan(string? nguonLuuTru, string? duongDanBanVe)
    {
        var nguon = (nguonLuuTru ?? "").Trim();
        if (nguon.Length == 0)
            return "";

        // An absolute path is only normalised, for example by collapsing ".." segments. The
        // drawing folder is not used.
        if (Path.IsPathRooted(nguon))
            return Path.GetFullPath(nguon);

        var thuMucBanVe = ThuMucBanVe(duongDanBanVe);
        // With no drawing folder the relative path comes back unchanged. CapNhat sees that it is
        // not rooted and reports ThieuDuongDanBanVe instead of reading relative to the working
        // directory.
        if (thuMucBanVe is null)
            return nguon;

        try
        {
            return Path.GetFullPath(Path.Combine(thuMucBanVe, nguon));
        }
        catch (ArgumentException)
        {
            return nguon;
        }
    }

    /// <summary>Giải đường dẫn nguồn đang lưu của bảng — xem <see cref="GiaiDuongDan(string, string)"/>.</summary>
    public static string GiaiDuongDan(CadTable bang, string? duongDanBanVe) => GiaiDuongDan(LayNguonLuuTru(bang), duongDanBanVe);

    // ---- khuôn mẫu ----

    /// <summary>
    /// Kích thước / tiêu đề của khuôn mẫu. Chiều rộng = hàng DÀI NHẤT (file lệch bề rộng vẫn đọc được, dùng bề rộng thấp
    /// nhất sẽ cắt mất dữ liệu hợp lệ). Tiêu đề ngắn hơn được đệm chuỗi rỗng ở ĐUÔI cho đủ chiều rộng đó.
    /// </summary>
    public static (int SoCot, string[] TieuDe) DocKhuonMau(string[][] o)
    {
        // An empty source gives 0 columns and no headers.
        if (o.Length == 0)
            return (0, []);

        // Rows of 3, 5 and 4 cells give 5 columns. A 3-cell header row is padded with two trailing
        // "".
        var soCot = o.Max(h => h.Length);
        var tieuDe = o[0];
        var dem = new string[soCot];
        for (var i = 0; i < soCot; i++)
            dem[i] = i < tieuDe.Length ? tieuDe[i] : "";
        return (soCot, dem);
    }

    // ---- viết / xoá liên kết ----

    public static void GhiLienKet(CadTable bang, string duongDanTep, string? duongDanBanVe, string[][] o)
    {
        var (soCot, tieuDe) = DocKhuonMau(o);
        // All four keys are overwritten, so relinking replaces the baseline in full. The count and
        // the time are written in invariant culture.
        bang.Properties[KhoaNguon] = RutGonDuongDan(duongDanTep, duongDanBanVe);
        bang.Properties[KhoaSoCot] = soCot.ToString(CultureInfo.InvariantCulture);
        bang.Properties[KhoaTieuDe] = string.Join(NganTieuDe, tieuDe);
        bang.Properties[KhoaCapNhatLuc] = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
    }

    public static void GoLienKet(CadTable bang)
    {
        // Only the LienKet. keys are removed. Keys written by the table import flow stay.
        bang.Properties.Remove(KhoaNguon);
        bang.Properties.Remove(KhoaSoCot);
        bang.Properties.Remove(KhoaTieuDe);
        bang.Properties.Remove(KhoaCapNhatLuc);
    }

    // ---- đồng bộ nội dung ----

    /// <summary>
    /// Đổ <paramref name="o"/> vào bảng: số hàng = số hàng nguồn, số cột = hàng dài nhất. Mọi ô được ghi lại; hàng ngắn
    /// hơn được đệm chuỗi rỗng.
    /// </summary>
    public static void DoNoiDung(CadTable bang, string[][] o)
    {
        var soHang = o.Length;
        var soCot = o.Length == 0 ? 0 : o.Max(h => h.Length);

        bang.Rows = soHang;
        bang.Cols = soCot;

        // This runs after Rows and Cols are set and before any SetCell write.
        bang.EnsureCellCapacity();

        for (var i = 0; i < soHang; i++)
        {
            var hang = o[i];
            for (var j = 0; j < soCot; j++)
                bang.SetCell(i, j, j < hang.Length ? hang[j] : ""); // hàng ngắn → đệm chuỗi rỗng
        }
    }

    /// <summary>Đọc lại bảng từ tệp nguồn và thay nội dung.
    /// <para>Nguồn lấy từ <see cref="LayNguonLuuTru"/>. Bảng chưa gắn liên kết → báo, không đổi gì. Đường dẫn lưu tương đối
    /// được giải bằng <paramref name="duongDanBanVe"/>; tuyệt đối thì giữ nguyên.</para>
    /// <para><paramref name="docTep"/> chèn đường đọc tệp — mặc định đọc bằng <see cref="File"/>. Tệp mất, không đọc được
    /// hoặc rỗng → báo lý do, bảng giữ nguyên.</para>
    /// <para>Đổi số cột so với lần gắn liên kết gần nhất hoặc đổi tiêu đề mà không bật cờ
    /// <paramref name="buocDoiKhuon"/> → từ chối, bảng giữ nguyên. Mốc đối chiếu là <see cref="KhoaSoCot"/> +
    /// <see cref="KhoaTieuDe"/>.</para>
    /// </summary>
    public static KetQuaCapNhat CapNhat(CadTable bang, string? duongDanBanVe,
        Func<string, string>? docTep = null, bool buocDoiKhuon = false)
    {
        var nguon = LayNguonLuuTru(bang);
        // A whitespace-only source counts as no link.
        if (string.IsNullOrWhiteSpace(nguon))
            return new KetQuaCapNhat(TrangThaiLienKet.KhongCoLienKet, "bảng này chưa gắn liên kết tệp ngoài — chạy DATALINK để gắn trước.");

        var tep = GiaiDuongDan(nguon, duongDanBanVe);
        // The resolved path stays relative only when the drawing folder is unknown or could not be
        // combined, so it cannot be opened reliably.
        if (!Path.IsPathRooted(tep))
            return new KetQuaCapNhat(TrangThaiLienKet.ThieuDuongDanBanVe,
                $"liên kết ghi đường dẫn tương đối \"{nguon}\" nhưng bản vẽ chưa được lưu nên chưa biết lấy gốc ở đâu — lưu bản vẽ rồi chạy lại.");

        // Đọc + tách TRƯỚC khi đụng vào bảng: mọi đường lỗi dưới đây giữ nguyên nội dung cũ.
        string noiDung;
        string[][] o;
        try
        {
            // An injected reader skips the File.Exists check. Its missing-file and IO exceptions
            // are handled by the catches below.
            if (docTep is not null)
                noiDung = docTep(tep);
            else
            {
                // The existence check gives the longer hint. The catches still cover a file that
                // disappears between the check and the read.
                if (!File.Exists(tep))
                    return new KetQuaCapNhat(TrangThaiLienKet.MatTep,
                        $"không tìm thấy tệp nguồn \"{tep}\" — bảng giữ nguyên nội dung cũ, chưa xoá gì. "
                        + "Chép tệp về đúng chỗ rồi chạy lại, hoặc chạy DATALINK để trỏ sang tệp khác.");
                noiDung = File.ReadAllText(tep);
            }
        }
        catch (FileNotFoundException)
        {
            // FileNotFoundException and DirectoryNotFoundException derive from IOException, so
            // their catches must stay ahead of it.
            return new KetQuaCapNhat(TrangThaiLienKet.MatTep,
                $"không tìm thấy tệp nguồn \"{tep}\" — bảng giữ nguyên nội dung cũ, chưa xoá gì.");
        }
        catch (DirectoryNotFoundException)
        {
            return new KetQuaCapNhat(TrangThaiLienKet.MatTep,
                $"không tìm thấy thư mục chứa tệp nguồn \"{tep}\" — bảng giữ nguyên nội dung cũ, chưa xoá gì.");
        }
        catch (IOException loi)
        {
            return new KetQuaCapNhat(TrangThaiLienKet.LoiDoc,
                $"không đọc được tệp nguồn \"{tep}\" — {loi.Message}. Bảng giữ nguyên nội dung cũ.");
        }
        catch (UnauthorizedAccessException loi)
        {
            return new KetQuaCapNhat(TrangThaiLienKet.LoiDoc,
                $"không có quyền đọc tệp nguồn \"{tep}\" — {loi.Message}. Bảng giữ nguyên nội dung cũ.");
        }

        // Parsing happens after the read and before any change to the table.
        o = Commands.TableImportCommand.ParseCsv(noiDung);

        // A file whose cells are all blank counts as empty. The table is kept rather than cleared.
        if (KhongCoDuLieu(o))
            return new KetQuaCapNhat(TrangThaiLienKet.TepRong,
                $"tệp nguồn \"{tep}\" rỗng — bảng giữ nguyên nội dung cũ, không xoá theo.");

        var (soCot, tieuDe) = DocKhuonMau(o);
        var soCotCu = LaySoCotDaGhi(bang);
        var tieuDeCu = LayTieuDeDaGhi(bang);
        // The old row count must be read before DoNoiDung overwrites Rows.
        var soHangCu = bang.Rows;

        // A stored count of 0 means no recorded layout, so any layout is accepted. With
        // buocDoiKhuon set, the new count and headers become the baseline below.
        if (!buocDoiKhuon && soCotCu > 0)
        {
            var loi = MoTaLechKhuon(soCotCu, tieuDeCu, soCot, tieuDe);
            if (loi is not null)
                return new KetQuaCapNhat(TrangThaiLienKet.LechKhuonMau,
                    $"tệp nguồn \"{tep}\" đã đổi khuôn mẫu — {loi}. Bảng giữ nguyên nội dung cũ. "
                    + "Chạy DATALINKUPDATE B để nhận khuôn mẫu mới, hoặc sửa lại tệp nguồn cho khớp.",
                    soHangCu, o.Length, soCotCu, soCot);
        }

        // This is the only path that changes the table. The baseline keys are rewritten after the
        // content, so they describe what was just written.
        DoNoiDung(bang, o);
        bang.Properties[KhoaSoCot] = soCot.ToString(CultureInfo.InvariantCulture);
        bang.Properties[KhoaTieuDe] = string.Join(NganTieuDe, tieuDe);
        bang.Properties[KhoaCapNhatLuc] = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);

        // 10 rows before and 12 now gives "10 → 12 hàng". An unchanged count gives just "12 hàng".
        var moTa = soHangCu == o.Length ? $"{o.Length} hàng" : $"{soHangCu} → {o.Length} hàng";
        return new KetQuaCapNhat(TrangThaiLienKet.ThanhCong,
            $"đã đọc lại \"{tep}\" — {moTa} × {soCot} cột.",
            soHangCu, o.Length, soCotCu, soCot);
    }

    /// <summary>Tả ngắn lý do khuôn thay đổi giữa lúc gắn liên kết và hiện tại, hoặc null nếu trùng khớp.
    /// Đổi cột thì nói cả số, đổi tiêu đề thì nói cột và giá trị mới — để người dùng biết thay cái gì thay vì chỉ báo "đã đổi".</summary>
    public static string? MoTaLechKhuon(int soCotCu, string[] tieuDeCu, int soCotMoi, string[] tieuDeMoi)
    {
        // Column count is checked first, and headers are compared only when the counts are equal.
        // Before 5 and now 3 gives "thiếu 2 cột (trước 5, nay 3)".
        if (soCotMoi < soCotCu)
            return $"thiếu {soCotCu - soCotMoi} cột (trước {soCotCu}, nay {soCotMoi})";
        if (soCotMoi > soCotCu)
            return $"thêm {soCotMoi - soCotCu} cột (trước {soCotCu}, nay {soCotMoi})";

        // Liên kết không ghi tiêu đề: không đối chiếu tiêu đề.
        if (tieuDeCu.Length == 0)
            return null;

        // The comparison is ordinal, so case matters. Only the first differing column is reported,
        // for example column 2 as "cột 2".
        for (var i = 0; i < soCotMoi && i < tieuDeCu.Length && i < tieuDeMoi.Length; i++)
            if (!string.Equals(tieuDeCu[i], tieuDeMoi[i], StringComparison.Ordinal))
                return $"cột {i + 1} đổi tiêu đề \"{tieuDeCu[i]}\" → \"{tieuDeMoi[i]}\"";
        return null;
    }

    /// <summary>Tệp rỗng hoặc chỉ toàn ô trắng.</summary>
    public static bool KhongCoDuLieu(string[][] o) =>
        o.Length == 0 || o.All(h => h.Length == 0 || h.All(string.IsNullOrWhiteSpace));

    /// <summary>Thư mục bản vẽ, hoặc null khi <paramref name="duongDanBanVe"/> trống (bản vẽ chưa lưu lần nào, chưa biết lấy
    /// gốc ở đâu) hoặc không đọc được thành đường dẫn.</summary>
    private static string? ThuMucBanVe(string? duongDanBanVe)
    {
        // A drawing that has never been saved has no path, so relative sources cannot be anchored.
        if (string.IsNullOrWhiteSpace(duongDanBanVe))
            return null;
        try
        {
            // A relative drawing path is resolved against the current directory. A root path has
            // no parent folder and gives null.
            var thuMuc = Path.GetDirectoryName(Path.GetFullPath(duongDanBanVe));
            return string.IsNullOrEmpty(thuMuc) ? null : thuMuc;
        }
        catch (ArgumentException)
        {
            return null;
        }
        catch (NotSupportedException)
        {
            return null;
        }
        catch (PathTooLongException)
        {
            return null;
        }
    }

}
