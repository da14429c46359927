using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GalbeLix.Core.Assist;
using GalbeLix.Core.Entities;

namespace GalbeLix.Core.TuDongHoa;

/// <summary>
/// Đầu vào của cổng: nhận một dòng JSON-RPC, kiểm token, hỏi khách, gọi ứng dụng, viết lại kết quả thành JSON-RPC.
///
/// Mọi việc đụng tới bản vẽ, lệnh hay khung nhìn đều chạy trên luồng giao diện qua
/// <see cref="INoiUngDung.TrenLuongGiaoDien{T}"/>. Bộ điều phối chỉ giữ phần mang tính giao thức:
/// đọc tham số, kiểm token, hỏi ý khách bằng ô duyệt trong cửa sổ, rồi gọi cái đã có.
/// </summary>
public sealed class BoDieuPhoi : IXuLyDong
{
    private readonly INoiUngDung _noi;
    private readonly string _maBiMat;
    private readonly TimeSpan _choDuyet;
    /// <summary>
    /// Serialises run_commands, open_drawing and save_drawing, so only one approval prompt is
    /// pending and only one change runs at a time. Each holder releases it in a finally, including
    /// on early error returns inside the try.
    /// </summary>
    private readonly SemaphoreSlim _hangDoiSua = new(1, 1);

    public BoDieuPhoi(INoiUngDung noi, string maBiMat, TimeSpan? choDuyet = null)
    {
        _noi = noi ?? throw new ArgumentNullException(nameof(noi));
        _maBiMat = maBiMat ?? throw new ArgumentNullException(nameof(maBiMat));
        // Without an explicit wait time the gateway uses CongThongTin.ChoDuyetMacDinh. The same
        // span bounds every approval and confirmation prompt.
        _choDuyet = choDuyet ?? CongThongTin.ChoDuyetMacDinh;
    }

    // ---------------------------------------------------------------- nhận một dòng, luôn trả một dòng hoặc im lặng

    /// <summary>
    /// Một dòng vào, một dòng ra. Trả chuỗi rỗng cho yêu cầu thông báo (không có id) — quy ước
    /// của JSON-RPC 2.0: không gửi gì về. Ngoại lệ không đổ ngược vào vòng nghe: mọi lỗi thành
    /// một dòng lỗi JSON-RPC.
    /// </summary>
    public async Task<string?> XuLyDongAsync(string dongJson, CancellationToken huy)
    {
        // Declared outside the try so the catch blocks can still echo the request id once parsing
        // has produced one. Before that point it stays null.
        JsonElement? id = null;
        try
        {
            var doc = ThongDiepJsonRpc.Doc(dongJson);
            id = doc.Id;
            if (!doc.HopLe)
                return ThongDiepJsonRpc.TraLoiLoi(doc.Id, doc.MaLoi, doc.ThongDiep ?? "Yêu cầu không hợp lệ.");

            var yc = doc.YeuCau!; // đã kiểm HopLe — không còn lối rỗng
            // A request with no id is a notification. It returns an empty string before the token
            // check and before any method is dispatched, so a notification never runs anything.
            if (yc.Id is not { } id1)
                return ""; // yêu cầu thông báo: không trả lời

            // The token is checked before the method name is looked at, so an unauthenticated
            // caller cannot even learn which methods exist.
            if (!MaBiMatKhop(yc.Token))
                return Loi(id, -32000, yc.Token is null
                    ? "Thiếu \"token\" ở mức cao nhất của yêu cầu — đọc trường token trong tệp cong.json của ZalleTia đang chạy."
                    : "Token không đúng — đọc lại trường token trong tệp cong.json của ZalleTia đang chạy (mã đổi mỗi lần mở lại).");

            return yc.Method switch
            {
                "list_commands"  => ListCommands(id),
                "run_commands"   => await RunCommandsAsync(id, yc.Params, huy).ConfigureAwait(false),
                "get_status"     => GetStatus(id),
                "get_entities"   => GetEntities(id, yc.Params),
                "get_view_image" => GetViewImage(id, yc.Params),
                "open_drawing"   => await OpenDrawingAsync(id, yc.Params, huy).ConfigureAwait(false),
                "save_drawing"   => await SaveDrawingAsync(id, yc.Params, huy).ConfigureAwait(false),
                _ => Loi(id, -32601, $"Không có phương thức \"{yc.Method}\". Cổng có: {string.Join(", ", TenPhuongThuc.TatCa)}."),
            };
        }
        catch (OperationCanceledException) when (huy.IsCancellationRequested)
        {
            return Loi(id, -32003, "Kết nối đã đóng — yêu cầu bị huỷ giữa chừng, không chạy tiếp.");
        }
        catch (Exception ex)
        {
            // Một phương thức gặp lỗi không được phép hạ cả cổng — lỗi đó về được tận tay AI bên ngoài.
            return Loi(id, -32003, $"Ứng dụng gặp lỗi khi xử lý: {ex.GetType().Name}: {ex.Message}");
        }
    }

