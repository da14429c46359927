/*
 * Places vertical pipe runs (risers) at picked plan points. The bottom and top of each riser are
 * given as a level plus an offset in mm from that level's floor. The Buoc field records which
 * question is pending: OnText, OnEnter and OnPoint branch on it, while HoiDiem, HoiTang and HoiCao
 * set the step, the prompt and the text-input flags together. System, diameter, material, level
 * and offset settings carry over between picks, so one run of the command can place several
 * risers. Each pick turns both ends into heights relative to the active level's floor, adds the
 * run with undo and reports the levels it crosses.
 */
using System.Globalization;
using GalbeLix.Aec.Entities;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Commands;

/// <summary>
/// Vẽ ống đứng qua tầng. Chỉ tâm ống trên mặt bằng. Chân và đỉnh ống được khai theo tầng, cộng
/// với cao độ so với cốt sàn của chính tầng đó. Sau mỗi ống, lệnh thông báo số tầng và tên các
/// tầng mà ống đi qua.
///
/// Chữ tắt ở bước chỉ điểm: C/N/T/TX/TR/TM/H đổi hệ ống (kèm đường kính và vật liệu mặc định
/// của hệ), D là đường kính, V là vật liệu, B là tầng và cao độ chân ống, E là tầng và cao độ
/// đỉnh ống, M là mã ống đứng kế tiếp. Tầng nhập bằng số thứ tự (1 = tầng thấp nhất) hoặc bằng
/// tên. Cao độ có thể âm. Enter ở bước chỉ điểm kết thúc lệnh.
/// </summary>
public sealed class PlumbRiserCommand : CadCommandBase
{
    /// <summary>
    /// Settings for the next riser. An empty _ten means a name is generated by
    /// PlumbShared.NextRiserName when the riser is placed.
    /// </summary>
    private PipeSystem _he = PipeSystem.StormDrain;
    private double _duongKinh = 90;
    private PipeMaterial _vatLieu = PipeMaterial.Upvc;
    private string _ten = "";

    /// <summary>
    /// The pending question. Every input handler branches on this before doing anything else.
    /// </summary>
    private Buoc _buoc;
    /// <summary>
    /// Guid.Empty in _tangChan or _tangDinh means that end has no level; OnPoint refuses to place a
    /// riser until a top level exists.
    /// </summary>
    private Guid _tangChan;
    private double _caoChan;
    private Guid _tangDinh;
    private double _caoDinh;
    /// <summary>
    /// Counts the risers placed in this run; the final Enter uses it to choose between Completed
    /// and Cancelled.
    /// </summary>
    private int _daVe;

    public override string Name => "PLUMBRISER";

    private enum Buoc
    {
        ChoDiem, ChoDuongKinh, ChoVatLieu, ChoTangChan, ChoCaoChan, ChoTangDinh, ChoCaoDinh, ChoTen,
    }

    public override void Start(CommandContext ctx)
    {
        _buoc = Buoc.ChoDiem;
        _he = PipeSystem.StormDrain;
        (_duongKinh, _vatLieu) = PlumbShared.MacDinhCuaHe(_he);
        _ten = "";
        _daVe = 0;

        // Mặc định: chân ống ở tầng đang mở, đỉnh ở tầng CAO NHẤT nếu tầng đó cao hơn tầng
        // đang mở; nếu không thì đỉnh chưa khai. Cao độ để 0.
        _tangChan = ctx.Document.ActiveLevelId;
        _caoChan = 0;
        _caoDinh = 0;

        Level? cao = ctx.Document.Levels.FirstOrDefault(l => l.Id == _tangChan);
        if (cao is not null)
        {
            // DocTang numbers this list from 1 as the lowest level, so its last entry is taken as
            // the highest level.
            var cac = OngDungQuaTang.TangTheoCao(ctx.Document);
            Level? lienKe = cac.LastOrDefault();
            // The highest level becomes the default top only when it is more than 1 mm above the
            // active level. If the active level is itself the highest, the top stays undeclared
            // until E is used.
            _tangDinh = (lienKe is not null && lienKe.ElevationMm > cao.ElevationMm + 1)
                ? lienKe.Id : Guid.Empty;
        }
        else _tangDinh = Guid.Empty;

        ctx.Document.CurrentLayerId = ctx.Document.GetOrCreateLayer("PLUMB").Id;

        ctx.Msg("PLUMBRISER — vẽ ống đứng qua tầng. Đang là " + MoTa(ctx) + ".");
        HoiDiem();
    }

    /// <summary>
    /// Returns "?" for an id that matches no level, including Guid.Empty.
    /// </summary>
    private static string TenTang(CommandContext ctx, Guid id)
        => ctx.Document.Levels.FirstOrDefault(l => l.Id == id)?.Name ?? "?";

