/*
 * Builds one duct run from a clicked centreline and a set of duct properties that the user changes
 * with one-letter keys. _buoc is a small state machine: at ChoDiem, points are collected and
 * letters open a sub-prompt, and each sub-prompt waits for one answer before HoiDiem returns to
 * ChoDiem. The _mau template holds the chosen shape, sizes, role and invert and is never added to
 * the document. On Enter with at least two points, its values, the path, the unit link and the tag
 * are copied into a new AecDuctRun on the active level and the HVAC layer, with undo.
 */
using GalbeLix.Aec.Entities;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Commands;

/// <summary>
/// Vẽ tuyến ống gió (DUCT): vẽ đường tim, gán ngay vào tầng đang mở (Lát UI.3).
/// Chữ tắt trong ngoặc vuông là phím gõ khi đang vẽ:
/// [R / O] tiết diện chữ nhật/tròn …/[M / B] ống chính/ống nhánh … kết thúc bằng Enter. Lát HVAC.1.
///
/// Cỡ tôn và đường kính DO NGƯỜI THIẾT KẾ CHỌN — chương trình không tự chọn cỡ. Phím E quy
/// đổi bề rộng ống chữ nhật từ đường kính tương đương cần đạt, giữ nguyên chiều cao.
/// </summary>
public sealed class DuctRunCommand : CadCommandBase
{
    public override string Name => "DUCT";

    /// <summary>
    /// Centreline points in click order; OnEnter copies them into a new list for the run.
    /// </summary>
    private readonly List<Vec2> _diem = new();
    /// <summary>
    /// Template entity used only to hold current choices and to compute labels and the equivalent
    /// diameter for messages; its fields are copied one by one into the real run at Enter.
    /// </summary>
    private readonly AecDuctRun _mau = new();
    /// <summary>
    /// Guid.Empty means "not linked to any unit"; MoTa and the unit sub-prompt both rely on this
    /// sentinel.
    /// </summary>
    private Guid _danId = Guid.Empty;
    private string _tenDan = "";
    private string _nhan = "";
    /// <summary>
    /// Decides how OnText reads the next input and whether OnPoint accepts a click.
    /// </summary>
    private Buoc _buoc = Buoc.ChoDiem;

    /// <summary>
    /// ChoDiem is the only state where clicks are stored and letter keys are read; every other
    /// value waits for a single answer and then goes back to ChoDiem.
    /// </summary>
    private enum Buoc
    {
        ChoDiem,
        ChoRong,
        ChoCao,
        ChoDuongKinh,
        ChoQuyDoi,
        ChoCaoDo,
        ChoDan,
        ChoNhan,
    }

    /// <summary>
    /// Resets every template value to its default (400×200 rectangular, Ø250 round, branch, no
    /// invert), so a run never inherits settings from an earlier use of this object.
    /// </summary>
    public override void Start(CommandContext ctx)
    {
        _diem.Clear();
        _buoc = Buoc.ChoDiem;
        RubberBandFrom = null;
        _mau.Shape = DuctShape.Rectangular;
        _mau.WidthMm = 400;
        _mau.HeightMm = 200;
        _mau.DiameterMm = 250;
        _mau.Role = DuctRole.Branch;
        _mau.DeclaredStartInvertMm = null;
        _mau.DeclaredEndInvertMm = null;
        // The tag is the first free OG-n when the command starts; T can replace it.
        _nhan = HvacShared.NextRunTag(ctx);
        // SelectedUnit returns a unit only when exactly one unit is selected, so zero or several
        // selected units leave the run unlinked.
        var dang = HvacShared.SelectedUnit(ctx);          // lệnh sau lệnh dàn: đã chọn dàn thì nối sẵn
        _danId = dang?.Id ?? Guid.Empty;
        _tenDan = dang?.Tag ?? "";
        // Sets the current layer to HVAC, creating the layer if it is missing; OnEnter fetches the
        // same layer again for the run.
        ctx.Document.CurrentLayerId = ctx.Document.GetOrCreateLayer("HVAC").Id;
        ctx.Msg($"DUCT — vẽ tuyến ống gió. Đang là {MoTa()}.");
        HoiDiem();
    }

    /// <summary>
    /// One-line summary of the template for the start message: shape, size, role, equivalent
    /// diameter, invert and unit link.
    /// </summary>
    private string MoTa() =>
        $"{_mau.ShapeLabel} {_mau.SizeLabel} ({_mau.RoleLabel}), " +
        $"Ø tương đương {_mau.EquivalentDiameterMm:0} mm, " +
        NhanCaoDo() + (_danId == Guid.Empty ? ", chưa nối dàn" : ", dàn " + _tenDan);

