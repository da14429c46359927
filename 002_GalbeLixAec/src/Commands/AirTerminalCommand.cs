/*
 * Places air terminals one click at a time until Enter, copying each from the template `_mau`.
 * Each terminal is attached either to a run pinned at Start (the selected run) or pinned later
 * with G, or else to the nearest run within 2000 of the click. Tags come from the kind prefix plus
 * the counter `_dem`, unless a hand-typed tag is set for the next click only. `OnText` handles a
 * pending typed value first and otherwise treats the input as an option letter, just as the
 * point/value step cycle in `HoiDiem` expects. On Enter the count `_daDat` decides between
 * completing and cancelling.
 */
using GalbeLix.Aec.Entities;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Commands;

/// <summary>
/// Đặt MIỆNG GIÓ (grille) — lệnh "GRILLE". Mỗi click đặt một miệng; điểm rơi
/// gần tuyến nào thì cái miệng cắm vào tuyến đó và cổ miệng được soát tốc
/// độ ngay, không đợi đến lúc vẽ tuyến xong. Lưu lượng nhập cho MỘT MIỆNG.
/// </summary>
public sealed class AirTerminalCommand : CadCommandBase
{
    public override string Name => "GRILLE";

    private enum Buoc
    {
        ChoDiem, ChoLuuLuong, ChoRong, ChoCao, ChoNhan, ChoTuyen
    }

    private readonly AecAirTerminal _mau = new();
    private Buoc _buoc;
    /// <summary>
    /// `_tuyenId`, `_tenTuyen` and `_tuyenDoChiDinh` are always set together, both when a run is
    /// pinned and when it is unpinned.
    /// </summary>
    private Guid _tuyenId;       // tuyến chỉ định sẵn; Guid.Empty = tự tìm gần điểm click
    private string _tenTuyen = "";
    /// <summary>true khi tuyến được chỉ định (chọn sẵn lúc bắt đầu lệnh hoặc gán bằng G);
    /// false khi tự cắm vào tuyến gần điểm click.</summary>
    private bool _tuyenDoChiDinh;
    /// <summary>
    /// A hand-typed tag applies to a single placement; `OnPoint` clears it right after use.
    /// </summary>
    private string _nhanGoTay = "";
    /// <summary>
    /// `_dem` advances on every placement, even when a hand-typed tag is used: auto tag -1, then
    /// hand tag "X" on the second click, and the third click gets -3.
    /// </summary>
    private int _dem = 1;
    /// <summary>
    /// `_daDat` counts terminals placed in this run; Enter at the point step completes only when it
    /// is non-zero.
    /// </summary>
    private int _daDat;

    public override void Start(CommandContext ctx)
    {
        _buoc = Buoc.ChoDiem;
        _daDat = 0;
        _dem = 1;
        _nhanGoTay = "";
        _mau.Kind = AirTerminalKind.Supply;
        _mau.AirflowM3H = 250;
        _mau.WidthMm = 300;
        _mau.HeightMm = 300;
        _mau.StyleName = AecAirTerminal.DefaultStyleName(AirTerminalKind.Supply);
        var chon = HvacShared.SelectedRun(ctx);
        _tuyenId = chon?.Id ?? Guid.Empty;
        _tenTuyen = chon?.Tag ?? "";
        // A run selected when the command starts becomes the pinned run; with no selection, every
        // click searches for the nearest run.
        _tuyenDoChiDinh = chon != null;
        ctx.Document.CurrentLayerId = ctx.Document.GetOrCreateLayer("HVAC").Id;
        ctx.Msg($"GRILLE — đặt miệng gió. Đang là {MoTa()}.");
        HoiDiem();
    }

    private string MoTa() =>
        $"{_mau.KindLabel} {_mau.SizeLabel}, {_mau.AirflowM3H:0} m³/h"
        + (_tuyenDoChiDinh && _tuyenId != Guid.Empty ? $", tuyến {_tenTuyen}"
                                                     : ", tự cắm vào tuyến gần nhất");

