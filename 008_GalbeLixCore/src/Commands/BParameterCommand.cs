/*
 * Runs the BPARAMETER command, which declares one parameter on the dynamic block being authored.
 * It works as a step machine on `_buoc`. Start captures the block definition and authoring
 * session, then OnText, OnPoint and OnEnter each check the session is still alive and dispatch on
 * the current step. The user first picks a kind. Option steps (label, value sets, chain, base)
 * each return to the first-point step through VeDiemDau. The point steps then collect geometry
 * until Chot builds a BlockParameter, appends it to the definition and pushes an undo/redo pair.
 * All chosen values live in instance fields shared by the handlers, so one command instance serves
 * exactly one declaration.
 */
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <b>BPARAMETER</b> — khai một tham số vào khối động đang soạn: Linear, Polar, XY,
/// Rotation, Flip, Point, Alignment, Visibility hoặc Lookup. Mọi tham số là một mục
/// <see cref="BlockParameter"/> của <see cref="BlockDefinition.Parameters"/>; lệnh
/// hoàn tác/làm lại được.
/// </summary>
public sealed class BParameterCommand : CadCommandBase
{
    private Buoc _buoc;
    /// <summary>
    /// Parameter kind chosen at the type step. Until ChonKieu sets it, it holds the enum's first
    /// member, Linear.
    /// </summary>
    private Loai _loai;
    /// <summary>
    /// Definition being authored, captured in Start. SongConKhong re-checks it against the live
    /// session before every input is handled.
    /// </summary>
    private BlockDefinition? _def;
    /// <summary>
    /// Authoring session captured in Start. Chot also uses it to switch the current visibility
    /// state when it creates the first one.
    /// </summary>
    private PhienSoanKhoi? _phien;
    /// <summary>
    /// Label typed by the user. Null means Chot generates a unique default label at commit time.
    /// </summary>
    private string? _nhan;
    /// <summary>
    /// Linear only: measure from the midpoint instead of the start point. It is copied to DoTuGiua
    /// when the parameter is built.
    /// </summary>
    private bool _doTuGiua;
    /// <summary>
    /// Primary value set: increment, minimum and maximum. A zero means no increment or no bound.
    /// For Rotation these hold angles in degrees; for the other kinds they hold distances.
    /// </summary>
    private double _buocTang;
    private double _nho;
    private double _lon;
    /// <summary>
    /// Second value set, used only by Polar (angles) and XY (vertical distance). Zero again means
    /// unset.
    /// </summary>
    private double _buocTang2;
    private double _nho2;
    private double _lon2;
    /// <summary>
    /// First point picked: start point, base point, rotation centre or the parameter's position,
    /// depending on the kind.
    /// </summary>
    private Vec2 _p1;
    /// <summary>
    /// Second point picked: end point, mirror-line end or alignment direction point.
    /// </summary>
    private Vec2 _p2;
    /// <summary>
    /// Rotation radius, which is always greater than 1e-9 when accepted.
    /// </summary>
    private double _banKinh;
    /// <summary>
    /// Rotation default angle in degrees, relative to the base angle.
    /// </summary>
    private double _gocMacDinh;
    /// <summary>
    /// Ensures the flip-state-name notice is printed at most once per command run.
    /// </summary>
    private bool _daNoiTenTrangThai;
    /// <summary>
    /// Alignment type. True means Tangent, false means Perpendicular (the default).
    /// </summary>
    private bool _canTiepTuyen;
    /// <summary>
    /// Value lists for the primary and second sets. They are null when no list was chosen;
    /// otherwise they are distinct and sorted ascending.
    /// </summary>
    private List<double>? _ds;
    private List<double>? _ds2;
    /// <summary>
    /// Rotation base angle in degrees. It keeps its value across repeated Base angle prompts, and
    /// each new prompt shows it as the default.
    /// </summary>
    private double _gocGoc;
    /// <summary>
    /// Chain flag set through the CHAIN option, copied to the parameter's Chain for the kinds that
    /// accept it.
    /// </summary>
    private bool _xich;

    public override string Name => "BPARAMETER";

    public override void Start(CommandContext ctx)
    {
        // When there is no block being authored the command releases itself and returns before any
        // step or prompt is set.
        _def = BlockAuthoring.KhoiDangSoan(ctx, Name);
        if (_def == null) { ctx.Commands?.ReleaseActive(); return; }
        // The session is stored so later input can detect that authoring was closed or replaced,
        // and the command then stops without writing.
        _phien = ctx.Document.PhienSoanKhoi;
        _buoc = Buoc.Kieu;
        Prompt = NhacKieu;
    }

    /// <summary>
    /// Key shown as the default in the Name prompt. Any kind not listed, which is Linear, falls
    /// back to "Linear".
    /// </summary>
    private string KhoaKieu
    {
        get
        {
            switch (_loai)
            {
                case Loai.Rotation: return "Rotation";
                case Loai.Flip: return "Flip";
                case Loai.Point: return "Point";
                case Loai.Polar: return "Polar";
                case Loai.Xy: return "XY";
                case Loai.Alignment: return "Alignment";
                case Loai.Visibility: return "Visibility";
                case Loai.Lookup: return "Lookup";
                default: return "Linear";
            }
        }
    }

    /// <summary>Kiểu có hai giá trị (Polar, XY) — có nhãn thứ hai và tập giá trị thứ hai,
    /// giá trị ghi dạng "a;b".</summary>
    private bool HaiChieu => _loai is Loai.Polar or Loai.Xy;

    // Lời nhắc điểm đầu khác nhau theo kiểu vừa chọn.
    private const string NhacKieu
        = "Kiểu tham số [Alignment/Base/pOint/Linear/Polar/Xy/Rotation/Flip/Visibility/looKup]:";
    /// <summary>
    /// Each prompt's bracketed options must match the options ChonTuyChon accepts for the same
    /// kinds; change both together.
    /// </summary>
    private const string NhacDiemDau = "Chỉ điểm đầu hoặc [Name/Label/Chain/Description/Base/Palette/Value set]:";
    private const string NhacDiemGocXoay = "Chỉ điểm gốc hoặc [Name/Label/Chain/Description/Palette/Value set]:";
    private const string NhacDiemGocLat = "Chỉ điểm gốc đường đối xứng hoặc [Name/Label/Description/Palette]:";
    private const string NhacViTriDiem = "Chỉ vị trí tham số hoặc [Name/Label/Chain/Description/Palette]:";
    private const string NhacViTriHienThi = "Chỉ vị trí tham số hoặc [Name/Label/Description/Palette]:";
    private const string NhacGocCanh = "Chỉ điểm gốc căn chỉnh hoặc [Name]:";
    private const string NhacHuongCanh = "Chỉ hướng căn chỉnh hoặc kiểu căn chỉnh [Type] <Type>:";

    /// <summary>
    /// Central hub step. Every option step returns here, and text and numeric expectations are
    /// cleared so clicks and option letters are read again.
    /// </summary>
    private void VeDiemDau()
    {
        _buoc = Buoc.DiemDau;
        ExpectsFreeText = false;
        ExpectsNumericText = false;
        Prompt = _loai switch
        {
            Loai.Rotation or Loai.Polar or Loai.Xy => NhacDiemGocXoay,
            Loai.Flip => NhacDiemGocLat,
            Loai.Point => NhacViTriDiem,
            Loai.Visibility or Loai.Lookup => NhacViTriHienThi,
            Loai.Alignment => NhacGocCanh,
            _ => NhacDiemDau,
        };
    }

