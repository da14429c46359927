/*
 * Places a single air-conditioning unit each time the command runs. Start fills the template
 * `_mau` with indoor defaults, makes the HVAC layer current and waits for a point. While waiting
 * for a point, typed option letters either switch the unit kind or move `_buoc` to a step that
 * waits for one typed value; `OnText` then stores that value in `_mau` and returns to waiting for
 * a point. A click at the point step copies `_mau` into a new `AecAcUnit`, adds it with undo and
 * completes the command.
 */
using GalbeLix.Aec.Entities;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Commands;

/// <summary>
/// Đặt DÀN ĐIỀU HÒA — lệnh "ACUNIT". Click một điểm là xong: đặt một dàn rồi
/// lệnh kết thúc. Dàn MANG công suất lạnh đã chọn (W); dàn lạnh có thêm lưu
/// lượng GIÓ (m³/h) vì đó là thông số đối chiếu với thiết kế gió của tuyến ống.
/// </summary>
public sealed class AcUnitCommand : CadCommandBase
{
    public override string Name => "ACUNIT";

    /// <summary>
    /// Only `ChoDiem` accepts a click or an option letter; each other step waits for exactly one
    /// typed value and then returns to `ChoDiem` through `HoiDiem`.
    /// </summary>
    private enum Buoc
    {
        ChoDiem, ChoNhan, ChoCongSuat, ChoLuuLuong, ChoRong, ChoSau
    }

    /// <summary>
    /// `_mau` is a template that is never added to the document; `OnPoint` copies its fields into a
    /// fresh entity, so option changes affect only the unit placed next.
    /// </summary>
    private readonly AecAcUnit _mau = new();
    private Buoc _buoc;

    public override void Start(CommandContext ctx)
    {
        _buoc = Buoc.ChoDiem;
        _mau.Kind = AcUnitKind.Indoor;
        _mau.CoolingCapacityW = 3500;                       // 12000 BTU/h — một phòng ngủ
        _mau.AirflowM3H = AecAcUnit.DefaultAirflowFor(AcUnitKind.Indoor);
        _mau.WidthMm = 900;
        _mau.DepthMm = 300;
        _mau.StyleName = AecAcUnit.DefaultStyleName(AcUnitKind.Indoor);
        // The tag is requested per kind here and requested again by `DoiLoai`, so switching kind
        // never keeps a tag numbered for the other kind.
        _mau.Tag = HvacShared.NextUnitTag(ctx, AcUnitKind.Indoor);
        ctx.Document.CurrentLayerId = ctx.Document.GetOrCreateLayer("HVAC").Id;
        ctx.Msg($"ACUNIT — đặt dàn. Đang là {MoTa()}.");
        HoiDiem();
    }

    private string MoTa() =>
        $"{_mau.KindLabel} {_mau.Tag}, {_mau.CoolingCapacityW:0} W " +
        $"(≈{_mau.CoolingCapacityBtuH:0} BTU/h), gió {_mau.AirflowM3H:0} m³/h";