    private void HoiDiem()
    {
        _buoc = Buoc.ChoDiem;
        ExpectsFreeText = false;
        ExpectsNumericText = false;
        Prompt = "Chỉ vị trí miệng gió hoặc [C=miệng cấp/H=miệng hồi/Q=lưu lượng/W=bề rộng cổ/E=chiều cao cổ/T=nhãn/G=gán tuyến]:";
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        if (_buoc != Buoc.ChoDiem)
            return CommandResult.Continue;

        // A pinned run is looked up again by Id on each click; if it is not found,
        // `FirstOrDefault` gives null and the terminal gets `Guid.Empty`, just as when no run lies
        // within 2000.
        var tuyen = _tuyenDoChiDinh && _tuyenId != Guid.Empty
            ? HvacShared.Runs(ctx).FirstOrDefault(r => r.Id == _tuyenId)
            : HvacShared.NearestRun(ctx, point, 2000);

        var mieng = new AecAirTerminal
        {
            Position = point,
            Kind = _mau.Kind,
            AirflowM3H = _mau.AirflowM3H,
            WidthMm = _mau.WidthMm,
            HeightMm = _mau.HeightMm,
            StyleName = _mau.StyleName,
            DuctRunId = tuyen?.Id ?? Guid.Empty,
            // Click có nhãn thủ công thì dùng nó cho CÁI NÀY — click tiếp theo
            // quay về tự đánh số.
            Tag = _nhanGoTay.Length > 0 ? _nhanGoTay
                : $"{AecAirTerminal.TagPrefix(_mau.Kind)}-{_dem}",
            LayerId = ctx.Document.GetOrCreateLayer("HVAC").Id,
            LevelId = ctx.Document.ActiveLevelId,
        };
        // The hand tag is reset and both counters move before the entity is added, so the next
        // click already uses the next number.
        _nhanGoTay = "";
        _dem++;
        _daDat++;

        ctx.AddNewWithUndo(mieng, Name);
        // Neck velocity and `NeckTooFast` are evaluated on the new entity from its own airflow and
        // neck size; the 2.5 shown in the warning is a fixed value in this message.
        ctx.Msg(
            $"GRILLE: {mieng.KindLabel} {mieng.Tag} — {mieng.AirflowM3H:0} m³/h, "
            + $"cổ {mieng.NeckVelocityMs:0.0} m/s"
            + (tuyen == null ? ", CHƯA cắm vào tuyến nào."
                             : $", cắm vào tuyến {(string.IsNullOrWhiteSpace(tuyen.Tag) ? "(chưa đặt nhãn)" : tuyen.Tag)}.")
            + (mieng.NeckTooFast ? $" Cổ chạy nhanh hơn mức đề nghị {2.5:0.0} m/s." : ""));
        // The result is Continue rather than Completed, so the command stays open for the next
        // click.
        return CommandResult.Continue;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        switch (_buoc)
        {
            case Buoc.ChoLuuLuong:
                // An airflow of 0 is accepted; negative or unparsable input keeps the step open.
                if (!ElecNumberParser.TryDouble(t, out var luong) || luong < 0)
                { ctx.Msg("Lưu lượng là số m³/h không âm. Ví dụ: 250 cho một phòng ngủ."); return CommandResult.Continue; }
                _mau.AirflowM3H = luong;
                ctx.Msg($"Lưu lượng = {luong:0} m³/h.");
                HoiDiem();
                return CommandResult.Continue;

            case Buoc.ChoRong:
                if (!ElecNumberParser.TryDouble(t, out var rong) || rong <= 0)
                { ctx.Msg("Bề rộng cổ là số mm dương."); return CommandResult.Continue; }
                _mau.WidthMm = rong;
                // The message reports the velocity for the new width combined with the current
                // template airflow and height.
                ctx.Msg($"Cổ {_mau.SizeLabel}, tốc độ {_mau.NeckVelocityMs:0.0} m/s.");
                HoiDiem();
                return CommandResult.Continue;

            case Buoc.ChoCao:
                if (!ElecNumberParser.TryDouble(t, out var cao) || cao <= 0)
                { ctx.Msg("Chiều cao cổ là số mm dương."); return CommandResult.Continue; }
                _mau.HeightMm = cao;
                ctx.Msg($"Cổ {_mau.SizeLabel}, tốc độ {_mau.NeckVelocityMs:0.0} m/s.");
                HoiDiem();
                return CommandResult.Continue;

            case Buoc.ChoNhan:
                // Empty input is allowed here and means "go back to auto-numbering" rather than
                // being an error.
                _nhanGoTay = t;
                ctx.Msg(t.Length == 0 ? "Nhãn quay lại tự đánh số." : $"Nhãn cái kế tiếp = {t}.");
                HoiDiem();
                return CommandResult.Continue;

            case Buoc.ChoTuyen:
                // Empty input unpins the run, so later clicks attach to whichever run is nearest.
                if (t.Length == 0)
                {
                    _tuyenId = Guid.Empty; _tenTuyen = ""; _tuyenDoChiDinh = false;
                    ctx.Msg("Quay lại tự cắm vào tuyến gần nhất.");
                    HoiDiem();
                    return CommandResult.Continue;
                }
                var r = HvacShared.FindRunByTag(ctx, t);
                if (r == null)
                {
                    // Only runs with non-empty tags are listed, and the step stays on `ChoTuyen`
                    // so the user can type a tag from the list.
                    var co = HvacShared.Runs(ctx).Select(x => x.Tag).Where(x => x.Length > 0).ToList();
                    ctx.Msg($"Không có tuyến nhãn \"{t}\"."
                            + (co.Count == 0 ? " Bản vẽ chưa có tuyến nào — chạy DUCT trước."
                                             : $" Đang có: {string.Join(", ", co)}."));
                    return CommandResult.Continue;
                }
                // Any run found by `FindRunByTag` is pinned by Id, so later clicks attach to it no
                // matter where they land.
                _tuyenId = r.Id; _tenTuyen = r.Tag; _tuyenDoChiDinh = true;
                ctx.Msg($"Miệng gió đặt tiếp sẽ cắm vào tuyến {r.Tag}.");
                HoiDiem();
                return CommandResult.Continue;
        }

        // Option letters are case-insensitive; an unknown letter changes no state.
        switch (t.ToUpperInvariant())
        {
            case "C": return DoiLoai(ctx, AirTerminalKind.Supply);
            case "H": return DoiLoai(ctx, AirTerminalKind.Return);

            case "Q":
                _buoc = Buoc.ChoLuuLuong; ExpectsNumericText = true;
                Prompt = $"Lưu lượng một miệng (m³/h) <{_mau.AirflowM3H:0}>:";
                return CommandResult.Continue;

            case "W":
                _buoc = Buoc.ChoRong; ExpectsNumericText = true;
                Prompt = $"Bề rộng cổ (mm) <{_mau.WidthMm:0}>:";
                return CommandResult.Continue;

            case "E":
                _buoc = Buoc.ChoCao; ExpectsNumericText = true;
                Prompt = $"Chiều cao cổ (mm) <{_mau.HeightMm:0}>:";
                return CommandResult.Continue;

            case "T":
                _buoc = Buoc.ChoNhan; ExpectsFreeText = true;
                Prompt = "Nhãn cho cái kế tiếp (Enter = tự đánh số):";
                return CommandResult.Continue;

            case "G":
                _buoc = Buoc.ChoTuyen; ExpectsFreeText = true;
                Prompt = "Nhãn tuyến để cắm vào (Enter = tự tìm tuyến gần nhất):";
                return CommandResult.Continue;

            default:
                ctx.Msg($"GRILLE: không nhận \"{t}\" ở bước này. Xem lại các chữ tắt trong ngoặc vuông.");
                return CommandResult.Continue;
        }
    }

