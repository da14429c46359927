/*
 * Runs an interactive command that places plumbing fixtures one point at a time. Each placed
 * fixture is a copy of a template object, and typed letters between picks change that template's
 * kind, mount height, stub sizes, rotation, quantity or the next tag. OnText first finishes any
 * pending value prompt for the current step, then falls back to the letter options. Every accepted
 * value calls HoiDiem, which returns to point picking. OnEnter either abandons a pending prompt or
 * ends the run, and it reports Cancelled when nothing was placed.
 */
using GalbeLix.Aec.Entities;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Commands;

/// <summary>
/// PLUMBFIX — đặt thiết bị vệ sinh (chậu rửa/xí/tiểu/phễu thu/máy giặt/…) với cao độ lắp riêng, chưa đấu vào ống nào;
/// nối sau bằng PLUMBASSIGN. Cỡ chờ là dữ liệu mô hình (Đ9.4.2) và gán theo loại.
/// </summary>
public sealed class PlumbFixtureCommand : CadCommandBase
{
    /// <summary>
    /// ChoDiem is the only step in which picked points place fixtures; each other step waits for
    /// one typed value.
    /// </summary>
    private enum Buoc { ChoDiem, ChoCaoDo, ChoChoCap, ChoChoThoat, ChoGocXoay, ChoNhan, ChoSoLuong }
    /// <summary>
    /// _mau is never added to the document; OnPoint copies its fields into a new entity on each
    /// pick.
    /// </summary>
    private readonly AecPlumbingFixture _mau = new();
    private Buoc _buoc = Buoc.ChoDiem;
    /// <summary>
    /// Holds a one-shot label for the next fixture; OnPoint clears it after use, and empty means
    /// auto-numbering.
    /// </summary>
    private string _nhanGoTay = "";
    /// <summary>
    /// Holds the next auto number, reset to 1 by DoiLoai; for example, after lavatories L1 and L2,
    /// switching to X gives X1.
    /// </summary>
    private int _dem = 1;
    /// <summary>
    /// Counts placements in this run; OnEnter uses it to choose between Completed and Cancelled.
    /// </summary>
    private int _daDat;

    public override string Name => "PLUMBFIX";

    public override void Start(CommandContext ctx)
    {
        // Resets the run state so each start begins at point picking with counter 1, nothing
        // placed and no pending label.
        _buoc = Buoc.ChoDiem; _daDat = 0; _dem = 1; _nhanGoTay = "";
        _mau.RotationDeg = 0;
        _mau.Quantity = 1;
        // Every run starts as a lavatory; rotation and quantity are reset separately above.
        _mau.ApplyKindDefaults(PlumbingFixtureKind.Lavatory);
        ctx.Document.CurrentLayerId = ctx.Document.GetOrCreateLayer("PLUMB").Id;
        ctx.Msg("PLUMBFIX — đặt thiết bị vệ sinh. Đang là " + MoTaMau() + ".");
        HoiDiem();
    }

    /// <summary>
    /// Omits rotation when it is essentially zero (|r| ≤ 1e-9) and quantity when it is 1; rotation
    /// 90 with quantity 2 appends ", xoay 90°, 2 cái".
    /// </summary>
    private string MoTaMau() => $"{_mau.KindLabel} {_mau.WidthMm:0}×{_mau.DepthMm:0}, cao {_mau.MountLabel}, {_mau.StubLabel}" +
                                (Math.Abs(_mau.RotationDeg) > 1e-9 ? $", xoay {_mau.RotationDeg:0}°" : "") +
                                (_mau.Quantity > 1 ? $", {_mau.Quantity} cái" : "");