    private string MoTa(CommandContext ctx)
    {
        // This run is built only to read the labels for the current system and material; it is
        // never added to the document.
        var prototype = new AecPipeRun { SystemKind = _he, Material = _vatLieu };
        var dinh = _tangDinh == Guid.Empty
            ? "đỉnh CHƯA khai"
            : $"đỉnh {TenTang(ctx, _tangDinh)} {_caoDinh:0}";
        return $"ống đứng {prototype.SystemLabel}, {prototype.MaterialLabel} D{_duongKinh:0}, "
             + $"chân {TenTang(ctx, _tangChan)} {_caoChan:0}, {dinh}";
    }

    /// <summary>
    /// Returns to the point step and clears both text flags that the diameter, level, offset and
    /// name questions set.
    /// </summary>
    private void HoiDiem()
    {
        _buoc = Buoc.ChoDiem;
        ExpectsFreeText = false;
        ExpectsNumericText = false;
        Prompt = "Chỉ tâm ống đứng hoặc "
               + "[C=cấp lạnh/N=cấp nóng/T=thoát/TX=thoát xí/TR=thoát rửa/TM=thoát mưa/H=thông hơi"
               + "/D=đường kính/V=vật liệu/B=chân ống/E=đỉnh ống/M=mã ống đứng]:";
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // Picks are ignored while a question is pending.
        if (_buoc != Buoc.ChoDiem) return CommandResult.Continue;
        var doc = ctx.Document;
        var tang = doc.Levels.FirstOrDefault(l => l.Id == doc.ActiveLevelId);
        var chan = doc.Levels.FirstOrDefault(l => l.Id == _tangChan);
        var dinh = doc.Levels.FirstOrDefault(l => l.Id == _tangDinh);

        // Cần cốt sàn của tầng đang mở, tầng chân và tầng đỉnh.
        if (tang is null || chan is null)
        {
            ctx.Msg("PLUMBRISER: bản vẽ chưa có tầng nào — ống đứng cần cốt sàn tầng để đo.");
            return CommandResult.Continue;
        }
        if (dinh is null)
        {
            ctx.Msg("PLUMBRISER: chưa khai đỉnh ống — gõ E để chọn tầng của đỉnh.");
            return CommandResult.Continue;
        }

        // Both ends are measured from the active level's floor. Example: with the active floor at
        // 3300, a bottom on the level at 0 with offset -500 gives -3800, and a top on the level at
        // 9900 with offset 1000 gives 7600.
        double invertChan = chan.ElevationMm + _caoChan - tang.ElevationMm;
        double invertDinh = dinh.ElevationMm + _caoDinh - tang.ElevationMm;

        // Đỉnh phải cao hơn chân quá 1 mm.
        if (!double.IsFinite(invertChan) || !double.IsFinite(invertDinh) || invertDinh <= invertChan + 1)
        {
            ctx.Msg("PLUMBRISER: đỉnh ống phải cao hơn chân ống. Xem lại B và E.");
            return CommandResult.Continue;
        }

        // The path holds the same point twice, a zero-length run in plan. The start invert is the
        // top and the end invert is the bottom.
        var chayRa = new AecPipeRun
        {
            IsRiser = true,
            Path = new List<Vec2> { point, point },
            Name = _ten.Length > 0 ? _ten : PlumbShared.NextRiserName(ctx, _he),
            SystemKind = _he,
            DiameterMm = _duongKinh,
            Material = _vatLieu,
            StyleName = $"{new AecPipeRun { Material = _vatLieu }.MaterialLabel} D{_duongKinh:0}",
            DeclaredStartInvertMm = invertDinh,
            DeclaredEndInvertMm = invertChan,
            LayerId = doc.GetOrCreateLayer("PLUMB").Id,
            LevelId = doc.ActiveLevelId,
        };
        PlumbShared.ApMauHe(doc, chayRa);
        _ten = "";

        _daVe++;
        ctx.AddNewWithUndo(chayRa, Name);

        // Levels crossed are worked out relative to the active level, the same reference used for
        // both inverts.
        var quaTang = OngDungQuaTang.TangDiQua(doc, chayRa, tang);
        // The tally over the active entities feeds the description text in the message.
        var sach = chayRa.Tally(doc.ActiveEntities.ToList());
        ctx.Msg($"PLUMBRISER: {PlumbShared.Describe(chayRa, sach)} — đi qua {quaTang.Count} tầng: "
              + string.Join(", ", quaTang.Select(l => l.Name)) + ".");
        return CommandResult.Continue;
    }