    private void HoiDiem()
    {
        _buoc = Buoc.ChoDiem;
        // Both flags are cleared so that input is read as option letters again rather than as free
        // or numeric text.
        ExpectsFreeText = false;
        ExpectsNumericText = false;
        Prompt = "Chỉ vị trí dàn hoặc [L=dàn lạnh/N=dàn nóng/T=nhãn/P=công suất lạnh/Q=lưu lượng gió/W=bề rộng/D=bề sâu]:";
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // A click made while a typed value is pending is ignored and leaves the step unchanged.
        if (_buoc != Buoc.ChoDiem)
            return CommandResult.Continue;

        var unit = new AecAcUnit
        {
            Position = point,
            Kind = _mau.Kind,
            CoolingCapacityW = _mau.CoolingCapacityW,
            AirflowM3H = _mau.AirflowM3H,
            WidthMm = _mau.WidthMm,
            DepthMm = _mau.DepthMm,
            Tag = _mau.Tag,
            StyleName = _mau.StyleName,
            LayerId = ctx.Document.GetOrCreateLayer("HVAC").Id,
            LevelId = ctx.Document.ActiveLevelId,
        };

        // The entity gets its own layer id as well as the current layer set in Start; returning
        // Completed right after means one run places one unit.
        ctx.AddNewWithUndo(unit, Name);
        ctx.Msg($"ACUNIT: đặt {unit.KindLabel} {unit.PlanLabel}. "
              + $"Vẽ tuyến bằng DUCT, đặt miệng gió bằng GRILLE.");
        return CommandResult.Completed;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null input becomes empty, and trimming lets input such as " p " match the option
        // letters.
        var t = (text ?? "").Trim();
        // This switch has no case for `ChoDiem`, so at the point step control falls through to the
        // option-letter switch below.
        switch (_buoc)
        {
            case Buoc.ChoNhan:
                if (t.Length == 0)
                { ctx.Msg("Nhãn dàn không được để trống — cả bảng thiết bị tra theo nhãn này."); return CommandResult.Continue; }
                // A tag already used by another unit is rejected, and the step stays on `ChoNhan`
                // until a free tag is typed.
                if (HvacShared.FindUnitByTag(ctx, t) != null)
                { ctx.Msg($"Đã có dàn nhãn \"{t}\". Đặt nhãn khác để bảng thiết bị không gộp nhầm."); return CommandResult.Continue; }
                _mau.Tag = t;
                ctx.Msg($"Nhãn dàn = {t}.");
                HoiDiem();
                return CommandResult.Continue;

            case Buoc.ChoCongSuat:
                // Zero capacity is accepted; unparsable or negative input keeps the step open for
                // another try.
                if (!ElecNumberParser.TryDouble(t, out var congSuat) || congSuat < 0)
                { ctx.Msg("Công suất lạnh là số W không âm. 1 HP ≈ 2600 W, 9000 BTU/h ≈ 2640 W."); return CommandResult.Continue; }
                _mau.CoolingCapacityW = congSuat;
                ctx.Msg($"Công suất lạnh = {congSuat:0} W (≈{_mau.CoolingCapacityBtuH:0} BTU/h).");
                HoiDiem();
                return CommandResult.Continue;

            case Buoc.ChoLuuLuong:
                if (!ElecNumberParser.TryDouble(t, out var luuLuong) || luuLuong < 0)
                { ctx.Msg("Lưu lượng gió của dàn là số m³/h không âm; 0 = dàn không thổi gió vào phòng."); return CommandResult.Continue; }
                _mau.AirflowM3H = luuLuong;
                ctx.Msg($"Lưu lượng gió dàn = {luuLuong:0} m³/h.");
                HoiDiem();
                return CommandResult.Continue;

            case Buoc.ChoRong:
                // Width and depth must be strictly positive, unlike capacity and airflow, which
                // accept 0.
                if (!ElecNumberParser.TryDouble(t, out var rong) || rong <= 0)
                { ctx.Msg("Bề rộng vỏ dàn là số mm dương."); return CommandResult.Continue; }
                _mau.WidthMm = rong;
                ctx.Msg($"Bề rộng vỏ = {rong:0} mm.");
                HoiDiem();
                return CommandResult.Continue;

            case Buoc.ChoSau:
                if (!ElecNumberParser.TryDouble(t, out var sau) || sau <= 0)
                { ctx.Msg("Bề sâu vỏ dàn là số mm dương."); return CommandResult.Continue; }
                _mau.DepthMm = sau;
                ctx.Msg($"Bề sâu vỏ = {sau:0} mm.");
                HoiDiem();
                return CommandResult.Continue;
        }

        // Letters are case-insensitive, so "n" behaves like "N"; an unknown letter only prints a
        // message and leaves the state unchanged.
        switch (t.ToUpperInvariant())
        {
            case "L": return DoiLoai(ctx, AcUnitKind.Indoor);
            case "N": return DoiLoai(ctx, AcUnitKind.Outdoor);

            case "T":
                _buoc = Buoc.ChoNhan; ExpectsFreeText = true;
                Prompt = $"Nhãn dàn <{_mau.Tag}>:";
                return CommandResult.Continue;

            case "P":
                _buoc = Buoc.ChoCongSuat; ExpectsNumericText = true;
                Prompt = $"Công suất lạnh (W) <{_mau.CoolingCapacityW:0}>:";
                return CommandResult.Continue;

            case "Q":
                _buoc = Buoc.ChoLuuLuong; ExpectsNumericText = true;
                Prompt = $"Lưu lượng gió của dàn (m³/h) <{_mau.AirflowM3H:0}>:";
                return CommandResult.Continue;

            case "W":
                _buoc = Buoc.ChoRong; ExpectsNumericText = true;
                Prompt = $"Bề rộng vỏ dàn (mm) <{_mau.WidthMm:0}>:";
                return CommandResult.Continue;

            case "D":
                _buoc = Buoc.ChoSau; ExpectsNumericText = true;
                Prompt = $"Bề sâu vỏ dàn (mm) <{_mau.DepthMm:0}>:";
                return CommandResult.Continue;

            default:
                ctx.Msg($"ACUNIT: không nhận \"{t}\" ở bước này. Xem lại các chữ tắt trong ngoặc vuông.");
                return CommandResult.Continue;
        }
    }

    /// <summary>
    /// Capacity, width and depth are kept, but style, airflow and tag are reset; for example, an
    /// airflow of 800 set with Q returns to the Outdoor default after N.
    /// </summary>
    private CommandResult DoiLoai(CommandContext ctx, AcUnitKind kind)
    {
        _mau.Kind = kind;
        _mau.StyleName = AecAcUnit.DefaultStyleName(kind);
        // Lưu lượng gió về mặc định của loại mới.
        _mau.AirflowM3H = AecAcUnit.DefaultAirflowFor(kind);
        // Nhãn đánh số lại theo loại mới để không trùng với dàn đã có.
        _mau.Tag = HvacShared.NextUnitTag(ctx, kind);
        ctx.Msg($"Đổi sang {MoTa()}.");
        HoiDiem();
        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // At the point step nothing has been placed, so Enter cancels; during a value step Enter
        // drops the input, keeps the previous value and reopens the point prompt.
        if (_buoc == Buoc.ChoDiem) return CommandResult.Cancelled;   // chưa đặt dàn nào
        HoiDiem();
        return CommandResult.Continue;                            // giữ lệnh mở
    }
}