    private void HoiDiem()
    {
        _buoc = Buoc.ChoDiem;
        // Turns off the free-text mode that only the label step switches on.
        ExpectsFreeText = false;
        Prompt = "Chỉ vị trí thiết bị hoặc [L=chậu rửa/X=xí/T=tiểu/P=phễu thu sàn/R=phễu thu mái/M=máy giặt/K=khác/H=cao lắp/C=chờ cấp/D=chờ thoát/A=góc xoay/N=nhãn/S=số lượng]:";
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // Points picked during a value prompt are ignored, and the step stays unchanged until a
        // value or Enter is given.
        if (_buoc != Buoc.ChoDiem) return CommandResult.Continue;
        // The tag is the pending label if one is set, otherwise prefix plus counter; a water
        // closet with _dem 3 gets "X3".
        var f = new AecPlumbingFixture
        {
            Position = point, Kind = _mau.Kind, StyleName = _mau.StyleName,
            WidthMm = _mau.WidthMm, DepthMm = _mau.DepthMm, RotationDeg = _mau.RotationDeg,
            MountHeightMm = _mau.MountHeightMm, SupplyDiameterMm = _mau.SupplyDiameterMm,
            DrainDiameterMm = _mau.DrainDiameterMm, Quantity = _mau.Quantity,
            Tag = _nhanGoTay.Length > 0 ? _nhanGoTay : $"{PlumbShared.TagPrefix(_mau.Kind)}{_dem}",
            LayerId = ctx.Document.GetOrCreateLayer("PLUMB").Id,
            LevelId = ctx.Document.ActiveLevelId
        };
        // The counter advances even when a typed label was used, so after label "A" at _dem 2 the
        // next auto tag is L3.
        _nhanGoTay = ""; _dem++; _daDat++;
        ctx.AddNewWithUndo(f, Name);
        ctx.Msg($"PLUMBFIX: {f.KindLabel} {f.Tag} — cao {f.MountLabel}, {f.StubLabel}. " +
                "Chưa đấu vào ống nào; dùng PLUMBASSIGN.");
        return CommandResult.Continue;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        switch (_buoc)
        {
            case Buoc.ChoCaoDo:
                // A parse failure or a negative value keeps the step so the user can retry; zero
                // is accepted.
                if (!PlumbNumberParser.TryDouble(t, out var caoDo) || caoDo < 0)
                { ctx.Msg("Cao độ lắp là số mm không âm, đo từ sàn hoàn thiện lên. 0 = đặt sàn."); return CommandResult.Continue; }
                _mau.MountHeightMm = caoDo; ctx.Msg("Cao độ lắp = " + _mau.MountLabel + "."); HoiDiem(); return CommandResult.Continue;
            case Buoc.ChoChoCap:
                if (!PlumbNumberParser.TryDouble(t, out var choCap) || choCap < 0)
                { ctx.Msg("Đường kính chờ cấp là số mm không âm; 0 = thiết bị này không có chờ cấp."); return CommandResult.Continue; }
                _mau.SupplyDiameterMm = choCap; ctx.Msg($"Chờ cấp = D{choCap:0}."); HoiDiem(); return CommandResult.Continue;
            case Buoc.ChoChoThoat:
                // Drain size must be strictly positive, unlike supply size, where 0 is accepted.
                if (!PlumbNumberParser.TryDouble(t, out var choThoat) || choThoat <= 0)
                { ctx.Msg("Đường kính chờ thoát là số mm dương — mọi thiết bị vệ sinh đều phải thoát."); return CommandResult.Continue; }
                _mau.DrainDiameterMm = choThoat; ctx.Msg($"Chờ thoát = D{choThoat:0}."); HoiDiem(); return CommandResult.Continue;
            case Buoc.ChoGocXoay:
                // Any parsed number is accepted for rotation, including negatives.
                if (!PlumbNumberParser.TryDouble(t, out var gocXoay))
                { ctx.Msg("Góc xoay là số độ, ngược kim đồng hồ. 0 = lưng thiết bị quay lên trên."); return CommandResult.Continue; }
                _mau.RotationDeg = gocXoay; ctx.Msg($"Góc xoay = {gocXoay:0}°."); HoiDiem(); return CommandResult.Continue;
            case Buoc.ChoNhan:
                // Empty text clears the pending label, so the next fixture is auto-numbered again.
                _nhanGoTay = t; ctx.Msg(t.Length == 0 ? "Nhãn quay lại tự đánh số." : "Nhãn cái kế tiếp = " + t + "."); HoiDiem(); return CommandResult.Continue;
            case Buoc.ChoSoLuong:
                // Quantity must parse as an integer of at least 1.
                if (!PlumbNumberParser.TryInt(t, out var soLuong) || soLuong < 1) { ctx.Msg("Số lượng là số nguyên ≥ 1."); return CommandResult.Continue; }
                _mau.Quantity = soLuong; ctx.Msg($"Số cái tại mỗi vị trí = {soLuong}."); HoiDiem(); return CommandResult.Continue;
        }
        // Only the point step reaches this switch, because every value step returns above; letters
        // are case-insensitive.
        switch (t.ToUpperInvariant())
        {
            case "L": return DoiLoai(ctx, PlumbingFixtureKind.Lavatory);
            case "X": return DoiLoai(ctx, PlumbingFixtureKind.WaterCloset);
            case "T": return DoiLoai(ctx, PlumbingFixtureKind.Urinal);
            case "P": return DoiLoai(ctx, PlumbingFixtureKind.FloorDrain);
            case "R": return DoiLoai(ctx, PlumbingFixtureKind.RoofDrain);
            case "M": return DoiLoai(ctx, PlumbingFixtureKind.WashingMachine);
            case "K": return DoiLoai(ctx, PlumbingFixtureKind.Other);
            case "H":
                _buoc = Buoc.ChoCaoDo; Prompt = $"Cao độ lắp tính từ sàn (mm, 0 = đặt sàn) <{_mau.MountHeightMm:0}>:"; return CommandResult.Continue;
            case "C":
                _buoc = Buoc.ChoChoCap; Prompt = $"Đường kính chờ cấp (mm, 0 = không có) <{_mau.SupplyDiameterMm:0}>:"; return CommandResult.Continue;
            case "D":
                _buoc = Buoc.ChoChoThoat; Prompt = $"Đường kính chờ thoát (mm) <{_mau.DrainDiameterMm:0}>:"; return CommandResult.Continue;
            case "A":
                _buoc = Buoc.ChoGocXoay; Prompt = $"Góc xoay (độ) <{_mau.RotationDeg:0}>:"; return CommandResult.Continue;
            case "N":
                // This is the only step that enables free text; HoiDiem turns it off again.
                _buoc = Buoc.ChoNhan; ExpectsFreeText = true; Prompt = "Nhãn cho cái kế tiếp (Enter = tự đánh số):"; return CommandResult.Continue;
            case "S":
                _buoc = Buoc.ChoSoLuong; Prompt = $"Số cái tại mỗi vị trí <{_mau.Quantity}>:"; return CommandResult.Continue;
            default:
                ctx.Msg($"PLUMBFIX: không nhận \"{t}\" ở bước này. Xem lại các chữ tắt trong ngoặc vuông.");
                return CommandResult.Continue;
        }
    }

    /// <summary>
    /// Changing kind reapplies kind defaults to the template and restarts numbering at 1.
    /// </summary>
    private CommandResult DoiLoai(CommandContext ctx, PlumbingFixtureKind kind)
    {
        _mau.ApplyKindDefaults(kind);
        _dem = 1;
        ctx.Msg("Đổi sang " + MoTaMau() + ".");
        HoiDiem();
        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Enter during a prompt keeps the current value shown in angle brackets and returns to
        // picking; at the label step it also drops the pending label.
        if (_buoc != Buoc.ChoDiem)
        {
            if (_buoc == Buoc.ChoNhan) _nhanGoTay = "";
            HoiDiem();
            return CommandResult.Continue;
        }
        // Enter at the point step ends the command.
        if (_daDat == 0) { ctx.Msg("PLUMBFIX: chưa đặt thiết bị nào."); return CommandResult.Cancelled; }
        ctx.Msg($"PLUMBFIX: đặt {_daDat} thiết bị vệ sinh.");
        return CommandResult.Completed;
    }
}