    /// <summary>
    /// Only the start invert is shown because Z always sets start and end to the same value; the
    /// format forces a sign, so -350 prints "-350", 120 prints "+120" and 0 prints "0".
    /// </summary>
    private string NhanCaoDo() =>
        _mau.DeclaredStartInvertMm is double z ? $"đáy tuyến {z:+0;-0;0} mm" : "CHƯA khai cao độ đáy";

    /// <summary>
    /// Returns to the point step and turns off both text modes so the next input is a click or a
    /// key. The long prompt lists the keys only before the first point, but the keys still work
    /// after it because the default branch does not check the point count.
    /// </summary>
    private void HoiDiem()
    {
        _buoc = Buoc.ChoDiem;
        ExpectsNumericText = false;
        ExpectsFreeText = false;
        Prompt = _diem.Count == 0
            ? "Chỉ điểm đầu tuyến hoặc [R=chữ nhật/O=tròn/W=bề rộng/H=chiều cao/D=đường kính/" +
              "M=ống chính/B=ống nhánh/E=quy đổi từ Ø tương đương/Z=cao độ đáy/U=dàn/T=nhãn]:"
            : "Điểm tiếp (Enter kết thúc, cần ≥2 điểm):";
    }

    /// <summary>
    /// Callers set _buoc before calling this; it only switches input to numeric and sets the
    /// prompt.
    /// </summary>
    private void HoiSo(string prompt)
    {
        ExpectsNumericText = true;
        ExpectsFreeText = false;
        Prompt = prompt;
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // Clicks during a sub-prompt are dropped, so a point cannot be added while a number or tag
        // is being asked for.
        if (_buoc != Buoc.ChoDiem) return CommandResult.Continue;
        _diem.Add(point);
        RubberBandFrom = point;
        HoiDiem();
        return CommandResult.Continue;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null input is treated as empty text so every branch can test Length.
        string t = (text ?? "").Trim();
        switch (_buoc)
        {
            case Buoc.ChoRong:
                // Bad or non-positive input leaves _buoc unchanged, so the same question stays
                // open for another try.
                if (!ElecNumberParser.TryDouble(t, out double w) || w <= 0)
                {
                    ctx.Msg("Bề rộng ống là số mm dương. Ví dụ: 300, 400, 600.");
                    return CommandResult.Continue;
                }
                _mau.WidthMm = w;
                ctx.Msg($"Bề rộng = {w:0} mm, Ø tương đương {_mau.EquivalentDiameterMm:0} mm.");
                HoiDiem();
                return CommandResult.Continue;

            case Buoc.ChoCao:
                if (!ElecNumberParser.TryDouble(t, out double h) || h <= 0)
                {
                    ctx.Msg("Chiều cao ống là số mm dương — đây là cạnh bị trần khống chế.");
                    return CommandResult.Continue;
                }
                _mau.HeightMm = h;
                ctx.Msg($"Chiều cao = {h:0} mm, Ø tương đương {_mau.EquivalentDiameterMm:0} mm.");
                HoiDiem();
                return CommandResult.Continue;

            case Buoc.ChoDuongKinh:
                if (!ElecNumberParser.TryDouble(t, out double d) || d <= 0)
                {
                    ctx.Msg("Đường kính ống tròn là số mm dương. Ví dụ: 200, 250, 315.");
                    return CommandResult.Continue;
                }
                _mau.DiameterMm = d;
                ctx.Msg($"Đường kính = Ø{d:0}.");
                HoiDiem();
                return CommandResult.Continue;

            case Buoc.ChoQuyDoi:
                return QuyDoi(ctx, t);

            case Buoc.ChoCaoDo:
                // Unlike width, height and diameter, zero and negative values are accepted here,
                // because the invert is measured from the floor level and may lie below it.
                if (!ElecNumberParser.TryDouble(t, out double z))
                {
                    ctx.Msg("Cao độ đáy tuyến là số mm so với cốt sàn tầng; số âm là bình thường " +
                            "(tuyến chạy dưới cốt sàn).");
                    return CommandResult.Continue;
                }
                // Both ends get the same value, so a run drawn with Z is level.
                _mau.DeclaredStartInvertMm = z;
                _mau.DeclaredEndInvertMm = z;
                ctx.Msg($"Cao độ đáy tuyến = {z:0} mm so với cốt sàn tầng.");
                HoiDiem();
                return CommandResult.Continue;

            case Buoc.ChoDan:
                // Empty input unlinks the run instead of reporting an error, which is also what
                // OnEnter relies on at this step.
                if (t.Length == 0) { _danId = Guid.Empty; _tenDan = ""; ctx.Msg("Tuyến sẽ chưa nối vào dàn nào."); HoiDiem(); return CommandResult.Continue; }
                AecAcUnit? dan = HvacShared.FindUnitByTag(ctx, t);
                if (dan == null)
                {
                    // On a miss, lists the non-empty tags of existing units so the user can retype
                    // one.
                    var co = HvacShared.Units(ctx).Select(u => u.Tag).Where(x => x.Length > 0).ToList();
                    ctx.Msg("Không có dàn nhãn \"" + t + "\"." +
                            (co.Count == 0 ? " Bản vẽ chưa có dàn nào — chạy ACUNIT trước." : " Đang có: " + string.Join(", ", co) + "."));
                    return CommandResult.Continue;
                }
                _danId = dan.Id;
                _tenDan = dan.Tag;
                ctx.Msg("Tuyến thuộc dàn " + dan.PlanLabel + ".");
                HoiDiem();
                return CommandResult.Continue;

            case Buoc.ChoNhan:
                // Empty input recomputes the next free OG-n instead of keeping the current tag.
                _nhan = t.Length == 0 ? HvacShared.NextRunTag(ctx) : t;
                ctx.Msg("Nhãn tuyến = " + _nhan + ".");
                HoiDiem();
                return CommandResult.Continue;

            default:
                // Keys are matched case-insensitively, so "w" and "W" both open the width prompt.
                string k = t.ToUpperInvariant();
                switch (k)
                {
                    case "R":
                        _mau.Shape = DuctShape.Rectangular;
                        ctx.Msg("Tiết diện chữ nhật " + _mau.SizeLabel + ".");
                        HoiDiem();
                        return CommandResult.Continue;
                    case "O":
                        _mau.Shape = DuctShape.Round;
                        ctx.Msg("Tiết diện tròn " + _mau.SizeLabel + ".");
                        HoiDiem();
                        return CommandResult.Continue;
                    case "M":
                        _mau.Role = DuctRole.Main;
                        ctx.Msg($"Ống chính — mức tốc độ đề nghị {6.0:0.0} m/s.");
                        HoiDiem();
                        return CommandResult.Continue;
                    case "B":
                        _mau.Role = DuctRole.Branch;
                        ctx.Msg($"Ống nhánh — mức tốc độ đề nghị {4.5:0.0} m/s.");
                        HoiDiem();
                        return CommandResult.Continue;
                    case "W":
                        _buoc = Buoc.ChoRong;
                        HoiSo($"Bề rộng ống (mm) <{_mau.WidthMm:0}>:");
                        return CommandResult.Continue;
                    case "H":
                        _buoc = Buoc.ChoCao;
                        HoiSo($"Chiều cao ống (mm) <{_mau.HeightMm:0}>:");
                        return CommandResult.Continue;
                    case "D":
                        _buoc = Buoc.ChoDuongKinh;
                        HoiSo($"Đường kính ống tròn (mm) <{_mau.DiameterMm:0}>:");
                        return CommandResult.Continue;
                    case "E":
                        _buoc = Buoc.ChoQuyDoi;
                        HoiSo($"Đường kính tương đương cần đạt (mm) <{_mau.EquivalentDiameterMm:0}>:");
                        return CommandResult.Continue;
                    case "Z":
                        _buoc = Buoc.ChoCaoDo;
                        HoiSo("Cao độ đáy tuyến (mm so với cốt sàn tầng) <" +
                              (_mau.DeclaredStartInvertMm is double cu ? $"{cu:0}" : "chưa khai") + ">:");
                        return CommandResult.Continue;
                    // Unit and run tags are text, so these two steps use free-text input instead
                    // of HoiSo.
                    case "U":
                        _buoc = Buoc.ChoDan;
                        ExpectsFreeText = true;
                        ExpectsNumericText = false;
                        Prompt = "Nhãn dàn để nối tuyến (Enter = chưa nối):";
                        return CommandResult.Continue;
                    case "T":
                        _buoc = Buoc.ChoNhan;
                        ExpectsFreeText = true;
                        ExpectsNumericText = false;
                        Prompt = "Nhãn tuyến <" + _nhan + ">:";
                        return CommandResult.Continue;
                    default:
                        // An unknown key leaves the step unchanged and only shows a message.
                        ctx.Msg("DUCT: không nhận \"" + t + "\" ở bước này. Xem lại các chữ tắt trong ngoặc vuông.");
                        return CommandResult.Continue;
                }
        }
    }