    /// <summary>
    /// Chooses the label prefix by kind. Polar shares "Distance" with Linear because its primary
    /// value is a distance.
    /// </summary>
    private string NhanMacDinh()
    {
        var tien = _loai switch
        {
            Loai.Rotation => "Angle",
            Loai.Flip => "Flip state",
            Loai.Point => "Position",
            Loai.Xy => "X Distance",
            Loai.Alignment => "Alignment",
            Loai.Visibility => "Visibility",
            Loai.Lookup => "Lookup",
            _ => "Distance",
        };
        // The prefix is turned into a unique label by the overload below.
        return NhanMacDinh(tien);
    }

    /// <summary>
    /// Appends the smallest integer from 1 that no existing parameter uses; for example, with
    /// Distance1 and Distance2 taken the result is Distance3. The loop has no upper limit and ends
    /// at the first free name.
    /// </summary>
    private string NhanMacDinh(string tien)
    {
        for (int i = 1; ; i++)
        {
            var tao = tien + i;
            if (KhoiDongKho.TimThamSo(_def!, tao) == null) return tao;
        }
    }

    /// <summary>
    /// Default for the second label. It is only shown in the prompt and, unlike the main label, is
    /// not checked for duplicates.
    /// </summary>
    private string NhanMacDinh2() => _loai == Loai.Xy ? "Y Distance1" : "Angle1";

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // A closed or replaced authoring session cancels the command before any field changes.
        if (!SongConKhong(ctx)) return CommandResult.Cancelled;
        // Input is trimmed. OnEnter passes an empty string here, which the steps treat as "accept
        // the default".
        var s = text.Trim();
        switch (_buoc)
        {
            case Buoc.Kieu:
                return ChonKieu(s, ctx);
            case Buoc.DiemDau:
                return ChonTuyChon(s, ctx);
            // The name is acknowledged in a message but not stored, then the command returns to
            // the first-point step.
            case Buoc.Ten:
                if (s.Length > 0)
                    ctx.Msg("BPARAMETER: ZalleTia gọi tham số bằng nhãn thuộc tính; tên '" + s
                            + "' chỉ ghi nhận, không lưu riêng.");
                VeDiemDau();
                return CommandResult.Continue;
            case Buoc.Nhan:
                // Empty input clears any earlier label so Chot picks a default. A label that an
                // existing parameter already uses is refused and the step repeats.
                if (s.Length == 0) _nhan = null;
                else if (KhoiDongKho.TimThamSo(_def!, s) != null)
                {
                    ctx.Msg("BPARAMETER: đã có thuộc tính mang nhãn '" + s + "' trong khối — nhập nhãn khác.");
                    return CommandResult.Continue;
                }
                else _nhan = s;
                // Flip asks for two state names next, before returning to the first-point step.
                if (_loai == Loai.Flip)
                {
                    _buoc = Buoc.TrangThaiKhongLat;
                    ExpectsFreeText = true;
                    Prompt = "Tên trạng thái chưa lật <Not flipped>:";
                    return CommandResult.Continue;
                }
                // Two-value kinds (Polar, XY) ask for a second label, which is only acknowledged.
                if (HaiChieu)
                {
                    // Nhãn thứ hai chỉ ghi nhận, không lưu.
                    _buoc = Buoc.Nhan2;
                    ExpectsFreeText = true;
                    Prompt = (_loai == Loai.Xy ? "Nhãn khoảng cách dọc (tên thuộc tính) <" : "Nhãn góc (tên thuộc tính) <")
                        + NhanMacDinh2() + ">:";
                    return CommandResult.Continue;
                }
                VeDiemDau();
                return CommandResult.Continue;
            case Buoc.Nhan2:
                if (s.Length > 0)
                    ctx.Msg(_loai == Loai.Xy
                        ? "BPARAMETER: nhãn dọc '" + s + "' chỉ ghi nhận — ZalleTia gọi tham số XY bằng nhãn ngang, giá trị là \"ngang;dọc\"."
                        : "BPARAMETER: nhãn góc '" + s + "' chỉ ghi nhận — ZalleTia gọi tham số cực bằng nhãn khoảng cách, giá trị là \"khoảng cách;góc\".");
                VeDiemDau();
                return CommandResult.Continue;
            // Each state name goes through GhiNhanTenTrangThai, which prints its notice at most
            // once; empty input is silent.
            case Buoc.TrangThaiKhongLat:
                GhiNhanTenTrangThai(s, ctx);
                _buoc = Buoc.TrangThaiLat;
                Prompt = "Tên trạng thái đã lật <Flipped>:";
                return CommandResult.Continue;
            case Buoc.TrangThaiLat:
                GhiNhanTenTrangThai(s, ctx);
                VeDiemDau();
                return CommandResult.Continue;
            // ---- Rotation ----
            case Buoc.BanKinh:
                // A typed radius must parse, exceed 1e-9 and be finite; otherwise the same step
                // repeats.
                if (!KhoiDongKho.DocSo(s, out var bk) || bk <= 1e-9 || !double.IsFinite(bk))
                {
                    ctx.Msg("BPARAMETER: \"" + s + "\" không phải một số lớn hơn 0 — nhập bán kính hoặc chỉ một điểm.");
                    return CommandResult.Continue;
                }
                return NhanBanKinh(bk);
            case Buoc.GocMacDinh:
                // Empty input accepts a default angle of 0.
                if (s.Length == 0)
                    return NhanGocMacDinh(0);
                // "B" or "BASE ANGLE" switches to the base-angle step, which shows the current
                // base angle as its default.
                if (BlockAuthoring.Khop(s, ("B", "BASE ANGLE")) == "BASE ANGLE")
                {
                    _buoc = Buoc.GocGoc;
                    Prompt = "Chỉ góc gốc <" + KhoiDongKho.DinhSo(_gocGoc) + ">:";
                    return CommandResult.Continue;
                }
                if (!KhoiDongKho.DocSo(s, out var ga) || !double.IsFinite(ga))
                {
                    ctx.Msg("BPARAMETER: \"" + s + "\" không phải một con số hữu hạn — nhập góc tính bằng độ.");
                    return CommandResult.Continue;
                }
                return NhanGocMacDinh(ga);
            // ---- Linear: gốc đo của khoảng cách ----
            case Buoc.GocDo:
            {
                // Empty input yields null from Khop, but the length check lets it through as
                // Startpoint; only non-empty text that matches neither option is refused.
                var goDo = BlockAuthoring.Khop(s, ("S", "STARTPOINT"), ("M", "MIDPOINT"));
                if (s.Length > 0 && goDo == null)
                {
                    ctx.Msg("BPARAMETER: tuỳ chọn Startpoint hoặc Midpoint.");
                    return CommandResult.Continue;
                }
                _doTuGiua = goDo == "MIDPOINT";
                ctx.Msg(_doTuGiua
                    ? "BPARAMETER: gốc đo ở điểm giữa — hai đầu đi mỗi bên nửa bước."
                    : "BPARAMETER: gốc đo ở điểm đầu — chỉ điểm cuối đi.");
                VeDiemDau();
                return CommandResult.Continue;
            }
            // ---- Rotation: góc gốc ----
            case Buoc.GocGoc:
                // Empty input keeps the previous base angle. Either way the flow returns to the
                // default-angle prompt, so the default angle is asked again after the base angle.
                if (s.Length > 0)
                {
                    if (!KhoiDongKho.DocSo(s, out var goc) || !double.IsFinite(goc))
                    {
                        ctx.Msg("BPARAMETER: \"" + s + "\" không phải một con số hữu hạn — nhập góc tính bằng độ.");
                        return CommandResult.Continue;
                    }
                    _gocGoc = goc;
                }
                return VeGocMacDinh();
            // ---- Xích ----
            case Buoc.Xich:
            {
                // Empty input means No. Any other text must match Y/YES or N/NO.
                var chon = s.Length == 0 ? "NO" : BlockAuthoring.Khop(s, ("Y", "YES"), ("N", "NO"));
                if (chon == null)
                {
                    ctx.Msg("BPARAMETER: tuỳ chọn Yes hoặc No.");
                    return CommandResult.Continue;
                }
                _xich = chon == "YES";
                VeDiemDau();
                return CommandResult.Continue;
            }
            // ---- Danh sách giá trị (tập chính hoặc tập thứ hai) ----
            case Buoc.DanhSach:
            case Buoc.DanhSach2:
            {
                // One case serves both sets; `tai2` selects the second set, and LaGoc decides
                // whether the entries are angles.
                var tai2 = _buoc == Buoc.DanhSach2;
                if (!DocDanhSach(s, LaGoc(tai2), out var ds))
                {
                    if (LaGoc(tai2))
                        ctx.Msg("BPARAMETER: \"" + s + "\" không phải danh sách góc — gõ các số cách nhau bằng dấu phẩy, ví dụ 45,90.");
                    else
                        ctx.Msg("BPARAMETER: \"" + s + "\" không phải danh sách khoảng cách — gõ các số dương cách nhau bằng dấu phẩy, ví dụ 800,1200.");
                    return CommandResult.Continue;
                }
                // The parsed list replaces any earlier list for that set. SauTapGiaTri then asks
                // for the second set or returns to the first point.
                if (tai2) _ds2 = ds; else _ds = ds;
                return SauTapGiaTri(tai2);
            }
            // ---- Kiểu tập giá trị ----
            case Buoc.KieuTapGiaTri:
            case Buoc.KieuTapGiaTri2:
                return ChonKieuTapGiaTri(s, ctx, _buoc == Buoc.KieuTapGiaTri2);
            case Buoc.BuocTang:
            case Buoc.BuocTang2:
            {
                var tai2 = _buoc == Buoc.BuocTang2;
                // The increment must be a finite non-negative number. Zero is accepted and means
                // no increment.
                if (!BlockAuthoring.DocSoKhongAm(s, out var tang))
                {
                    ctx.Msg("BPARAMETER: \"" + s + "\" không phải một số hữu hạn không âm.");
                    return CommandResult.Continue;
                }
                if (tai2) _buocTang2 = tang; else _buocTang = tang;
                _buoc = tai2 ? Buoc.GiaTriNho2 : Buoc.GiaTriNho;
                Prompt = LaGoc(tai2) ? "Góc nhỏ nhất:" : "Khoảng cách nhỏ nhất (0 = không chặn):";
                return CommandResult.Continue;
            }
            case Buoc.GiaTriNho:
            case Buoc.GiaTriNho2:
            {
                var tai2 = _buoc == Buoc.GiaTriNho2;
                // Angle bounds may be any finite number, while distance bounds must be
                // non-negative. The maximum is asked next.
                if (!DocChan(s, LaGoc(tai2), out var nho))
                {
                    BaoKhongPhaiSo(s, LaGoc(tai2), ctx);
                    return CommandResult.Continue;
                }
                if (tai2) _nho2 = nho; else _nho = nho;
                _buoc = tai2 ? Buoc.GiaTriLon2 : Buoc.GiaTriLon;
                Prompt = LaGoc(tai2) ? "Góc lớn nhất:" : "Khoảng cách lớn nhất (0 = không chặn):";
                return CommandResult.Continue;
            }
            case Buoc.GiaTriLon:
            case Buoc.GiaTriLon2:
            {
                var tai2 = _buoc == Buoc.GiaTriLon2;
                var laGoc = LaGoc(tai2);
                if (!DocChan(s, laGoc, out var lon))
                {
                    BaoKhongPhaiSo(s, laGoc, ctx);
                    return CommandResult.Continue;
                }
                var nho = tai2 ? _nho2 : _nho;
                // Only distance sets check order, and only when both bounds are positive. For
                // example, min 1200 with max 800 is refused, while max 0 is accepted as unbounded.
                if (!laGoc && lon > 0 && nho > 0 && lon < nho)
                {
                    ctx.Msg($"BPARAMETER: khoảng cách lớn nhất {KhoiDongKho.DinhSo(lon)} nhỏ hơn nhỏ nhất "
                            + $"{KhoiDongKho.DinhSo(nho)} — nhập lại.");
                    return CommandResult.Continue;
                }
                if (tai2) _lon2 = lon; else _lon = lon;
                return SauTapGiaTri(tai2);
            }
            // ---- Alignment: kiểu căn chỉnh ----
            case Buoc.KieuCanh:
            {
                // Empty input keeps the Perpendicular default.
                var tc = s.Length == 0 ? "PERPENDICULAR" : BlockAuthoring.Khop(s, ("P", "PERPENDICULAR"), ("T", "TANGENT"));
                if (tc == null)
                {
                    ctx.Msg("BPARAMETER: tuỳ chọn Perpendicular hoặc Tangent.");
                    return CommandResult.Continue;
                }
                _canTiepTuyen = tc == "TANGENT";
                VeHuongCanh();
                return CommandResult.Continue;
            }
            case Buoc.HuongCanh:
                // This step waits for a point. The only text accepted is T/TYPE, which opens the
                // alignment-type prompt.
                if (BlockAuthoring.Khop(s, ("T", "TYPE")) == "TYPE")
                    return VeKieuCanh();
                ctx.Msg(Name + ": bước này đợi một điểm, không nhận \"" + s
                        + "\" — chỉ hướng căn chỉnh hoặc gõ T.");
                return CommandResult.Continue;
            case Buoc.SoTayCam:
                // The grip count is validated and, when valid, commits the parameter.
                return ChotSoTayCam(s, ctx);
            default:
                // Every remaining step expects a point, so text there only prints a hint and
                // repeats the step.
                ctx.Msg(Name + ": bước này đợi một điểm, không nhận \"" + s
                        + "\" — chỉ điểm trên bản vẽ hoặc gõ toạ độ x,y.");
                return CommandResult.Continue;
        }
    }

    /// <summary>Tập giá trị này là tập GÓC (độ): tập chính của Rotation, tập thứ hai của Polar.</summary>
    private bool LaGoc(bool thu2)
        => (thu2 && _loai == Loai.Polar) || (!thu2 && _loai == Loai.Rotation);

    /// <summary>
    /// Splits on commas or semicolons, parses each entry with the invariant culture and requires it
    /// to be finite. Distances must also be above zero. One bad entry fails the whole list,
    /// duplicates are dropped, and the result is sorted. For example, "90, 45;90" gives [45, 90].
    /// An input with no entries returns false.
    /// </summary>
    private static bool DocDanhSach(string s, bool laGoc, out List<double> ds)
    {
        ds = new List<double>();
        foreach (var tach in s.Split(new[] { ',', ';' },
                                     StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (!double.TryParse(tach, System.Globalization.NumberStyles.Float,
                                 System.Globalization.CultureInfo.InvariantCulture, out var v)
                || !double.IsFinite(v)
                || (!laGoc && v <= 0)) return false;
            if (!ds.Contains(v)) ds.Add(v);
        }
        ds.Sort();
        return ds.Count > 0;
    }

    /// <summary>
    /// Shared error for the min/max steps; the wording differs only in whether non-negative is
    /// required.
    /// </summary>
    private static void BaoKhongPhaiSo(string s, bool laGoc, CommandContext ctx)
    {
        if (laGoc)
            ctx.Msg("BPARAMETER: \"" + s + "\" không phải một số hữu hạn.");
        else
            ctx.Msg("BPARAMETER: \"" + s + "\" không phải một số hữu hạn không âm.");
    }

    /// <summary>Tập góc: số hữu hạn bất kỳ; tập khoảng cách: số hữu hạn không âm.</summary>
    private static bool DocChan(string s, bool laGoc, out double v)
    {
        // Distances go through the non-negative reader; angles only need to parse and be finite.
        if (!laGoc) return BlockAuthoring.DocSoKhongAm(s, out v);
        return KhoiDongKho.DocSo(s, out v) && double.IsFinite(v);
    }

    /// <summary>
    /// Prompt wording names the set being configured: distance or angle for Polar, horizontal or
    /// vertical for XY.
    /// </summary>
    private string NhacKieuTapGiaTri(bool thu2)
        => _loai switch
        {
            Loai.Polar when !thu2 => "Kiểu tập giá trị khoảng cách [None/List/Increment] <None>:",
            Loai.Polar => "Kiểu tập giá trị góc [None/List/Increment] <None>:",
            Loai.Xy when !thu2 => "Kiểu tập giá trị ngang [None/List/Increment] <None>:",
            Loai.Xy => "Kiểu tập giá trị dọc [None/List/Increment] <None>:",
            Loai.Rotation => "Kiểu tập giá trị góc [None/List/Increment] <None>:",
            _ => "Kiểu tập giá trị khoảng cách [None/List/Increment] <None>:",
        };

    /// <summary>
    /// A set holds either a list or increment-plus-bounds. NONE clears both for the chosen set,
    /// LIST clears increment and bounds before asking for entries, and INCREMENT drops the list
    /// before asking for increment, minimum and maximum in turn.
    /// </summary>
    private CommandResult ChonKieuTapGiaTri(string s, CommandContext ctx, bool thu2)
    {
        // Empty input means None, as the prompt's default shows.
        var tc = s.Length == 0 ? "NONE"
            : BlockAuthoring.Khop(s, ("N", "NONE"), ("L", "LIST"), ("I", "INCREMENT"));
        switch (tc)
        {
            case "NONE":
                if (thu2) { _buocTang2 = _nho2 = _lon2 = 0; _ds2 = null; }
                else { _buocTang = _nho = _lon = 0; _ds = null; }
                return SauTapGiaTri(thu2);
            case "LIST":
                if (thu2) _buocTang2 = _nho2 = _lon2 = 0; else _buocTang = _nho = _lon = 0;
                _buoc = thu2 ? Buoc.DanhSach2 : Buoc.DanhSach;
                ExpectsNumericText = false;
                ExpectsFreeText = true;
                Prompt = LaGoc(thu2)
                    ? "Danh sách giá trị góc (cách nhau bằng dấu phẩy):"
                    : "Danh sách giá trị khoảng cách (cách nhau bằng dấu phẩy):";
                return CommandResult.Continue;
            case "INCREMENT":
                if (thu2) _ds2 = null; else _ds = null;
                _buoc = thu2 ? Buoc.BuocTang2 : Buoc.BuocTang;
                ExpectsNumericText = true;
                Prompt = LaGoc(thu2) ? "Bước tăng của góc:" : "Bước tăng của khoảng cách:";
                return CommandResult.Continue;
            default:
                ctx.Msg("BPARAMETER: tuỳ chọn None, List hoặc Increment.");
                return CommandResult.Continue;
        }
    }

    /// <summary>Xong tập giá trị chính của kiểu hai giá trị → hỏi tập thứ hai; còn lại
    /// quay về bước điểm đầu.</summary>
    private CommandResult SauTapGiaTri(bool thu2)
    {
        // After the primary set of Polar or XY the second set's type is asked. Finishing any other
        // set returns to the first-point step.
        if (!thu2 && HaiChieu)
        {
            _buoc = Buoc.KieuTapGiaTri2;
            ExpectsNumericText = false;
            Prompt = NhacKieuTapGiaTri(true);
            return CommandResult.Continue;
        }
        VeDiemDau();
        return CommandResult.Continue;
    }

    /// <summary>Tên trạng thái lật không được lưu — chỉ báo một lần trong lệnh.</summary>
    private void GhiNhanTenTrangThai(string s, CommandContext ctx)
    {
        // Empty names and names after the first notice are skipped, so the notice appears once
        // even though two states are asked.
        if (s.Length == 0 || _daNoiTenTrangThai) return;
        _daNoiTenTrangThai = true;
        ctx.Msg("BPARAMETER: tên trạng thái '" + s + "' chỉ ghi nhận — ZalleTia lưu cờ lật 0/1, không lưu tên trạng thái.");
    }

    /// <summary>Phiên soạn khối đã đóng hoặc không còn là phiên này → dừng, không ghi
    /// vào khối.</summary>
    private bool SongConKhong(CommandContext ctx)
    {
        // BlockAuthoring.PhienConSong decides whether the captured definition and session are
        // still the active authoring context.
        if (BlockAuthoring.PhienConSong(ctx, _def!, _phien)) return true;
        ctx.Msg("BPARAMETER: phiên soạn khối đã đóng — lệnh bị huỷ, chưa khai gì.");
        return false;
    }

    /// <summary>Tuỳ chọn hiện trong lời nhắc nhưng không làm (Description, Palette).</summary>
    private static void ChuaCoTuyChon(CommandContext ctx, string tuyChon)
    {
        // Description and Palette are shown in prompts but only produce this notice, and the step
        // does not change.
        ctx.Msg("BPARAMETER: tuỳ chọn " + tuyChon + " chưa có trong mô hình khối động của ZalleTia — bỏ qua.");
    }

    /// <summary>
    /// Maps the typed letter or word to a kind. Unmatched text repeats the type prompt.
    /// </summary>
    private CommandResult ChonKieu(string s, CommandContext ctx)
    {
        var tc = BlockAuthoring.Khop(s, ("A", "ALIGNMENT"), ("B", "BASE"), ("O", "POINT"),
                                     ("L", "LINEAR"), ("P", "POLAR"), ("X", "XY"),
                                     ("R", "ROTATION"), ("F", "FLIP"), ("V", "VISIBILITY"), ("K", "LOOKUP"));
        if (tc == null)
        {
            ctx.Msg("BPARAMETER: không có kiểu \"" + s + "\" — gõ Linear, hoặc một trong các chữ trong ngoặc vuông.");
            return CommandResult.Continue;
        }
        switch (tc)
        {
            case "LINEAR": _loai = Loai.Linear; break;
            case "ROTATION": _loai = Loai.Rotation; break;
            case "FLIP": _loai = Loai.Flip; break;
            case "POINT": _loai = Loai.Point; break;
            case "POLAR": _loai = Loai.Polar; break;
            case "XY": _loai = Loai.Xy; break;
            case "ALIGNMENT": _loai = Loai.Alignment; break;
            case "LOOKUP": _loai = Loai.Lookup; break;
            case "VISIBILITY":
                // A block may hold at most one Visibility parameter. If one exists the command
                // ends as Completed with nothing added.
                if (_def!.Parameters.Any(p => p.Kind == BlockParamKind.Visibility))
                {
                    ctx.Msg("** Khối đã có tham số hiển thị. **");
                    return CommandResult.Completed;
                }
                _loai = Loai.Visibility;
                break;
            default:
                // BASE reaches this branch: it prints a notice and stays at the type step.
                ctx.Msg("BPARAMETER: kiểu " + tc + " chưa làm trong lệnh này — điểm gốc khối đặt bằng điểm chèn của khối.");
                return CommandResult.Continue;
        }
        VeDiemDau();
        return CommandResult.Continue;
    }

    /// <summary>
    /// The accepted option letters depend on the kind, mirroring the prompt chosen in VeDiemDau.
    /// For example, "B" means Base only for Linear and "C" is refused for Flip, Visibility, Lookup
    /// and Alignment.
    /// </summary>
    private CommandResult ChonTuyChon(string s, CommandContext ctx)
    {
        var tc = _loai switch
        {
            Loai.Linear => BlockAuthoring.Khop(s, ("N", "NAME"), ("L", "LABEL"), ("C", "CHAIN"),
                                                ("D", "DESCRIPTION"), ("B", "BASE"), ("P", "PALETTE"), ("V", "VALUE SET")),
            Loai.Rotation or Loai.Polar or Loai.Xy => BlockAuthoring.Khop(s, ("N", "NAME"), ("L", "LABEL"), ("C", "CHAIN"),
                                                ("D", "DESCRIPTION"), ("P", "PALETTE"), ("V", "VALUE SET")),
            Loai.Flip or Loai.Visibility or Loai.Lookup => BlockAuthoring.Khop(s, ("N", "NAME"), ("L", "LABEL"),
                                                ("D", "DESCRIPTION"), ("P", "PALETTE")),
            Loai.Alignment => BlockAuthoring.Khop(s, ("N", "NAME")),
            _ => BlockAuthoring.Khop(s, ("N", "NAME"), ("L", "LABEL"), ("C", "CHAIN"),
                                                ("D", "DESCRIPTION"), ("P", "PALETTE")),
        };
        switch (tc)
        {
            // Name and Label switch to free-text input so words are not read as option letters.
            case "NAME": _buoc = Buoc.Ten; ExpectsFreeText = true; Prompt = "Tên tham số <" + KhoaKieu + ">:"; return CommandResult.Continue;
            case "LABEL":
                _buoc = Buoc.Nhan; ExpectsFreeText = true;
                Prompt = _loai switch
                {
                    Loai.Linear or Loai.Polar => "Nhãn khoảng cách (tên thuộc tính) <" + NhanMacDinh() + ">:",
                    Loai.Xy => "Nhãn khoảng cách ngang (tên thuộc tính) <" + NhanMacDinh() + ">:",
                    Loai.Visibility => "Nhãn hiển thị (tên thuộc tính) <" + NhanMacDinh() + ">:",
                    Loai.Lookup => "Nhãn bảng tra (tên thuộc tính) <" + NhanMacDinh() + ">:",
                    _ => "Nhãn tham số (tên thuộc tính) <" + NhanMacDinh() + ">:",
                };
                return CommandResult.Continue;
            // ---- Linear: gốc đo ----
            case "BASE":
                _buoc = Buoc.GocDo; Prompt = "Gốc đo của tham số [Startpoint/Midpoint] <Startpoint>:";
                return CommandResult.Continue;
            case "VALUE SET":
                // The value-set flow starts with the primary set. SauTapGiaTri adds the second set
                // for Polar and XY.
                _buoc = Buoc.KieuTapGiaTri; ExpectsFreeText = false; Prompt = NhacKieuTapGiaTri(false);
                return CommandResult.Continue;
            case "CHAIN": _buoc = Buoc.Xich; ExpectsFreeText = false;
                Prompt = "Chạy các hành động của tham số khi tham số bị hành động khác sửa? [Yes/No] <No>:";
                return CommandResult.Continue;
            case "DESCRIPTION":
            case "PALETTE":
                ChuaCoTuyChon(ctx, tc);
                return CommandResult.Continue;
            default:
                // Text that matches no option for this kind only prints a hint. A typed coordinate
                // is expected to arrive through OnPoint instead.
                ctx.Msg("BPARAMETER: không có tuỳ chọn \"" + s + "\" — chỉ điểm đầu, hoặc gõ chữ trong ngoặc vuông.");
                return CommandResult.Continue;
        }
    }

    /// <summary>Enter: ở bước chọn kiểu, điểm đầu, điểm cuối hoặc bán kính thì bỏ dở lệnh;
    /// ở bước hướng căn chỉnh thì hỏi kiểu căn chỉnh; ở bước vị trí nhãn thì sang số tay
    /// cầm; nơi khác Enter = nhận giá trị mặc định.</summary>
    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Enter at the type, first-point, end-point or radius step abandons the command with
        // nothing declared.
        if (!SongConKhong(ctx)) return CommandResult.Cancelled;
        if (_buoc is Buoc.Kieu or Buoc.DiemDau or Buoc.DiemCuoi or Buoc.BanKinh)
        {
            ctx.Msg(Name + ": bỏ dở, chưa khai gì.");
            return CommandResult.Cancelled;
        }
        // At the direction step Enter opens the alignment-type prompt, and at the label-position
        // step it moves to the grip count.
        if (_buoc == Buoc.HuongCanh) return VeKieuCanh();
        if (_buoc == Buoc.ViTriNhan) return VeSoTayCam();
        // Everywhere else Enter is replayed as empty text, so each step's empty-input branch
        // supplies its default.
        return OnText("", ctx);
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        if (!SongConKhong(ctx)) return CommandResult.Cancelled;
        switch (_buoc)
        {
            // The first point is stored, then the next step depends on the kind. RubberBandFrom
            // draws a rubber band from the point only where a second point follows.
            case Buoc.DiemDau:
                _p1 = point;
                switch (_loai)
                {
                    case Loai.Point:
                        // Point goes to label placement; its position is the first point itself.
                        RubberBandFrom = null;
                        _buoc = Buoc.ViTriNhan;
                        Prompt = "Chỉ vị trí đặt nhãn:";
                        return CommandResult.Continue;
                    case Loai.Visibility or Loai.Lookup:
                        // Visibility and Lookup need only a position, so they skip straight to the
                        // grip count.
                        RubberBandFrom = null;
                        return VeSoTayCam();
                    case Loai.Alignment:
                        RubberBandFrom = point;
                        // Alignment resets to Perpendicular each time a base point is picked and
                        // reports it before asking for the direction.
                        _canTiepTuyen = false;
                        ctx.Msg("Kiểu căn chỉnh = Perpendicular");
                        VeHuongCanh();
                        return CommandResult.Continue;
                    case Loai.Rotation:
                        RubberBandFrom = point;
                        _buoc = Buoc.BanKinh;
                        ExpectsNumericText = true;
                        Prompt = "Chỉ bán kính tham số:";
                        return CommandResult.Continue;
                    case Loai.Flip:
                        RubberBandFrom = point;
                        _buoc = Buoc.DiemCuoi;
                        Prompt = "Chỉ điểm cuối đường đối xứng:";
                        return CommandResult.Continue;
                    default:
                        RubberBandFrom = point;
                        _buoc = Buoc.DiemCuoi;
                        Prompt = "Chỉ điểm cuối:";
                        return CommandResult.Continue;
                }
            case Buoc.DiemCuoi:
                return NhanDiemCuoi(point, ctx);
            case Buoc.HuongCanh:
                // A direction point within 1e-9 of the base point is refused because it gives no
                // direction.
                if (Vec2.Distance(_p1, point) < 1e-9)
                {
                    ctx.Msg("BPARAMETER: hướng căn chỉnh trùng điểm gốc — chỉ một điểm khác.");
                    return CommandResult.Continue;
                }
                _p2 = point;
                RubberBandFrom = null;
                // The direction point completes an alignment parameter directly, with no label or
                // grip step.
                return Chot(ctx);
            case Buoc.BanKinh:
            {
                // A clicked radius is the distance from the centre, checked with the same rule as
                // a typed radius.
                var bk = Vec2.Distance(_p1, point);
                if (bk <= 1e-9 || double.IsFinite(bk) == false)
                {
                    ctx.Msg("BPARAMETER: \"" + KhoiDongKho.DinhSo(double.IsFinite(bk) ? bk : 0)
                            + "\" không phải một số lớn hơn 0 — nhập bán kính hoặc chỉ một điểm.");
                    return CommandResult.Continue;
                }
                return NhanBanKinh(bk);
            }
            case Buoc.GocMacDinh:
            {
                var huong = point - _p1;
                // Converts the click direction to degrees with Atan2. For example, a point 5 units
                // straight above the centre gives 90. A click on the centre gives 0.
                return NhanGocMacDinh(huong.Length < 1e-9 ? 0 : Math.Atan2(huong.Y, huong.X) * 180.0 / Math.PI);
            }
            case Buoc.ViTriNhan:
                // The clicked label position is not stored; the click only advances to the grip
                // count.
                RubberBandFrom = null;
                return VeSoTayCam();
            // ---- Rotation: góc gốc theo hướng từ tâm tới điểm chỉ ----
            case Buoc.GocGoc:
            {
                var ho = point - _p1;
                // Base angle from the click direction. A click on the centre keeps the previous
                // base angle.
                if (ho.Length > 1e-9) _gocGoc = Math.Atan2(ho.Y, ho.X) * 180.0 / Math.PI;
                return VeGocMacDinh();
            }
            default:
                ctx.Msg(Name + ": bước này không nhận điểm.");
                return CommandResult.Continue;
        }
    }

    /// <summary>Hỏi hướng căn chỉnh.</summary>
    private void VeHuongCanh()
    {
        _buoc = Buoc.HuongCanh;
        ExpectsFreeText = false;
        Prompt = NhacHuongCanh;
    }

    /// <summary>Hỏi kiểu căn chỉnh — Perpendicular/Tangent.</summary>
    private CommandResult VeKieuCanh()
    {
        _buoc = Buoc.KieuCanh;
        Prompt = "Kiểu căn chỉnh [Perpendicular/Tangent] <Perpendicular>:";
        return CommandResult.Continue;
    }

    /// <summary>Lời nhắc số tay cầm theo kiểu: Linear/Polar 0/1/2 (mặc định 2), XY 0/1/2/4
    /// (mặc định 1), còn lại 0/1 (mặc định 1).</summary>
    private string NhacSoTayCam => _loai switch
    {
        Loai.Linear or Loai.Polar => "Số tay cầm [0/1/2] <2>:",
        Loai.Xy => "Số tay cầm [0/1/2/4] <1>:",
        _ => "Số tay cầm [0/1] <1>:",
    };

    /// <summary>
    /// Enables numeric input and shows the grip-count choices valid for the kind.
    /// </summary>
    private CommandResult VeSoTayCam()
    {
        _buoc = Buoc.SoTayCam;
        ExpectsNumericText = true;
        Prompt = NhacSoTayCam;
        return CommandResult.Continue;
    }

    /// <summary>
    /// The rubber band is cleared once the radius is fixed, and the default angle is asked next.
    /// </summary>
    private CommandResult NhanBanKinh(double bk)
    {
        _banKinh = bk;
        RubberBandFrom = null;
        return VeGocMacDinh();
    }

    private CommandResult VeGocMacDinh()
    {
        _buoc = Buoc.GocMacDinh;
        ExpectsNumericText = true;
        Prompt = "Góc xoay mặc định hoặc [Base angle] <0>:";
        return CommandResult.Continue;
    }

    /// <summary>
    /// Stores the default angle in degrees and moves on to label placement, switching numeric input
    /// off.
    /// </summary>
    private CommandResult NhanGocMacDinh(double goc)
    {
        _gocMacDinh = goc;
        _buoc = Buoc.ViTriNhan;
        ExpectsNumericText = false;
        Prompt = "Chỉ vị trí đặt nhãn:";
        return CommandResult.Continue;
    }

    /// <summary>
    /// Validates the end point before storing it: it must differ from the first point, and the
    /// value it implies must satisfy the bounds entered earlier. Bounds set to 0 are skipped.
    /// </summary>
    private CommandResult NhanDiemCuoi(Vec2 point, CommandContext ctx)
    {
        var dai = Vec2.Distance(_p1, point);
        if (dai <= 1e-9 || double.IsFinite(dai) == false)
        {
            ctx.Msg("BPARAMETER: hai điểm trùng nhau — chỉ điểm cuối khác điểm đầu.");
            return CommandResult.Continue;
        }
        // Linear/Polar: khoảng cách phải nằm trong chặn đã khai.
        if ((_loai == Loai.Linear || _loai == Loai.Polar) && NgoaiChan(dai, _nho, _lon))
        {
            ctx.Msg($"BPARAMETER: khoảng cách {KhoiDongKho.DinhSo(dai)} nằm ngoài khoảng cho phép "
                    + $"(nhỏ nhất {KhoiDongKho.DinhSo(_nho)}, lớn nhất {KhoiDongKho.DinhSo(_lon)}; 0 = không chặn) — chỉ lại điểm cuối.");
            return CommandResult.Continue;
        }
        if (_loai == Loai.Xy)
        {
            // XY compares absolute axis offsets. The horizontal offset uses the primary bounds and
            // the vertical offset uses the second bounds.
            var ngang = Math.Abs(point.X - _p1.X);
            var doc = Math.Abs(point.Y - _p1.Y);
            if (NgoaiChan(ngang, _nho, _lon) || NgoaiChan(doc, _nho2, _lon2))
            {
                ctx.Msg($"BPARAMETER: ngang {KhoiDongKho.DinhSo(ngang)}, dọc {KhoiDongKho.DinhSo(doc)} "
                        + "nằm ngoài tập giá trị đã khai — chỉ lại điểm cuối.");
                return CommandResult.Continue;
            }
        }
        // The angle check runs only when one of the angle bounds is set. A temporary parameter
        // named "?" carries them so KhoiDongKho.TrongChanCuc can test the distance and angle.
        if (_loai == Loai.Polar && (_nho2 != 0 || _lon2 != 0))
        {
            var suyDien = new BlockParameter
            {
                Name = "?", Kind = BlockParamKind.Polar, MinAngle = _nho2, MaxAngle = _lon2
            };
            var goc = Math.Atan2(point.Y - _p1.Y, point.X - _p1.X) * 180.0 / Math.PI;
            if (!KhoiDongKho.TrongChanCuc(suyDien, dai, goc, out _))
            {
                ctx.Msg($"BPARAMETER: góc {KhoiDongKho.DinhSo(goc)}° nằm ngoài khoảng "
                        + $"{KhoiDongKho.DinhSo(_nho2)}°..{KhoiDongKho.DinhSo(_lon2)}° vừa khai — chỉ lại điểm cuối.");
                return CommandResult.Continue;
            }
        }
        _p2 = point;
        RubberBandFrom = null;
        // XY skips label placement and goes straight to the grip count; the other kinds place a
        // label first.
        if (_loai == Loai.Xy)
            return VeSoTayCam();
        _buoc = Buoc.ViTriNhan;
        Prompt = "Chỉ vị trí đặt nhãn:";
        return CommandResult.Continue;
    }

    /// <summary>Ngoài chặn (0 = không chặn), dung sai 1e-9.</summary>
    private static bool NgoaiChan(double v, double nho, double lon)
        => nho > 0 && v < nho - 1e-9 || lon > 0 && v > lon + 1e-9;

    private CommandResult ChotSoTayCam(string s, CommandContext ctx)
    {
        // Allowed counts per kind: Linear/Polar 0, 1, 2; XY 0, 1, 2, 4; the rest 0 or 1. Empty
        // input keeps the default (2 or 1).
        var hop = _loai switch
        {
            Loai.Linear or Loai.Polar => new[] { 0, 1, 2 },
            Loai.Xy => new[] { 0, 1, 2, 4 },
            _ => new[] { 0, 1 },
        };
        var mac = _loai is Loai.Linear or Loai.Polar ? 2 : 1;
        // When parsing fails, `mac` is overwritten but the method then returns with the error, so
        // the value is never used.
        if (s.Length > 0 && (!int.TryParse(s, System.Globalization.NumberStyles.Integer,
                                           System.Globalization.CultureInfo.InvariantCulture, out mac)
                             || !hop.Contains(mac)))
        {
            // The message lists every allowed count except the last, then the last, for example
            // "0, 1 hoặc 2".
            ctx.Msg($"BPARAMETER: \"{s}\" không hợp lệ — số tay cầm là {string.Join(", ", hop[..^1])} hoặc {hop[^1]}.");
            return CommandResult.Continue;
        }
        // A count of 0 is accepted with a notice and the parameter is still committed.
        if (mac == 0)
            ctx.Msg("BPARAMETER: ZalleTia hiện chỉ có một tay cầm ở đầu cuối; chưa có tham số không tay cầm.");
        return Chot(ctx);
    }

    // ---- Ghi tham số vào khối đang soạn; undo xoá hẳn tham số (và trạng thái
    //      hiển thị đầu tiên vừa sinh) ----

    private CommandResult Chot(CommandContext ctx)
    {
        // Builds the parameter from the collected fields, appends it, then pushes an undo record
        // that removes it and any visibility state created here.
        var def = _def!;
        // The default label is computed here rather than earlier, so it reflects the parameters
        // present at commit time.
        var nhan = _nhan ?? NhanMacDinh();
        BlockParameter p;
        string noi;
        BlockVisibilityState? trangDau = null;
        switch (_loai)
        {
            case Loai.Rotation:
                // Tay cầm xoay nằm ở góc gốc + góc mặc định, cách tâm một bán kính.
                var angle = (_gocGoc + _gocMacDinh) * Math.PI / 180.0;
                p = new BlockParameter
                {
                    Name = nhan,
                    Kind = BlockParamKind.Rotation,
                    DefaultValue = KhoiDongKho.GhiSoDay(_gocMacDinh),
                    BasePoint = _p1,
                    HandlePoint = _p1 + new Vec2(Math.Cos(angle), Math.Sin(angle)) * _banKinh,
                    BaseAngle = _gocGoc,
                    AngleIncrement = _buocTang,
                    MinAngle = _nho,
                    MaxAngle = _lon,
                    AngleList = _ds,
                    Chain = _xich,
                };
                noi = $"BPARAMETER: đã khai tham số xoay '{nhan}' — tâm "
                      + $"({KhoiDongKho.DinhSo(_p1.X)},{KhoiDongKho.DinhSo(_p1.Y)}), "
                      + $"bán kính {KhoiDongKho.DinhSo(_banKinh)}, góc mặc định {KhoiDongKho.DinhSo(_gocMacDinh)}.";
                break;
            case Loai.Flip:
                p = new BlockParameter
                {
                    Name = nhan,
                    Kind = BlockParamKind.Flip,
                    DefaultValue = KhoiDongKho.GhiLat(false),
                    BasePoint = _p1,
                    HandlePoint = _p2,
                };
                noi = $"BPARAMETER: đã khai tham số lật '{nhan}' — đường đối xứng từ "
                      + $"({KhoiDongKho.DinhSo(_p1.X)},{KhoiDongKho.DinhSo(_p1.Y)}) "
                      + $"tới ({KhoiDongKho.DinhSo(_p2.X)},{KhoiDongKho.DinhSo(_p2.Y)}); gắn hành động lật bằng BACTION.";
                break;
            case Loai.Point:
                p = new BlockParameter
                {
                    Name = nhan,
                    Kind = BlockParamKind.Point,
                    DefaultValue = KhoiDongKho.GhiDiem(_p1),
                    BasePoint = _p1,
                    HandlePoint = _p1,
                    Chain = _xich,
                };
                noi = $"BPARAMETER: đã khai tham số điểm '{nhan}' — vị trí "
                      + $"({KhoiDongKho.DinhSo(_p1.X)},{KhoiDongKho.DinhSo(_p1.Y)}).";
                break;
            case Loai.Polar:
            {
                // Distance and angle are measured from the picked points, so the default value is
                // "distance;angle", such as "5;90" for a point 5 units straight up.
                var dai = Vec2.Distance(_p1, _p2);
                var goc = Math.Atan2(_p2.Y - _p1.Y, _p2.X - _p1.X) * 180.0 / Math.PI;
                p = new BlockParameter
                {
                    Name = nhan,
                    Kind = BlockParamKind.Polar,
                    DefaultValue = KhoiDongKho.GhiSoDay(dai) + ";" + KhoiDongKho.GhiSoDay(goc),
                    BasePoint = _p1,
                    HandlePoint = _p2,
                    // Tập chính là khoảng cách, tập thứ hai là góc.
                    MinValue = _nho, MaxValue = _lon, ValueIncrement = _buocTang,
                    MinAngle = _nho2, MaxAngle = _lon2, AngleIncrement = _buocTang2,
                    ValueList = _ds, AngleList = _ds2,
                    Chain = _xich,
                };
                noi = $"BPARAMETER: đã khai tham số cực '{nhan}' — gốc "
                      + $"({KhoiDongKho.DinhSo(_p1.X)},{KhoiDongKho.DinhSo(_p1.Y)}), "
                      + $"khoảng cách {KhoiDongKho.DinhSo(dai)}, góc {KhoiDongKho.DinhSo(goc)}.";
                break;
            }
            case Loai.Xy:
            {
                // Giá trị là độ lệch tuyệt đối theo hai trục: "ngang;dọc".
                var ngang = Math.Abs(_p2.X - _p1.X);
                var doc = Math.Abs(_p2.Y - _p1.Y);
                p = new BlockParameter
                {
                    Name = nhan,
                    Kind = BlockParamKind.Xy,
                    DefaultValue = KhoiDongKho.GhiSoDay(ngang) + ";" + KhoiDongKho.GhiSoDay(doc),
                    BasePoint = _p1,
                    HandlePoint = _p2,
                    MinValue = _nho, MaxValue = _lon, ValueIncrement = _buocTang,
                    VerticalMin = _nho2, VerticalMax = _lon2, VerticalIncrement = _buocTang2,
                    ValueList = _ds, VerticalList = _ds2,
                    Chain = _xich,
                };
                noi = $"BPARAMETER: đã khai tham số XY '{nhan}' — gốc "
                      + $"({KhoiDongKho.DinhSo(_p1.X)},{KhoiDongKho.DinhSo(_p1.Y)}), "
                      + $"ngang {KhoiDongKho.DinhSo(ngang)}, dọc {KhoiDongKho.DinhSo(doc)}.";
                break;
            }
            case Loai.Alignment:
                // Không có giá trị đặt; DefaultValue ghi kiểu căn chỉnh.
                p = new BlockParameter
                {
                    Name = nhan,
                    Kind = BlockParamKind.Alignment,
                    DefaultValue = _canTiepTuyen ? "Tangent" : "Perpendicular",
                    BasePoint = _p1,
                    HandlePoint = _p2,
                };
                noi = $"BPARAMETER: đã khai tham số căn chỉnh '{nhan}' ({p.DefaultValue}) — gốc "
                      + $"({KhoiDongKho.DinhSo(_p1.X)},{KhoiDongKho.DinhSo(_p1.Y)}); "
                      + "tham số này không có giá trị đặt và không gắn hành động.";
                break;
            case Loai.Visibility:
                // Chưa có trạng thái nào → tạo trạng thái đầu tiên gồm mọi vật đang soạn.
                if (def.VisibilityStates.Count == 0)
                {
                    var ts = new BlockVisibilityState { Name = "VisibilityState0" };
                    ts.VisibleIds = BEditCommand.NetDangSoan(ctx, def).Select(e => e.Id).ToList();
                    trangDau = ts;
                }
                // The parameter's default is the new state's name, or otherwise the name of the
                // first existing state.
                var hienHanh = trangDau?.Name ?? def.VisibilityStates[0].Name;
                p = new BlockParameter
                {
                    Name = nhan,
                    Kind = BlockParamKind.Visibility,
                    DefaultValue = hienHanh,
                    BasePoint = _p1,
                    HandlePoint = _p1,
                };
                noi = $"BPARAMETER: đã khai tham số hiển thị '{nhan}' — trạng thái hiện hành {hienHanh}; "
                      + "thêm trạng thái bằng BVSTATE, ẩn/hiện vật bằng BVHIDE/BVSHOW.";
                break;
            default:
                if (_loai == Loai.Lookup)
                {
                    p = new BlockParameter
                    {
                        Name = nhan,
                        Kind = BlockParamKind.Lookup,
                        DefaultValue = "", // định nghĩa bảng do BLOOKUPTABLE điền
                        BasePoint = _p1,
                        HandlePoint = _p1,
                    };
                    noi = "BPARAMETER: đã khai tham số bảng tra '" + nhan
                          + "' — khai các hàng bằng BLOOKUPTABLE (hoặc BACTION chọn tham số này).";
                }
                else
                {
                    // Linear: the default is the distance between the two points, and the
                    // value-set fields, midpoint flag and chain flag are copied in.
                    var dai = Vec2.Distance(_p1, _p2);
                    p = new BlockParameter
                    {
                        Name = nhan,
                        Kind = BlockParamKind.Distance,
                        DefaultValue = KhoiDongKho.GhiSoDay(dai),
                        BasePoint = _p1,
                        HandlePoint = _p2,
                        MinValue = _nho,
                        MaxValue = _lon,
                        ValueIncrement = _buocTang,
                        DoTuGiua = _doTuGiua,
                        ValueList = _ds,
                        Chain = _xich,
                    };
                    noi = $"BPARAMETER: đã khai tham số '{nhan}' — khoảng cách {p.DefaultValue}, từ "
                          + $"({KhoiDongKho.DinhSo(_p1.X)},{KhoiDongKho.DinhSo(_p1.Y)}) tới "
                          + $"({KhoiDongKho.DinhSo(_p2.X)},{KhoiDongKho.DinhSo(_p2.Y)}).";
                }
                break;
        }
        // The index is recorded so redo can put the parameter back at the same position.
        def.Parameters.Add(p);
        var viTri = def.Parameters.Count - 1;
        var phien = _phien;
        // The session's previous current state is kept so undo can restore it.
        var hienHanhCu = phien?.TrangThaiHienHanh;
        if (trangDau != null)
        {
            // The new state is added only when this command created it, and it becomes the
            // session's current state.
            def.VisibilityStates.Add(trangDau);
            // Trạng thái mới thành trạng thái hiện hành của phiên soạn.
            if (phien != null)
            {
                phien.TrangThaiHienHanh = trangDau.Name;
                // HienVatAn is set from BvmodeCommand.ResolveCount on the settings; ApHienThi then
                // applies the new state.
                phien.HienVatAn = BvmodeCommand.ResolveCount(ctx.Settings) == 1;
                phien.ApHienThi();
            }
        }
        ctx.Undo.Push(new LambdaUndo(Name, () =>
        {
            // Undo removes by reference, so it removes this exact parameter and state even if
            // others were added later.
            def.Parameters.Remove(p);
            if (trangDau != null) def.VisibilityStates.Remove(trangDau);
            if (phien != null && trangDau != null)
            {
                phien.TrangThaiHienHanh = hienHanhCu;
                phien.ApHienThi();
            }
        },
        () =>
        {
            // Redo clamps the index because the list may have shrunk since the undo. For example,
            // index 3 in a list of 2 inserts at 2.
            def.Parameters.Insert(Math.Min(viTri, def.Parameters.Count), p);
            if (trangDau != null) def.VisibilityStates.Add(trangDau);
            if (phien != null && trangDau != null)
            {
                phien.TrangThaiHienHanh = trangDau.Name;
                phien.ApHienThi();
            }
        }));
        // The drawing is redrawn before the summary message, and the command ends as Completed.
        ctx.Redraw();
        ctx.Msg(noi);
        return CommandResult.Completed;
    }

    /// <summary>
    /// Steps of the prompt sequence. The second-set steps mirror the primary ones and are selected
    /// with the `tai2`/`thu2` flags.
    /// </summary>
    private enum Buoc
    {
        Kieu,
        DiemDau,
        Ten,
        Nhan,
        Nhan2,
        TrangThaiKhongLat,
        TrangThaiLat,
        GocDo,         // Linear: gốc đo từ điểm đầu/điểm giữa
        KieuTapGiaTri, // kiểu tập giá trị chính
        BuocTang,      // bước tăng của tập chính
        GiaTriNho,     // Min
        GiaTriLon,     // Max
        KieuTapGiaTri2,// kiểu tập giá trị thứ hai
        BuocTang2,
        GiaTriNho2,
        GiaTriLon2,
        DiemCuoi,
        BanKinh,      // Rotation: bán kính trước góc xoay mặc định
        GocMacDinh,   // Rotation: góc xoay mặc định hoặc Base angle
        ViTriNhan,    // vị trí đặt nhãn
        SoTayCam,     // số tay cầm, hỏi sau vị trí nhãn
        HuongCanh,    // Alignment: điểm hướng
        KieuCanh,     // Alignment: Type (Perpendicular/Tangent)
        DanhSach,     // danh sách giá trị (tập chính)
        DanhSach2,    // danh sách giá trị (tập thứ hai)
        GocGoc,       // Rotation: góc gốc (Base angle)
        Xich,         // CHAIN: Yes/No
    }

    /// <summary>
    /// Parameter kinds accepted at the type step. Linear is committed as BlockParamKind.Distance.
    /// </summary>
    private enum Loai { Linear, Rotation, Flip, Point, Polar, Xy, Alignment, Visibility, Lookup }
}
