/*
 * Runs the UCS command as a small state machine. Start returns to the menu step, and each typed
 * text, Enter or picked point is routed by the current step to a handler. That handler either asks
 * for the next input through Ask, which returns Continue, or writes a new Ucs2D through
 * ViewportUcs and finishes. Changes that keep part of the current system (origin only, angle only,
 * view) first read it with ViewportUcs.Resolve and build the new value from it. Named systems live
 * in the document's NamedUcs dictionary, and P reads the document's PreviousUcs.
 */
using System.Globalization;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>UCS</c> — chuyển hệ toạ độ người dùng trên khung vẽ hai chiều: <c>World</c> (mặc định) hoặc một
/// UCS riêng. Lệnh này soạn một <see cref="Ucs2D"/> mới rồi gắn vào khung nhìn đang mở.
/// </summary>
/// <remarks>
/// <para><b>Các nhánh xoay bị từ chối có chủ đích:</b> <c>X</c>, <c>Y</c>, <c>ZA</c> (xoay ra khỏi
/// mặt phẳng vẽ 2D) và <c>F</c>/<c>FACE</c> (đòi một <i>khối</i> có mặt — bản vẽ 2D
/// không có khái niệm đó). Từ chối rõ lý do còn hơn lén xoay một cách vô nghĩa trên 2D.</para>
/// <para><c>Z</c> nhận góc xoay quanh trục Z (độ).</para>
/// </remarks>
public sealed class UcsCommand : CadCommandBase
{
    /// <summary>
    /// Current input stage. OnText, OnEnter and OnPoint all branch on it, and only Start and Ask
    /// change it.
    /// </summary>
    private enum Step
    {
        Menu,
        Origin,
        TrucX,
        Angle,
        DatTen,
        TenLuu,
        TenKhoiPhuc,
        TenXoa,
        ChonHinh,
    }

    private Step _step;
    /// <summary>
    /// Origin picked at the menu step. It is read later by the X-axis point in OnPoint and by
    /// ChotGoc on Enter, so it only matters while the step is TrucX.
    /// </summary>
    private Vec2 _gocMoi;

    public override string Name => "UCS";