    private static string Loi(JsonElement? id, int ma, string thongDiep) => ThongDiepJsonRpc.TraLoiLoi(id, ma, thongDiep);
    private static string KetQua(JsonElement? id, object ketQua) => ThongDiepJsonRpc.TraLoiKetQua(id, ketQua);

    // ---------------------------------------------------------------- token

    /// <summary>
    /// So trong thời gian cố định trên chuỗi UTF-8. Thiếu token hay token sai đều là −32000,
    /// mỗi trường hợp một thông điệp riêng.
    /// </summary>
    private bool MaBiMatKhop(string? token)
    {
        if (token is null) return false;
        var goc = Encoding.UTF8.GetBytes(token);
        var can = Encoding.UTF8.GetBytes(_maBiMat);
        // FixedTimeEquals already returns false for unequal lengths. The explicit length test
        // makes the early exit plain, and only the length can leak through timing.
        return goc.Length == can.Length && CryptographicOperations.FixedTimeEquals(goc, can);
    }

    // ---------------------------------------------------------------- đọc tham số có kiểu, báo lỗi có thể đọc

    private static bool ThamSoLaObject(JsonElement? ps, out string loi)
    {
        loi = "";
        // params may be absent. Every method then reads all of its options as missing and uses the
        // defaults.
        if (ps is null || ps.Value.ValueKind == JsonValueKind.Object) return true;
        loi = $"params phải là object, đang là {ThongDiepJsonRpc.TenKieu(ps.Value.ValueKind)}.";
        return false;
    }

    /// <summary>Số nguyên dương tuỳ chọn: thiếu hoặc null thì lấy mặc định, vượt trần thì lấy trần.</summary>
    private static bool DocSoEvrofen(
        JsonElement? ps, string ten, int macDinh, int toiThieu, int tran,
        out int giaTri, out string loi)
    {
        giaTri = macDinh;
        loi = "";
        // An explicit JSON null is treated like a missing key, so it falls back to the default
        // instead of raising a type error.
        if (ps is null || !ps.Value.TryGetProperty(ten, out var e) || e.ValueKind == JsonValueKind.Null)
            return true; // thiếu hoặc rõ ràng là null — lấy mặc định, không coi là gõ sai
        if (e.ValueKind != JsonValueKind.Number)
        {
            loi = $"params.{ten} phải là số nguyên dương, đang là {ThongDiepJsonRpc.TenKieu(e.ValueKind)}.";
            return false;
        }
        // Số thực: từ chối, đừng làm tròn — max=1000.5 không có nghĩa rõ ràng cho khách.
        if (!e.TryGetDouble(out var d) || !double.IsFinite(d) || d != Math.Floor(d))
        {
            loi = $"params.{ten} phải là số nguyên, đang là {e.GetRawText()}.";
            return false;
        }
        // Zero and negatives are rejected here, before clamping. The floor toiThieu therefore only
        // lifts positive values that are below it.
        if (d < 1)
        {
            loi = $"params.{ten} phải ≥ 1, đang là {e.GetRawText()}.";
            return false;
        }
        // Số rất lớn: bão hoà đến trần; nhỏ hơn tối thiểu thì nâng lên tối thiểu.
        giaTri = d >= tran ? tran : Math.Max(toiThieu, (int)d);
        return true;
    }

    private static bool DocChuoiBatBuoc(JsonElement? ps, string ten, out string giaTri, out string loi)
    {
        giaTri = "";
        loi = "";
        // Unlike DocChuoiTuyChon, an explicit null here is not treated as missing. It fails the
        // String kind check below and reports its type.
        if (ps is null || !ps.Value.TryGetProperty(ten, out var e))
        {
            loi = $"Thiếu params.{ten} (chuỗi).";
            return false;
        }
        if (e.ValueKind != JsonValueKind.String)
        {
            loi = $"params.{ten} phải là chuỗi, đang là {ThongDiepJsonRpc.TenKieu(e.ValueKind)}.";
            return false;
        }
        var s = e.GetString() ?? "";
        if (string.IsNullOrWhiteSpace(s))
        {
            loi = $"params.{ten} rỗng — cần một chuỗi có nội dung.";
            return false;
        }
        giaTri = s;
        return true;
    }

    /// <summary>
    /// Chuỗi tuỳ chọn (<paramref name="giaTri"/> <c>null</c> khi không gửi hoặc gửi null):
    /// nhưng nếu GỬI mà không phải chuỗi thì đó vẫn là lỗi −32602, không im lặng bỏ qua.
    /// </summary>
    private static bool DocChuoiTuyChon(JsonElement? ps, string ten, out string? giaTri, out string loi)
    {
        giaTri = null;
        loi = "";
        if (ps is null || !ps.Value.TryGetProperty(ten, out var e) || e.ValueKind == JsonValueKind.Null)
            return true;
        if (e.ValueKind != JsonValueKind.String)
        {
            loi = $"params.{ten} phải là chuỗi, đang là {ThongDiepJsonRpc.TenKieu(e.ValueKind)}.";
            return false;
        }
        giaTri = e.GetString();
        return true;
    }