    /// <summary>Tuyên cáo rõ khi tuyến chưa có cao độ đáy — phép dò va chạm sẽ xếp nó vào
    /// "chưa dò được", và người xem phải biết tuyến NÀY là nguyên nhân chứ không phải "sạch".</summary>
    private static string CauCaoDo(AecDuctRun tuyen) =>
        tuyen.InvertDeclared
            ? $" Đáy tuyến {tuyen.DeclaredStartInvertMm!.Value:0} mm so với cốt sàn tầng."
            : " CHƯA khai cao độ đáy — phép dò va chạm sẽ xếp tuyến này vào " +
              "\"chưa dò được\", không phải \"sạch\". Gõ Z lúc vẽ để khai.";

    /// <summary>
    /// Converts a requested equivalent diameter into a size. For round ducts the equivalent is the
    /// diameter, so it is set directly. For rectangular ducts the height is kept and DuctSizing
    /// solves for the width; a non-positive result is treated as "not convertible" and changes
    /// nothing.
    /// </summary>
    private CommandResult QuyDoi(CommandContext ctx, string t)
    {
        if (!ElecNumberParser.TryDouble(t, out double yeu) || yeu <= 0)
        {
            ctx.Msg("Đường kính tương đương là số mm dương — con số tra được trên biểu đồ ống tròn.");
            return CommandResult.Continue;
        }
        if (_mau.Shape == DuctShape.Round)
        {
            _mau.DiameterMm = yeu;
            ctx.Msg($"Ống tròn Ø{yeu:0} — đường kính tương đương chính là đường kính thật.");
            HoiDiem();
            return CommandResult.Continue;
        }
        double bo = DuctSizing.RectSideForEquivalentMm(yeu, _mau.HeightMm);
        if (bo <= 0)
        {
            ctx.Msg($"Không quy đổi được Ø{yeu:0} với chiều cao {_mau.HeightMm:0} mm. " +
                    "Hạ đường kính hoặc tăng chiều cao rồi thử lại.");
            return CommandResult.Continue;
        }
        // The width is rounded to whole millimetres (for example 512.4 becomes 512), so the
        // equivalent diameter in the message is recomputed from the rounded width and can differ
        // slightly from the request.
        _mau.WidthMm = Math.Round(bo);
        ctx.Msg($"Ø{yeu:0} với chiều cao {_mau.HeightMm:0} mm → bề rộng {_mau.WidthMm:0} mm " +
                $"(ống {_mau.SizeLabel}, Ø tương đương {_mau.EquivalentDiameterMm:0} mm). " +
                "Con số làm tròn tới mi-li-mét; cỡ tôn thực tế do người thiết kế chốt.");
        HoiDiem();
        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Enter during a sub-prompt cancels that prompt and keeps the current value. It does not
        // finish the run. At the unit prompt Enter unlinks the run, as the prompt says.
        if (_buoc == Buoc.ChoDan) return OnText("", ctx);
        // Any other sub-prompt keeps the old value and returns to points.
        if (_buoc != Buoc.ChoDiem) { HoiDiem(); return CommandResult.Continue; }
        // With no points, Enter cancels silently; with one point it explains why before
        // cancelling.
        if (_diem.Count < 2)
        {
            if (_diem.Count > 0) ctx.Msg("DUCT: tuyến ống gió cần ít nhất 2 điểm.");
            return CommandResult.Cancelled;
        }
        // Every template field is copied here, so any new property added to the template must also
        // be added to this initializer to reach the run.
        var run = new AecDuctRun
        {
            Path = new List<Vec2>(_diem),
            Shape = _mau.Shape,
            WidthMm = _mau.WidthMm,
            HeightMm = _mau.HeightMm,
            DiameterMm = _mau.DiameterMm,
            Role = _mau.Role,
            UnitId = _danId,
            DeclaredStartInvertMm = _mau.DeclaredStartInvertMm,
            DeclaredEndInvertMm = _mau.DeclaredEndInvertMm,
            Tag = _nhan,
            StyleName = "Ống gió " + _mau.SizeLabel,
            LayerId = ctx.Document.GetOrCreateLayer("HVAC").Id,
            LevelId = ctx.Document.ActiveLevelId, // vẽ ngay trên tầng đang xem (Lát UI.3)
        };
        ctx.AddNewWithUndo(run, Name);
        // Plan length is divided by 1000 for metres, for example 12 345 mm prints as 12.35 m.
        ctx.Msg($"DUCT: tuyến {run.Tag} {run.SizeLabel} dài {run.PlanLengthMm / 1000:0.00} m" +
                (run.IsOrphan ? ", CHƯA nối vào dàn nào." : ", dàn " + _tenDan + ".") + CauCaoDo(run));
        return CommandResult.Completed;
    }
}