    public override void Start(CommandContext ctx)
    {
        // Each start goes back to the menu and drops any rubber band left from an earlier X-axis
        // step.
        _step = Step.Menu;
        RubberBandFrom = null;
        Ucs2D hien = ViewportUcs.Resolve(ctx.Document, ctx.Settings);
        Prompt = "Gốc hệ toạ độ, hoặc [NA=đặt tên/OB=theo hình/P=lần trước/V=theo màn hình/W=gốc chuẩn/O=gốc/Z=xoay quanh Z/A=đẩy xuống khung nhìn] <W>:";
        ctx.Msg($"UCS — gốc {FormatPt(hien.Origin)}, góc {FormatAng(hien.AngleDeg)}°");
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Enter at the menu takes the <W> default and resets to World. At the X-axis step it
        // accepts the picked origin with the current angle. At every other step Enter is ignored
        // and the command keeps waiting.
        return _step switch
        {
            Step.Menu => ApplyWorld(ctx),
            Step.TrucX => ChotGoc(ctx),
            _ => CommandResult.Continue,
        };
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var noi = text.Trim();
        // The angle step is handled before the switch so its text goes straight to ApplyAngle. A
        // bad number keeps the step so the user can retype.
        if (_step == Step.Angle)
            return ApplyAngle(noi, ctx);

        // Every step in this switch returns inside it, and Angle has already returned, so only the
        // Menu step reaches the keyword matching below.
        switch (_step)
        {
            case Step.DatTen:
                return ChonNhanhDatTen(noi, ctx);
            case Step.TenLuu:
                return LuuTen(noi, ctx);
            case Step.TenKhoiPhuc:
                return KhoiPhucTen(noi, ctx);
            case Step.TenXoa:
                return XoaTen(noi, ctx);
            // These steps want a picked point, so typed text only gets a hint and the step stays
            // unchanged.
            case Step.Origin:
            case Step.TrucX:
            case Step.ChonHinh:
                ctx.Msg("UCS: bước này cần chỉ một điểm hoặc một hình trên bản vẽ.");
                return CommandResult.Continue;
        }

        // Empty input takes the <W> default shown in the prompt.
        if (string.IsNullOrEmpty(noi) || IsWorld(noi))
            return ApplyWorld(ctx);
        if (IsOrigin(noi))
            return BeginOrigin(ctx);
        if (IsZ(noi))
            return BeginAngle(ctx);
        if (IsApply(noi))
            return ApplyToViewport(ctx);
        if (Khop(noi, "NA", "NAMED"))
            return Ask(Step.DatTen, "UCS đặt tên [R=khôi phục/S=lưu/D=xoá/?]:");
        if (Khop(noi, "OB", "OBJECT"))
            return Ask(Step.ChonHinh, "Chỉ một hình để lấy hướng làm trục X:");
        if (Khop(noi, "P", "PREVIOUS"))
            return VeLanTruoc(ctx);
        if (Khop(noi, "V", "VIEW"))
            return TheoManHinh(ctx);
        // Out-of-plane rotations are refused with a message, but the step stays at Menu so another
        // option can be typed.
        if (Khop(noi, "F", "FACE", "X", "Y", "ZA", "ZAXIS"))
        {
            ctx.Msg($"UCS: '{noi}' xoay hệ toạ độ ra khỏi mặt phẳng vẽ — bản hai chiều không có. Dùng Z để xoay trong mặt phẳng.");
            return CommandResult.Continue;
        }

        ctx.Msg("UCS: NA / OB / P / V / W / O / Z / A, hoặc gõ thẳng một toạ độ làm gốc.");
        return CommandResult.Continue;
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        switch (_step)
        {
            // The first point at the menu becomes the pending origin, and the rubber band is
            // anchored there while the user chooses the X direction.
            case Step.Menu:
                // Rubber band: dây từ gốc mới tới điểm đang rê.
                _gocMoi = point;
                RubberBandFrom = point;
                return Ask(Step.TrucX, "Điểm trên trục X <Enter để nhận>:");

            case Step.Origin:
                {
                    // Chỉ đổi gốc — giữ nguyên hướng hiện hành.
                    var hien = ViewportUcs.Resolve(ctx.Document, ctx.Settings);
                    return DatVaBao(new Ucs2D(point, hien.AngleDeg), ctx);
                }

            case Step.TrucX:
                {
                    // The X axis points from the pending origin toward this point. A near-zero
                    // vector has no direction, so it is rejected and the step stays at TrucX.
                    var huong = point - _gocMoi;
                    if (huong.Length < 1e-9)
                    {
                        ctx.Msg("UCS: điểm trên trục X trùng gốc — chỉ một điểm khác.");
                        return CommandResult.Continue;
                    }
                    // Atan2 gives the direction in radians in (-π, π], which is then converted to
                    // degrees. From origin (0,0), point (0,2) gives 90°, (-1,0) gives 180° and
                    // (1,-1) gives -45°.
                    var goc = Math.Atan2(huong.Y, huong.X) * 180.0 / Math.PI;
                    return DatVaBao(new Ucs2D(_gocMoi, goc), ctx);
                }

            case Step.ChonHinh:
                return TheoHinhTaiDiem(point, ctx);

            default:
                ctx.Msg("UCS: bước này không nhận điểm.");
                return CommandResult.Continue;
        }
    }

    /// <summary>Enter ở bước trục X: nhận gốc mới, giữ nguyên hướng hiện hành.</summary>
    private CommandResult ChotGoc(CommandContext ctx)
    {
        // Resolve is read here at Enter time, so the angle kept is whatever is current when Enter
        // arrives.
        var hien = ViewportUcs.Resolve(ctx.Document, ctx.Settings);
        return DatVaBao(new Ucs2D(_gocMoi, hien.AngleDeg), ctx);
    }