    /// <summary>Tìm tầng theo số thứ tự (1 = tầng thấp nhất) hoặc theo tên, không phân biệt
    /// hoa thường.</summary>
    private static Level? DocTang(CommandContext ctx, string t)
    {
        // A number from 1 to the level count selects by position. Any other number falls through
        // to name matching, so a level named "5" is still found when fewer than five levels exist.
        var cac = OngDungQuaTang.TangTheoCao(ctx.Document);
        if (int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out int so)
            && so >= 1 && so <= cac.Count)
            return cac[so - 1];
        // Level names are trimmed and a null name counts as empty; t arrives already trimmed from
        // OnText.
        return cac.FirstOrDefault(l => string.Equals((l.Name ?? "").Trim(), t,
                                                     StringComparison.OrdinalIgnoreCase));
    }

    private CommandResult HoiTang(CommandContext ctx, bool chan)
    {
        _buoc = chan ? Buoc.ChoTangChan : Buoc.ChoTangDinh;
        ExpectsFreeText = true;
        ExpectsNumericText = false;
        // The range shown is the count of all levels, which matches the numbers DocTang accepts.
        int n = ctx.Document.Levels.Count;
        var hien = chan ? _tangChan : _tangDinh;
        // The current level is shown as the value that Enter keeps.
        var tenHien = hien == Guid.Empty ? "chưa khai" : TenTang(ctx, hien);
        Prompt = chan
            ? $"Tầng của chân ống (tên hoặc số thứ tự 1–{n}) <{tenHien}>:"
            : $"Tầng của đỉnh ống (tên hoặc số thứ tự 1–{n}) <{tenHien}>:";
        return CommandResult.Continue;
    }

    /// <summary>
    /// Switches to numeric input and shows the current offset as the value that Enter keeps.
    /// </summary>
    private void HoiCao(CommandContext ctx, bool chan)
    {
        _buoc = chan ? Buoc.ChoCaoChan : Buoc.ChoCaoDinh;
        ExpectsFreeText = false;
        ExpectsNumericText = true;
        Prompt = chan
            ? $"Cao độ chân ống so với cốt sàn {TenTang(ctx, _tangChan)} (mm) <{_caoChan:0}>:"
            : $"Cao độ đỉnh ống so với cốt sàn {TenTang(ctx, _tangDinh)} (mm) <{_caoDinh:0}>:";
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null input is treated as empty.
        string t = (text ?? "").Trim();

        // Pending questions are answered first. Only at the point step, which has no case here,
        // does control fall through to the shortcut letters.
        switch (_buoc)
        {
            case Buoc.ChoDuongKinh:
                // Zero, negative and infinite values are refused; the step is kept so the user can
                // type again.
                if (!PlumbNumberParser.TryDouble(t, out double d) || d <= 0 || !double.IsFinite(d))
                {
                    ctx.Msg("Đường kính là số mm dương. Thông dụng: " +
                            string.Join(", ", AecPipeRun.CommonDrainDiametersMm.Take(6).Select(x => $"D{x:0}")) + "…");
                    return CommandResult.Continue;
                }
                _duongKinh = d;
                ctx.Msg($"Đường kính = D{d:0}.");
                HoiDiem();
                return CommandResult.Continue;

            case Buoc.ChoVatLieu:
                // Letters are case-insensitive. An unknown letter keeps the material question
                // open.
                switch (t.ToUpperInvariant())
                {
                    case "P": _vatLieu = PipeMaterial.Ppr; break;
                    case "U": _vatLieu = PipeMaterial.Upvc; break;
                    case "H": _vatLieu = PipeMaterial.Hdpe; break;
                    case "G": _vatLieu = PipeMaterial.CastIron; break;
                    case "T": _vatLieu = PipeMaterial.GalvanisedSteel; break;
                    case "K": _vatLieu = PipeMaterial.Other; break;
                    default: ctx.Msg("Chọn một chữ trong [P/U/H/G/T/K]."); return CommandResult.Continue;
                }
                {
                    var p = new AecPipeRun { Material = _vatLieu };
                    ctx.Msg($"Vật liệu = {p.MaterialLabel}.");
                }
                HoiDiem();
                return CommandResult.Continue;

            case Buoc.ChoTangChan:
            case Buoc.ChoTangDinh:
            {
                bool la_chan = _buoc == Buoc.ChoTangChan;
                var tang = DocTang(ctx, t);
                // An unknown level keeps the step and lists the levels with their numbers for the
                // next try.
                if (tang is null)
                {
                    ctx.Msg($"Không có tầng \"{t}\". Đang có: " +
                            string.Join(", ", OngDungQuaTang.TangTheoCao(ctx.Document)
                                                            .Select((l, i) => $"{i + 1}={l.Name}")) + ".");
                    return CommandResult.Continue;
                }
                // After a level is chosen, its offset is always asked next.
                if (la_chan) _tangChan = tang.Id; else _tangDinh = tang.Id;
                HoiCao(ctx, la_chan);
                return CommandResult.Continue;
            }

            case Buoc.ChoCaoChan:
            case Buoc.ChoCaoDinh:
            {
                // Cao độ được phép âm.
                if (!PlumbNumberParser.TryDouble(t, out double c) || !double.IsFinite(c))
                {
                    ctx.Msg("Cao độ đáy ống là số mm so với cốt sàn; số âm là bình thường.");
                    return CommandResult.Continue;
                }
                // A new offset changes only the stored value; it is checked against the other end
                // only when a point is picked.
                if (_buoc == Buoc.ChoCaoChan) _caoChan = c; else _caoDinh = c;
                ctx.Msg("Đổi sang " + MoTa(ctx) + ".");
                HoiDiem();
                return CommandResult.Continue;
            }

            case Buoc.ChoTen:
                // Empty text brings back automatic naming, the same as Enter at this step.
                _ten = t;
                ctx.Msg(t.Length == 0 ? "Mã ống đứng quay lại tự đặt." : $"Mã ống đứng kế tiếp = {t}.");
                HoiDiem();
                return CommandResult.Continue;
        }

        // Reached only at the point step.
        switch (t.ToUpperInvariant())
        {
            case "C": return DoiHe(ctx, PipeSystem.ColdSupply);
            case "N": return DoiHe(ctx, PipeSystem.HotSupply);
            case "T": return DoiHe(ctx, PipeSystem.Drain);
            case "TX": return DoiHe(ctx, PipeSystem.SoilDrain);
            case "TR": return DoiHe(ctx, PipeSystem.WasteDrain);
            case "TM": return DoiHe(ctx, PipeSystem.StormDrain);
            case "H": return DoiHe(ctx, PipeSystem.Vent);
            case "D":
                _buoc = Buoc.ChoDuongKinh;
                ExpectsNumericText = true;
                Prompt = $"Đường kính ống (mm) <{_duongKinh:0}>:";
                return CommandResult.Continue;
            case "V":
                _buoc = Buoc.ChoVatLieu;
                Prompt = "Vật liệu ống [P=PP-R/U=uPVC/H=HDPE/G=gang/T=thép tráng kẽm/K=khác]:";
                return CommandResult.Continue;
            case "B":
                return HoiTang(ctx, chan: true);
            case "E":
                return HoiTang(ctx, chan: false);
            case "M":
                _buoc = Buoc.ChoTen;
                ExpectsFreeText = true;
                Prompt = "Mã ống đứng kế tiếp (Enter = tự đặt):";
                return CommandResult.Continue;
            default:
                ctx.Msg($"PLUMBRISER: không nhận \"{t}\" ở bước này. Xem lại các chữ tắt trong ngoặc vuông.");
                return CommandResult.Continue;
        }
    }

    /// <summary>
    /// Changing the system resets diameter and material to that system's defaults, replacing
    /// earlier D or V choices.
    /// </summary>
    private CommandResult DoiHe(CommandContext ctx, PipeSystem he)
    {
        _he = he;
        (_duongKinh, _vatLieu) = PlumbShared.MacDinhCuaHe(he);
        ctx.Msg($"Đổi sang {MoTa(ctx)}.");
        HoiDiem();
        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Enter giữa chừng một câu hỏi là giữ giá trị hiện tại rồi đi tiếp; chỉ Enter ở bước
        // chỉ điểm mới kết thúc lệnh.
        switch (_buoc)
        {
            // Enter keeps the current bottom level and moves on to its offset.
            case Buoc.ChoTangChan:
                HoiCao(ctx, chan: true);
                return CommandResult.Continue;
            case Buoc.ChoTangDinh:
                // Without a declared top there is no level to take an offset from, so the command
                // returns to the point step.
                if (_tangDinh == Guid.Empty)
                {
                    ctx.Msg("PLUMBRISER: chưa khai đỉnh ống — gõ E để chọn tầng của đỉnh.");
                    HoiDiem();
                    return CommandResult.Continue;
                }
                HoiCao(ctx, chan: false);
                return CommandResult.Continue;

            // Enter keeps the current offset, diameter or material.
            case Buoc.ChoCaoChan:
            case Buoc.ChoCaoDinh:
            case Buoc.ChoDuongKinh:
            case Buoc.ChoVatLieu:
                HoiDiem();
                return CommandResult.Continue;

            case Buoc.ChoTen:
                _ten = "";
                ctx.Msg("Mã ống đứng quay lại tự đặt.");
                HoiDiem();
                return CommandResult.Continue;

            default:
                // Ends as Cancelled when nothing was placed in this run.
                if (_daVe == 0)
                {
                    ctx.Msg("PLUMBRISER: chưa vẽ ống đứng nào.");
                    return CommandResult.Cancelled;
                }
                ctx.Msg($"PLUMBRISER: vẽ {_daVe} ống đứng.");
                return CommandResult.Completed;
        }
    }
}