    /// <summary>
    /// Counts only ActiveEntities. The before and after counts in run_commands and the counts in
    /// the status reply all use this same measure.
    /// </summary>
    private int DemDoiTuong() => _noi.Ctx.Document.ActiveEntities.Count();

    /// <summary>
    /// Có thay đổi chưa lưu: cờ "bẩn" do ứng dụng nối vào báo có, hoặc một nhóm hoàn tác đang mở
    /// còn thao tác chưa chốt.
    /// </summary>
    private bool CoThayDoiChuaLuu() =>
        (_noi.Ctx.IsDocumentDirty?.Invoke() ?? false) ||
        (_noi.Ctx.Undo.IsGrouping && _noi.Ctx.Undo.PendingGroupCount > 0);

    /// <summary>
    /// Every read goes through the UI thread. The false argument marks it as a read, while the
    /// change paths below pass true.
    /// </summary>
    private T Doc<T>(Func<T> viec) => _noi.TrenLuongGiaoDien(viec, false);

    /// <summary>
    /// Trims the line and collapses each run of whitespace (tabs and newlines included) into a
    /// single space. Example: "  LINE\t\t0,0 " becomes "LINE 0,0". The blocked-command check and
    /// the runner both see this normalised form.
    /// </summary>
    private static string ChuanHoaDong(string dong)
    {
        var sach = dong.Trim();
        if (sach.Length == 0) return "";
        var sb = new StringBuilder(sach.Length);
        var canDau = false;
        foreach (var c in sach)
        {
            if (char.IsWhiteSpace(c))
            {
                canDau = true;
                continue;
            }
            if (canDau && sb.Length > 0) sb.Append(' ');
            canDau = false;
            sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Chỉ nhận đường dẫn cục bộ tuyệt đối có tên ổ đĩa — đường dẫn mạng (UNC) và đường dẫn
    /// tương đối đều bị loại.
    /// </summary>
    private static bool KiemDuongDanCucBo(string duongDan, out string path, out string loi)
    {
        path = "";
        loi = "";
        var s = duongDan.Trim();
        // The invalid-character test runs first, so GetFullPath below is not handed a string it
        // would reject for that reason.
        if (s.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
        {
            loi = "params.path có ký tự không dùng được trong đường dẫn Windows.";
            return false;
        }
        // Both slash forms are checked because Windows accepts "//server/share" as UNC just as it
        // accepts the backslash form.
        if (s.StartsWith(@"\\", StringComparison.Ordinal) || s.StartsWith("//", StringComparison.Ordinal))
        {
            loi = @"params.path là đường dẫn mạng (UNC). Cổng chỉ nhận tệp trên ổ đĩa cục bộ, ví dụ ""C:\\BanVe\\nha.zalletia.json"".";
            return false;
        }
        // IsPathRooted("C:cho.zalletia.json") là true nhưng đó là đường dẫn tương đối theo thư mục
        // hiện tại của ổ C. Chỉ nhận đường dẫn tuyệt đối có rễ rõ ràng.
        if (!Path.IsPathFullyQualified(s))
        {
            loi = @"params.path phải là đường dẫn tuyệt đối có tên ổ đĩa, ví dụ ""C:\\BanVe\\nha.zalletia.json"" — cổng không giải đường dẫn tương đối.";
            return false;
        }
        string full, root;
        try
        {
            // GetFullPath resolves "..", so "C:\a\..\b.json" becomes "C:\b.json". The drive-letter
            // check below then runs on the resolved form.
            full = Path.GetFullPath(s);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            loi = "params.path không phải đường dẫn hợp lệ: " + e.Message;
            return false;
        }
        root = Path.GetPathRoot(full) ?? "";
        // Second guard after normalisation. Only a root of the form letter then colon is accepted;
        // a device path like "\\?\" is already refused by the UNC test above.
        if (root.Length < 2 || !char.IsLetter(root[0]) || root[1] != ':')
        {
            loi = "params.path phải nằm trên một ổ đĩa cục bộ (C:\\, D:\\…).";
            return false;
        }
        path = full;
        return true;
    }

    // ---------------------------------------------------------------- các phương thức

    // list_commands chỉ TRẢ DANH SÁCH, không chạy gì.

    private string ListCommands(JsonElement? id)
    {
        // Sorted case-insensitively, so the list order is stable from one call to the next.
        var danh = Doc(() => _noi.Engine.RegisteredNames.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList());
        // scriptTokens: "(ENTER)"/"(ESC)" là phím trong script, không phải tên lệnh.
        return KetQua(id, new KetQuaListCommands(danh, new[] { "(ENTER)", "(ESC)" }));
    }

    // ---------------------------------------------------------------- run_commands — một dòng = một Enter, xong thì chạy

    /// <summary>
    /// Hai bước trong một lượt:
    /// 1. Soát chuỗi <b>trước khi</b> hỏi khách: kiểu, độ dài, ENTER mở đầu, lệnh bị chặn qua cổng.
    /// 2. Hỏi khách bằng ô duyệt, đồng ý thì chạy bằng <see cref="AssistRunner"/> trên luồng giao diện.
    /// </summary>
    private async Task<string> RunCommandsAsync(JsonElement? id, JsonElement? ps, CancellationToken huy)
    {
        if (ps is null) return Loi(id, -32602, @"Thiếu params — cần {""lines"": [""LINE"", ""0,0"", ""1000,0"", ""(ENTER)""]}.");
        if (!ThamSoLaObject(ps, out var loiThamSo)) return Loi(id, -32602, loiThamSo);
        if (!ps.Value.TryGetProperty("lines", out var linesEl))
            return Loi(id, -32602, "Thiếu params.lines — mảng chuỗi, mỗi phần tử một dòng như gõ ở dòng lệnh.");
        if (linesEl.ValueKind != JsonValueKind.Array)
            return Loi(id, -32602, $@"params.lines phải là mảng chuỗi, đang là {ThongDiepJsonRpc.TenKieu(linesEl.ValueKind)}. Ví dụ: [""LINE"", ""0,0"", ""1000,0"", ""(ENTER)""].");
        // The line cap is checked before any line is read, so an oversized array is refused
        // without being enumerated.
        if (linesEl.GetArrayLength() > 10000)
            return Loi(id, -32602, $"params.lines có {linesEl.GetArrayLength()} dòng, quá trần {10000} dòng một lượt. Chia thành nhiều lượt run_commands.");

        // Từng dòng được soát ngay ở đây, trước khi ô duyệt hiện lên: kiểu không phải chuỗi,
        // dòng trắng và dòng quá dài đều thành lỗi rõ.
        var lines = new List<string>(linesEl.GetArrayLength());
        var i = 0;
        foreach (var dong in linesEl.EnumerateArray())
        {
            if (dong.ValueKind != JsonValueKind.String)
                return Loi(id, -32602, $@"params.lines[{i}] phải là chuỗi, đang là {ThongDiepJsonRpc.TenKieu(dong.ValueKind)}. Toạ độ cũng gửi dạng chuỗi (""1000,0""); muốn bấm Enter thì gửi ""(ENTER)"".");
            var s = dong.GetString() ?? "";
            // Dòng trắng không phải ENTER: muốn Enter thì gửi đúng "(ENTER)".
            if (string.IsNullOrWhiteSpace(s))
                return Loi(id, -32602, $@"params.lines[{i}] là chuỗi trắng — dòng trống không có nghĩa trên cổng; muốn bấm Enter thì gửi ""(ENTER)"", muốn Esc thì gửi ""(ESC)"".");
            if (s.Length > 4096)
                return Loi(id, -32602, $"params.lines[{i}] dài {s.Length} ký tự, quá trần {4096} ký tự một dòng.");
            // Only the normalised form of each line is kept. The blocked-command check, the
            // approval card and the runner all see the same text.
            lines.Add(ChuanHoaDong(s));
            i++;
        }
        if (lines.Count == 0) return Loi(id, -32602, "params.lines rỗng — cần ít nhất một dòng lệnh.");

        if (!DocChuoiTuyChon(ps, "summary", out var giaiThich, out var loiSummary))
            return Loi(id, -32602, loiSummary);
        if (giaiThich is not null && giaiThich.Trim().Length > 1000)
            return Loi(id, -32602, $"params.summary dài {giaiThich.Trim().Length} ký tự, quá trần {1000} ký tự — câu tóm tắt là một câu cho người đọc, không phải chỗ chứa dữ liệu.");
        // summary chỉ là câu hiển thị ở đầu ô duyệt; thiếu thì dùng câu mặc định.
        var moTa = string.IsNullOrWhiteSpace(giaiThich)
            ? $"Ứng dụng AI bên ngoài xin chạy {lines.Count} dòng lệnh"
            : ChuanHoaDong(giaiThich);

        // ENTER đứng trước mọi lệnh sẽ lặp lại lệnh khách gõ lần trước — cổng không kiểm được lệnh ấy.
        if (EnterTruocMoiLenh(lines))
            return Loi(id, -32602, "Dòng \"(ENTER)\" đứng trước mọi dòng lệnh sẽ lặp lại lệnh CUỐI CÙNG KHÁCH ĐÃ GÕ — cổng không thấy lệnh ấy để kiểm. Bỏ dòng này, hoặc mở đầu chuỗi bằng một tên lệnh.");

        // Lọc lệnh cấm trước khi hỏi khách, trên luồng giao diện.
        var cam = Doc(() => TimLenhCam(lines));
        if (cam is { } vi)
            return Loi(id, -32602, $"Dòng \"{vi.Dong}\" gọi lệnh {vi.Ten} — {vi.LyDo}. Cổng không chạy lệnh này qua run_commands vì thẻ duyệt không cho khách thấy tham số của nó; dùng open_drawing/save_drawing của cổng để mở và lưu tệp.");

        await _hangDoiSua.WaitAsync(huy).ConfigureAwait(false);
        try
        {
            // If a command is already in progress, the approval is forced to always prompt
            // (LuonHoi), because the lines would feed into that open command.
            var hethongLenh = Doc(() => !_noi.Engine.IsIdle);
            var yeu = new YeuCauChayLenh(lines, moTa) { LuonHoi = hethongLenh };
            var quyetDinh = await _noi.XinDuyetAsync(yeu, _choDuyet, huy).ConfigureAwait(false);
            switch (quyetDinh)
            {
                case QuyetDinhDuyet.TuChoi:
                    return Loi(id, -32001, "Khách đã bỏ, không chạy dòng nào.");
                case QuyetDinhDuyet.HetGio:
                    return Loi(id, -32002, $"Khách không trả lời ô duyệt trong {_choDuyet.TotalSeconds:0} giây, không chạy dòng nào.");
                default:
                    // Every answer except TuChoi and HetGio, including any value added later, runs
                    // the lines.
                    var kq = _noi.TrenLuongGiaoDien(() => ChayLenhTrenLuongGiaoDien(lines), true);
                    return KetQua(id, kq);
            }
        }
        finally
        {
            _hangDoiSua.Release();
        }
    }

    /// <summary>
    /// Tên lệnh quy về tên hệ thống (<c>ICadCommand.Name</c>) để so với bảng cấm — bí danh và tên
    /// đầy đủ ra cùng một tên. Chỉ dựng lệnh qua factory để đọc tên, không chạy. null nếu token
    /// không ứng với lệnh nào hoặc factory lỗi.
    /// </summary>
    private string? TenCanonical(string token)
    {
        if (token.Length == 0) return null;
        // Command tokens that do not resolve to a command (coordinates, options) return null and
        // are not blocked. The check can only catch names the engine knows.
        if (!_noi.Engine.TryResolveFactory(token, out var xuong)) return null;
        // The factory is invoked only to read Name. Any exception it throws means the name is
        // unknown, not that the request has failed.
        try { return xuong().Name; }
        catch { return null; }
    }

    /// <summary>
    /// true nếu dòng đầu tiên không phải "(ESC)" là "(ENTER)" — tức ENTER đứng trước mọi lệnh.
    /// </summary>
    private static bool EnterTruocMoiLenh(IReadOnlyList<string> lines)
    {
        foreach (var raw in lines)
        {
            if (string.Equals(raw, "(ESC)", StringComparison.OrdinalIgnoreCase))
                continue;
            return string.Equals(raw, "(ENTER)", StringComparison.OrdinalIgnoreCase);
        }
        return false;
    }

    /// <summary>
    /// Tìm dòng đầu tiên gọi lệnh bị cấm qua cổng, trên danh sách dòng đã chuẩn hoá; null nếu không có.
    /// </summary>
    private LenhBiChan? TimLenhCam(IReadOnlyList<string> lines)
    {
        foreach (var dong in lines)
        {
            var token = LenhCamQuaCong.TachTenLenh(dong);
            var ten = TenCanonical(token);
            if (ten is null) continue; // không nhận ra lệnh thì bỏ qua
            if (LenhCamQuaCong.BiCam(ten, out var lyDo))
                return new LenhBiChan(dong, ten, lyDo);
            // MULTIPLE bọc một lệnh khác: soát cả lệnh đứng sau nó.
            if (string.Equals(ten, "MULTIPLE", StringComparison.OrdinalIgnoreCase))
            {
                var ten2 = TenCanonical(LenhCamQuaCong.TachTenLenh(LenhCamQuaCong.TachDoiSo(dong)));
                if (ten2 is not null && LenhCamQuaCong.BiCam(ten2, out var lyDo2))
                    return new LenhBiChan(dong, ten2, lyDo2);
            }
        }
        return null;
    }

    /// <summary>Chạy sau khi khách đã đồng ý ở ô duyệt, trên luồng giao diện.</summary>
    private KetQuaRunCommands ChayLenhTrenLuongGiaoDien(IReadOnlyList<string> lines)
    {
        var thongBao = new List<string>();
        // Measured before the half-finished command is cancelled, so the difference includes
        // anything that the cancel itself removes.
        var demTrue = DemDoiTuong();
        AssistRunResult kq;
        // Gom thông báo của lệnh trong lúc chạy; thôi gom ngay khi chạy xong.
        using (_noi.GhiThongBao(thongBao.Add))
        {
            // Any command the user left half-finished is cancelled first, so the first line starts
            // a new command instead of answering the old prompt.
            _noi.Engine.HuyLenhDangDo(_noi.Ctx);
            kq = AssistRunner.Run(_noi.Engine, _noi.Ctx, lines);
        }
        // Redraw runs outside the capture block, so messages it raises are not reported as command
        // output.
        _noi.Ctx.Redraw();
        var demSau = DemDoiTuong();
        var engine = _noi.Engine;
        var dangMo = !engine.IsIdle;
        return new KetQuaRunCommands(
            "accepted", kq.LinesProcessed, kq.Errors, kq.Stopped, kq.StoppedAt,
            commandOpen: dangMo,
            activeCommand: dangMo ? engine.Active.Name : null,
            prompt: dangMo ? engine.Active.Prompt : null,
            messages: thongBao, entityCountBefore: demTrue, entityCountAfter: demSau);
    }

    private sealed record KetQuaListCommands(IReadOnlyList<string> commands, IReadOnlyList<string> scriptTokens);

    private sealed record KetQuaRunCommands(
        string decision,
        int linesRun,
        int errors,
        bool stopped,
        string? stoppedAt,
        bool commandOpen,
        string? activeCommand,
        string? prompt,
        IReadOnlyList<string> messages,
        int entityCountBefore,
        int entityCountAfter);

    /// <summary>Dòng gọi lệnh bị cấm qua cổng, tên hệ thống của lệnh và lý do cấm.</summary>
    private readonly record struct LenhBiChan(string Dong, string Ten, string LyDo);

    // ---------------------------------------------------------------- các phương thức đọc bản vẽ

    private sealed record TaiLieuStatus(
        string name,
        string path,
        bool dirty,
        int entityCount,
        int layerCount,
        string? currentLayer);

    /// <summary>Trạng thái ứng dụng và bản vẽ đang mở.</summary>
    private sealed record KetQuaStatus(
        string version,
        int protocol,
        bool trusted,
        string? activeCommand,
        string? prompt,
        TaiLieuStatus document,
        double[]? lastPoint);

    private sealed record KetQuaEntities(int total, bool truncated, IReadOnlyList<TomTatDoiTuong.MucDoiTuong> entities);

    private sealed record KetQuaViewImage(string format, int width, int height, string base64);

    private string GetStatus(JsonElement? id)
    {
        var kq = Doc(() =>
        {
            var engine = _noi.Engine;
            var doc = _noi.Ctx.Document;
            var dangMo = !engine.IsIdle;
            return new KetQuaStatus(
                version: ProductInfo.Version,
                protocol: 1,
                trusted: _noi.TinCay,
                activeCommand: dangMo ? engine.Active.Name : null,
                prompt: dangMo ? engine.Active.Prompt : null,
                document: new TaiLieuStatus(
                    doc.Name,
                    doc.FilePath,
                    CoThayDoiChuaLuu(),
                    DemDoiTuong(),
                    doc.Layers.Count,
                    doc.CurrentLayer?.Name),
                lastPoint: engine.LastPoint is { } p ? new[] { p.X, p.Y } : null);
        });
        return KetQua(id, kq);
    }

    /// <summary>
    /// Liệt kê đối tượng đang hiện, lọc theo lớp nếu có params.layer, tối đa params.max
    /// (mặc định 1000, trần 20000).
    /// </summary>
    private string GetEntities(JsonElement? id, JsonElement? ps)
    {
        if (!ThamSoLaObject(ps, out var loiThamSo)) return Loi(id, -32602, loiThamSo);
        if (!DocChuoiTuyChon(ps, "layer", out var tenLopLoc, out var loiLop))
            return Loi(id, -32602, loiLop);
        if (!DocSoEvrofen(ps, "max", 1000, 1, 20000, out var max, out var loiMax))
            return Loi(id, -32602, loiMax);

        var kq = Doc(() =>
        {
            var doc = _noi.Ctx.Document;
            var tenLop = new Dictionary<Guid, string>(doc.Layers.Count);
            // TryAdd keeps the first name if a layer id repeats, instead of throwing.
            foreach (var layer in doc.Layers) tenLop.TryAdd(layer.Id, layer.Name);

            IEnumerable<Entity> dangMo = doc.ActiveEntities;
            // The filter matches by name ignoring case, so every layer whose name differs only by
            // case is included. An unknown name gives zero entities, not an error.
            if (tenLopLoc is not null)
            {
                // So tên lớp không phân biệt hoa thường.
                var idLop = doc.Layers
                    .Where(l => string.Equals(l.Name, tenLopLoc, StringComparison.OrdinalIgnoreCase))
                    .Select(l => l.Id).ToHashSet();
                dangMo = dangMo.Where(e => idLop.Contains(e.LayerId));
            }

            // The full list is materialised so that total reports the real count, even when the
            // reply is cut at max. truncated is true only when entities were dropped.
            var all = dangMo.ToList();
            var list = new List<TomTatDoiTuong.MucDoiTuong>(Math.Min(all.Count, max));
            foreach (var e in all)
            {
                if (list.Count >= max) break;
                list.Add(TomTatDoiTuong.TomTat(e, tenLop));
            }
            return new KetQuaEntities(all.Count, all.Count > max, list);
        });
        return KetQua(id, kq);
    }

    /// <summary>
    /// Chụp khung nhìn ra PNG base64; width/height mặc định 1280×800, trong khoảng 16–4096.
    /// </summary>
    private string GetViewImage(JsonElement? id, JsonElement? ps)
    {
        if (!ThamSoLaObject(ps, out var loiThamSo)) return Loi(id, -32602, loiThamSo);
        if (!DocSoEvrofen(ps, "width", 1280, 16, 4096, out var rong, out var loiRong))
            return Loi(id, -32602, loiRong);
        if (!DocSoEvrofen(ps, "height", 800, 16, 4096, out var cao, out var loiCao))
            return Loi(id, -32602, loiCao);
        var anh = Doc(() => _noi.ChupKhungNhinPng(rong, cao));
        // A null or empty image is reported as an error rather than sent as an empty base64
        // string.
        if (anh is null || anh.Length == 0)
            return Loi(id, -32003, "Ứng dụng chưa vẽ được khung nhìn ra ảnh (canvas chưa sẵn sàng).");
        KetQuaViewImage ketQua = new("png", rong, cao, Convert.ToBase64String(anh));
        return KetQua(id, ketQua);
    }

    // ---------------------------------------------------------------- open_drawing / save_drawing

    private sealed record KetQuaOpen(bool ok, string path, int entityCount);
    private sealed record KetQuaSave(bool ok, string path, long bytes);

    /// <summary>
    /// Mở một tệp dự án cục bộ. Bản vẽ hiện tại có thay đổi chưa lưu hoặc lệnh đang dở thì hỏi
    /// khách trước; không có gì thì mở thẳng.
    /// </summary>
    private async Task<string> OpenDrawingAsync(JsonElement? id, JsonElement? ps, CancellationToken huy)
    {
        if (!ThamSoLaObject(ps, out var loiThamSo)) return Loi(id, -32602, loiThamSo);
        if (!DocChuoiBatBuoc(ps, "path", out var choRaw, out var loiPath))
            return Loi(id, -32602, loiPath + @" Ví dụ: {""path"": ""C:\\BanVe\\nha.zalletia.json""}.");
        if (!KiemDuongDanCucBo(choRaw, out var path, out var loiPath2))
            return Loi(id, -32602, loiPath2);
        // Existence is checked before the semaphore is taken and before the user is asked, so a
        // wrong path never shows a prompt.
        if (!File.Exists(path))
            return Loi(id, -32005, "Không thấy tệp: " + path);
        if (_noi.Ctx.LoadProject is null)
            return Loi(id, -32003, "Ứng dụng chưa nối chức năng mở tệp (LoadProject), không mở được.");

        await _hangDoiSua.WaitAsync(huy).ConfigureAwait(false);
        try
        {
            // Có thay đổi chưa lưu hoặc lệnh đang dở thì mới có gì để hỏi.
            var hetongLenh = Doc(() => CoThayDoiChuaLuu() || !_noi.Engine.IsIdle);
            if (hetongLenh)
            {
                var quyetDinh = await _noi.XinXacNhanAsync(
                    $@"Ứng dụng AI bên ngoài xin mở tệp ""{path}"". Bản vẽ hiện tại có thay đổi chưa lưu (kể cả nét hoặc lệnh đang vẽ dở) và sẽ bị bỏ. Mở tệp này không?",
                    _choDuyet, huy).ConfigureAwait(false);
                if (quyetDinh == QuyetDinhDuyet.HetGio)
                    return Loi(id, -32002, "Khách không trả lời câu hỏi bỏ bản vẽ chưa lưu trong thời gian chờ, không mở tệp.");
                // Anything other than an explicit Dong refuses, so a cancelled or unknown answer
                // does not discard the drawing.
                if (quyetDinh != QuyetDinhDuyet.Dong)
                    return Loi(id, -32001, "Khách không đồng ý bỏ bản vẽ chưa lưu, không mở tệp.");
            }
            var ketQua = _noi.TrenLuongGiaoDien(() =>
            {
                // Any half-finished command is cancelled before loading, so it cannot act on the
                // newly loaded document.
                _noi.Engine.HuyLenhDangDo(_noi.Ctx);
                _noi.Ctx.LoadProject!(path);
                _noi.Ctx.Redraw();
                return DemDoiTuong();
            }, true);
            return KetQua(id, new KetQuaOpen(true, path, ketQua));
        }
        finally
        {
            _hangDoiSua.Release();
        }
    }

    /// <summary>
    /// Lưu bản vẽ ra tệp .zalletia.json cục bộ: thư mục phải đã có, ghi đè chỉ khi gửi
    /// <c>overwrite:true</c>, và luôn hỏi khách trước khi ghi.
    /// </summary>
    private async Task<string> SaveDrawingAsync(JsonElement? id, JsonElement? ps, CancellationToken huy)
    {
        if (!ThamSoLaObject(ps, out var loiThamSo)) return Loi(id, -32602, loiThamSo);
        if (!DocChuoiBatBuoc(ps, "path", out var choRaw, out var loiPath))
            return Loi(id, -32602, loiPath + @" Ví dụ: {""path"": ""C:\\BanVe\\nha.zalletia.json"", ""overwrite"": false}.");
        if (!KiemDuongDanCucBo(choRaw, out var path, out var loiPath2))
            return Loi(id, -32602, loiPath2);
        // The extension is checked on the resolved full path, so a suffix typed before a ".."
        // segment cannot pass.
        if (!path.EndsWith(".zalletia.json", StringComparison.OrdinalIgnoreCase))
            return Loi(id, -32602, $"params.path phải có đuôi .zalletia.json (đang là \"{Path.GetExtension(path)}\") — đó là đuôi tệp dự án của ZalleTia; đuôi khác thì hộp thoại Mở của khách không thấy tệp.");
        var thuMuc = Path.GetDirectoryName(path);
        if (string.IsNullOrEmpty(thuMuc) || !Directory.Exists(thuMuc))
            return Loi(id, -32602, "Thư mục chứa tệp không tồn tại: " + thuMuc + ". Cổng không tự tạo thư mục.");

        // Only a JSON true enables overwrite. The string "true", 1, or null all count as false,
        // and this is not reported as an error.
        var gheDe = ps is { } g && g.TryGetProperty("overwrite", out var o) && o.ValueKind == JsonValueKind.True;
        // Tệp đã có mà không gửi overwrite thì từ chối ngay, chưa hỏi khách.
        var daCo = File.Exists(path);
        if (daCo && !gheDe)
            return Loi(id, -32004, "Tệp đã có: " + path + ". Muốn ghi đè thì gửi kèm \"overwrite\": true; tệp cũ chưa bị đụng tới.");

        if (_noi.Ctx.SaveProjectAs is null)
            return Loi(id, -32003, "Ứng dụng chưa nối chức năng lưu tệp (SaveProjectAs), không lưu được.");

        await _hangDoiSua.WaitAsync(huy).ConfigureAwait(false);
        try
        {
            // Sau khi lưu, bản vẽ mang tên tệp này và được coi là đã lưu — nên luôn hỏi khách,
            // kể cả khi tệp chưa có.
            var quyetDinh = await _noi.XinXacNhanAsync(daCo
                    ? $@"Ứng dụng AI bên ngoài xin ghi đè tệp ""{path}"". Nội dung cũ của tệp sẽ mất. Ghi đè không?"
                    : gheDe
                    ? $@"Ứng dụng AI bên ngoài xin lưu bản vẽ ra tệp ""{path}"" (hiện chưa có; nếu tới lúc ghi mà tệp đã có thì sẽ ghi đè). Sau khi lưu, bản vẽ đang mở mang tên tệp này và được coi là đã lưu. Lưu không?"
                    : $@"Ứng dụng AI bên ngoài xin lưu bản vẽ ra tệp mới ""{path}"". Sau khi lưu, bản vẽ đang mở mang tên tệp này và được coi là đã lưu. Lưu không?",
                _choDuyet, huy).ConfigureAwait(false);
            if (quyetDinh == QuyetDinhDuyet.HetGio)
                return Loi(id, -32002, daCo ? "Khách không trả lời câu hỏi ghi đè trong thời gian chờ, tệp cũ giữ nguyên." : "Khách không trả lời câu hỏi lưu tệp trong thời gian chờ, chưa ghi gì.");
            if (quyetDinh != QuyetDinhDuyet.Dong)
                return Loi(id, -32001, daCo ? "Khách không đồng ý ghi đè, tệp cũ giữ nguyên." : "Khách không đồng ý lưu, chưa ghi gì.");
            // Tệp có thể xuất hiện trong lúc chờ khách trả lời; không có overwrite thì không ghi đè.
            if (!gheDe && !daCo && File.Exists(path))
                return Loi(id, -32004, "Tệp " + path + " xuất hiện trong lúc chờ khách trả lời; không ghi đè. Muốn ghi đè thì gửi lại kèm \"overwrite\": true — khách sẽ được hỏi lại đúng câu \"ghi đè\".");

            _noi.TrenLuongGiaoDien(() => { _noi.Ctx.SaveProjectAs!(path); return 0; }, true);
            // The size is read back from disk after the save. If the file is missing at that
            // point, bytes is reported as 0 while ok stays true.
            var bytes = File.Exists(path) ? new FileInfo(path).Length : 0L;
            return KetQua(id, new KetQuaSave(true, path, bytes));
        }
        finally
        {
            _hangDoiSua.Release();
        }
    }
}