    /// <summary>Lưu vào khung nhìn đang mở, báo gốc + góc và bỏ rubber band.</summary>
    private CommandResult DatVaBao(Ucs2D ucs, CommandContext ctx)
    {
        // The origin point, the X-axis point, Enter at the X-axis step and OB all finish through
        // here.
        RubberBandFrom = null;
        ViewportUcs.Apply(ctx.Document, ctx.Settings, ucs);
        ctx.Msg($"UCS: gốc {FormatPt(ucs.Origin)}, góc {FormatAng(ucs.AngleDeg)}°");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>P (Previous): lùi về hệ toạ độ ngay trước.</summary>
    private static CommandResult VeLanTruoc(CommandContext ctx)
    {
        // With no previous system stored, the command still completes and only reports that there
        // is nothing to go back to.
        if (ctx.Document.PreviousUcs is not { } tr)
        {
            ctx.Msg("UCS: chưa có hệ toạ độ nào trước đó để lùi về.");
            return CommandResult.Completed;
        }

        ViewportUcs.Apply(ctx.Document, ctx.Settings, tr);
        ctx.Msg($"UCS: lùi về gốc {FormatPt(tr.Origin)}, góc {FormatAng(tr.AngleDeg)}°");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>V (View): UCS theo màn hình (trong mặt phẳng) — giữ gốc, góc = 0.</summary>
    private static CommandResult TheoManHinh(CommandContext ctx)
    {
        var truoc = ViewportUcs.Resolve(ctx.Document, ctx.Settings);
        // The `with` expression copies the current system and replaces only the angle, so the
        // origin is kept.
        ViewportUcs.Apply(ctx.Document, ctx.Settings, truoc with { AngleDeg = 0.0 });
        ctx.Msg($"UCS: theo màn hình — gốc {FormatPt(truoc.Origin)}, góc 0°");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    private CommandResult TheoHinhTaiDiem(Vec2 point, CommandContext ctx)
    {
        // The pick tolerance is a multiple of the camera scale. A miss keeps the step at ChonHinh
        // so the user can pick again.
        var hinh = SelectionService.PickEntity(ctx.Document, point, ctx.Camera.Scale * 8.0, ctx.Settings, false, false, false);
        if (hinh is null)
        {
            ctx.Msg("UCS: chưa trúng hình nào — chỉ lại.");
            return CommandResult.Continue;
        }

        // An entity type that gives no direction is refused, but the step stays so another entity
        // can be picked.
        if (!HuongCuaHinh(hinh, out var gocDeg, out var goc))
        {
            ctx.Msg($"UCS: {hinh.GetType().Name} không cho ra được hướng — chọn một đoạn thẳng, một đa tuyến hoặc một đường tròn.");
            return CommandResult.Continue;
        }

        return DatVaBao(new Ucs2D(goc, gocDeg), ctx);
    }

    /// <summary>
    /// Derives an origin and an X-axis angle in degrees from the picked entity. On false both
    /// outputs stay at zero. For example, a line from (1,1) to (4,4) gives origin (1,1) and 45°.
    /// </summary>
    private static bool HuongCuaHinh(Entity hinh, out double gocDeg, out Vec2 goc)
    {
        gocDeg = 0.0;
        goc = Vec2.Zero;
        switch (hinh)
        {
            case CadLine line:
                goc = line.Start;
                gocDeg = Math.Atan2(line.End.Y - line.Start.Y, line.End.X - line.Start.X) * 180.0 / Math.PI;
                return true;

            // Tròn không có hướng — lấy tâm làm gốc, góc giữ 0.
            case CadCircle circle:
                goc = circle.Center;
                return true;

            // An arc uses the chord from its start toward its Mid point: start (0,0) and mid (1,1)
            // give 45°.
            case CadArc arc:
                goc = arc.Start;
                gocDeg = Math.Atan2(arc.Mid.Y - arc.Start.Y, arc.Mid.X - arc.Start.X) * 180.0 / Math.PI;
                return true;

            // A polyline needs two vertices to have a first segment. A null or shorter vertex list
            // falls to default and returns false.
            case CadPolyline poly when poly.Vertices is { Count: >= 2 }:
                goc = poly.Vertices[0];
                gocDeg = Math.Atan2(poly.Vertices[1].Y - poly.Vertices[0].Y, poly.Vertices[1].X - poly.Vertices[0].X) * 180.0 / Math.PI;
                return true;

            default:
                return false;
        }
    }

    private CommandResult ChonNhanhDatTen(string input, CommandContext ctx)
    {
        // The sub-option is matched case-insensitively. ? lists the names and finishes, S/R/D move
        // on to a name step, and anything else keeps the NA step open.
        switch (input.ToUpperInvariant())
        {
            case "?":
                LietKeTen(ctx);
                return CommandResult.Completed;
            case "SAVE" or "S":
                return Ask(Step.TenLuu, "Tên cho hệ toạ độ hiện hành:");
            case "RESTORE" or "R":
                return Ask(Step.TenKhoiPhuc, "Tên hệ toạ độ cần khôi phục:");
            case "DELETE" or "D":
                return Ask(Step.TenXoa, "Tên hệ toạ độ cần xoá:");
            default:
                ctx.Msg("UCS NAmed: dùng R / S / D / ?.");
                return CommandResult.Continue;
        }
    }

    private static void LietKeTen(CommandContext ctx)
    {
        var ds = ctx.Document.NamedUcs;
        if (ds.Count == 0)
        {
            ctx.Msg("UCS: chưa có hệ toạ độ nào được đặt tên.");
            return;
        }

        ctx.Msg($"UCS đã đặt tên ({ds.Count}):");
        // Names are listed in case-insensitive ordinal order, whatever order the dictionary holds
        // them in.
        foreach (var (ten, ucs) in ds.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase))
            ctx.Msg($"  {ten}: gốc {FormatPt(ucs.Origin)}, góc {FormatAng(ucs.AngleDeg)}°");
    }

    /// <summary>Lưu hệ toạ độ hiện hành dưới <paramref name="ten"/> (trim tên, ghi đè nếu trùng).</summary>
    private static CommandResult LuuTen(string ten, CommandContext ctx)
    {
        ten = ten.Trim();
        var hien = ViewportUcs.Resolve(ctx.Document, ctx.Settings);
        // Indexer assignment adds or replaces, so saving under an existing name overwrites it
        // without asking.
        ctx.Document.NamedUcs[ten] = hien;
        ctx.Msg($"UCS: đã lưu hệ toạ độ '{ten}'.");
        return CommandResult.Completed;
    }

    /// <summary>Khôi phục hệ toạ độ đã lưu theo tên; không có thì nhắc gõ ? để xem danh sách.</summary>
    private static CommandResult KhoiPhucTen(string ten, CommandContext ctx)
    {
        ten = ten.Trim();
        // An unknown name ends the command rather than asking again, so the user must rerun UCS to
        // try another name.
        if (!ctx.Document.NamedUcs.TryGetValue(ten, out var dnh))
        {
            ctx.Msg($"UCS: không có hệ toạ độ tên '{ten}'. Gõ ? để xem danh sách.");
            return CommandResult.Completed;
        }
        ViewportUcs.Apply(ctx.Document, ctx.Settings, dnh);
        ctx.Msg($"UCS: khôi phục '{ten}' — gốc {FormatPt(dnh.Origin)}, góc {FormatAng(dnh.AngleDeg)}°");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Xoá hệ toạ độ đã lưu; không có thì báo lỗi.</summary>
    private static CommandResult XoaTen(string ten, CommandContext ctx)
    {
        ten = ten.Trim();
        // Remove returns false for a missing name, which changes only the message; the command
        // completes either way.
        if (ctx.Document.NamedUcs.Remove(ten))
            ctx.Msg($"UCS: đã xoá hệ toạ độ '{ten}'.");
        else
            ctx.Msg($"UCS: không có hệ toạ độ tên '{ten}'.");
        return CommandResult.Completed;
    }

    /// <summary>
    /// Moves to a step and sets its prompt. ExpectsFreeText is true for the three name-entry steps
    /// and reset to false for any other step. ExpectsNumericText is not touched here.
    /// </summary>
    private CommandResult Ask(Step step, string prompt)
    {
        _step = step;
        Prompt = prompt;
        ExpectsFreeText = step is Step.TenLuu or Step.TenKhoiPhuc or Step.TenXoa;
        return CommandResult.Continue;
    }

    private static bool Khop(string s, params string[] chu)
    {
        // Exact case-insensitive match against any of the keywords, so "OBJ" matches neither "OB"
        // nor "OBJECT".
        return chu.Any(c => string.Equals(s, c, StringComparison.OrdinalIgnoreCase));
    }

    private CommandResult BeginOrigin(CommandContext ctx)
    {
        ctx.Msg("UCS: chỉ điểm gốc.");
        return Ask(Step.Origin, "Gốc hệ toạ độ:");
    }

    private CommandResult BeginAngle(CommandContext ctx)
    {
        // Set before Ask, because Ask leaves ExpectsNumericText as it is.
        ExpectsNumericText = true;
        return Ask(Step.Angle, "Góc xoay quanh Z (độ):");
    }

    private static CommandResult ApplyWorld(CommandContext ctx)
    {
        // Writes the fixed World system whatever the current one is.
        ViewportUcs.Apply(ctx.Document, ctx.Settings, Ucs2D.World);
        ctx.Msg("UCS: World");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    private static CommandResult ApplyAngle(string input, CommandContext ctx)
    {
        // A non-number keeps the Angle step open so the user can retype.
        if (!TryParseAngle(input, out var goc))
        {
            ctx.Msg("UCS: góc phải là số (độ).");
            return CommandResult.Continue;
        }

        // Chỉ đổi góc — giữ nguyên gốc.
        var hien = ViewportUcs.Resolve(ctx.Document, ctx.Settings);
        ViewportUcs.Apply(ctx.Document, ctx.Settings, hien with { AngleDeg = goc });
        ctx.Msg($"UCS: Z {FormatAng(goc)}°");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    private static CommandResult ApplyToViewport(CommandContext ctx)
    {
        var doc = ctx.Document;
        // Built directly from the document's UcsOrigin and UcsAngleDeg fields, not from
        // ViewportUcs.Resolve.
        var ucs = new GalbeLix.Core.Document.Ucs2D(doc.UcsOrigin, doc.UcsAngleDeg);

        // False means no paper-space viewport took the system, and the command then ends as
        // Cancelled instead of Completed.
        if (!ViewportUcs.ApplyToActiveOrLast(doc, ucs))
        {
            ctx.Msg("UCS: no paper-space viewports — dùng MVIEW trước.");
            return CommandResult.Cancelled;
        }

        ctx.Msg($"UCS: applied to viewport ({FormatPt(ucs.Origin)}, {FormatAng(ucs.AngleDeg)}°)");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Góc Z (độ): invariant, chấp nhận số thuần hoặc kèm hậu tố d/D.</summary>
    public static bool TryParseAngle(string input, out double degrees)
    {
        // TrimEnd strips every trailing d or D, so "30d" and "30dd" both read as 30. Float style
        // allows a sign, a decimal point and an exponent but no thousands separator, so "1e2"
        // gives 100 and "1,5" fails.
        var s = input.Trim().TrimEnd('d', 'D');
        degrees = 0;
        // NaN and infinity parse successfully, so they are rejected explicitly here.
        return double.TryParse(s, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out degrees)
            && !double.IsNaN(degrees) && !double.IsInfinity(degrees);
    }

    private static bool IsWorld(string input)
    {
        var chu = input.Trim().ToUpperInvariant();
        return chu is "W" or "WORLD";
    }

    private static bool IsOrigin(string input)
    {
        var chu = input.Trim().ToUpperInvariant();
        return chu is "O" or "ORIGIN";
    }

    /// <summary>
    /// Only "Z" matches here, so "ZA" and "ZAXIS" reach the out-of-plane refusal branch instead.
    /// </summary>
    private static bool IsZ(string input)
    {
        return input.Trim().ToUpperInvariant() == "Z";
    }

    private static bool IsApply(string input)
    {
        var chu = input.Trim().ToUpperInvariant();
        return chu is "A" or "APPLY";
    }

    private static string FormatPt(Vec2 p)
    {
        // "0.###" prints up to three decimals with invariant dots, so (1.23456, 2) becomes
        // "1.235,2".
        return $"{p.X.ToString("0.###", CultureInfo.InvariantCulture)},{p.Y.ToString("0.###", CultureInfo.InvariantCulture)}";
    }

    private static string FormatAng(double deg)
    {
        return deg.ToString("0.###", CultureInfo.InvariantCulture);
    }
}