    private CommandResult DoiLoai(CommandContext ctx, AirTerminalKind kind)
    {
        _mau.Kind = kind;
        // Đổi loại thì kiểu mặc định đổi theo và số thứ tự nhãn bắt đầu lại từ 1.
        _mau.StyleName = AecAirTerminal.DefaultStyleName(kind);
        // Restarting `_dem` at 1 on a kind change keeps airflow, size, the pinned run and any
        // pending hand tag.
        _dem = 1;
        ctx.Msg($"Đổi sang {MoTa()}.");
        HoiDiem();
        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Enter during a value step abandons that input and returns to the point prompt without
        // ending the command.
        if (_buoc != Buoc.ChoDiem)
        {
            // Thoát dở bước nhập nhãn thì bỏ nhãn gõ tay, quay về tự đánh số.
            if (_buoc == Buoc.ChoNhan)
            {
                // Leaving the tag step with Enter also discards any hand tag typed earlier, so the
                // next click is auto-numbered.
                _nhanGoTay = "";
            }
            else if (_buoc == Buoc.ChoTuyen)
            {
                // Leaving the run step with Enter unpins the run, which has the same effect as
                // typing an empty tag there.
                _tuyenId = Guid.Empty; _tenTuyen = ""; _tuyenDoChiDinh = false;
                ctx.Msg("Quay lại tự cắm vào tuyến gần nhất.");
            }
            HoiDiem();
            return CommandResult.Continue;
        }
        // No terminal was placed, so the command is cancelled rather than completed.
        if (_daDat == 0)
        { ctx.Msg("GRILLE: chưa đặt miệng gió nào."); return CommandResult.Cancelled; }
        ctx.Msg($"GRILLE: đặt {_daDat} miệng gió.");
        return CommandResult.Completed;
    }
}
