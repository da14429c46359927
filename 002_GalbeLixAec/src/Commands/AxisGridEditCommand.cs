/*
 * Edits one existing axis grid. The grid comes from a single selection or from the snap point
 * nearest a picked location; one letter then chooses which property to change, and the next input
 * supplies the value. Every accepted value goes through ApDung, which wraps grid sync, a
 * before/after geometry snapshot and the change itself in a single undo group and then ends the
 * command, so each run makes one edit. _luoi holds the chosen grid across calls, and _buoc decides
 * how each point, text or Enter is read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GalbeLix.Aec.Entities;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Commands;

/// <summary>
/// Sửa một LƯỚI TRỤC đã dựng: đổi bước, nhãn số hay nhãn chữ của trục đầu, xoay, hoặc đổi đường kính bóng trục.
/// </summary>
public sealed class AxisGridEditCommand : CadCommandBase
{
    public override string Name => "AXISGRIDEDIT";

    private enum Buoc
    {
        ChonLuoi,
        ChonViecSua,
        NhapBuocNgang,
        NhapBuocDung,
        NhapSoDau,
        NhapChuDau,
        NhapGocXoay,
        NhapBongTruc,
    }

    private Buoc _buoc;
    private AecAxisGrid? _luoi;

    public override void Start(CommandContext ctx)
    {
        _buoc = Buoc.ChonLuoi;
        _luoi = null;
        ExpectsNumericText = false;
        // Only active entities are searched, both here and in GanNhat.
        var dsLuoi = ctx.Document.ActiveEntities.OfType<AecAxisGrid>().ToList();
        // With no grid, the command keeps its picking step with an empty prompt; Enter then
        // returns Cancelled because _luoi is null.
        if (dsLuoi.Count == 0)
        {
            Prompt = "";
            ctx.Msg(Name + ": bản vẽ chưa có lưới trục nào. Gõ AXISGRID để dựng một lưới.");
            return;
        }
        var daChon = dsLuoi.Where(g => g.IsSelected).ToList();
        // Exactly one selected grid skips the pick; none or several selected fall back to picking
        // by point.
        if (daChon.Count == 1)
        {
            _luoi = daChon[0];
            HoiViecSua(ctx);
            return;
        }
        Prompt = "Chỉ một điểm trên lưới trục cần sửa:";
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        if ((_buoc == Buoc.NhapBuocNgang || _buoc == Buoc.NhapBuocDung) && _luoi is not null)
        {
            // A point is read as two spacings, as in AxisGridCommand: the coordinate (4000, 3600)
            // replaces the whole list of the chosen bundle with {4000, 3600}.
            if (point.X < 1 || point.Y < 1)
            {
                ctx.Msg(Name + ": bước trục phải lớn hơn 0 — gõ danh sách bước, ví dụ 4000,3600,4000.");
                return CommandResult.Continue;
            }
            ctx.Msg($"{Name}: nhận 2 bước — {AxisGridCommand.Format(point.X)}, {AxisGridCommand.Format(point.Y)}.");
            // The lambda captures these locals rather than the fields, so when ApDung runs it, it
            // works on the grid and direction fixed here.
            var ngang = _buoc == Buoc.NhapBuocNgang;
            var luoiSua = _luoi;
            return ApDung(luoiSua, ctx, () =>
            {
                if (ngang) luoiSua.SpacingsX = new List<double> { point.X, point.Y };
                else luoiSua.SpacingsY = new List<double> { point.X, point.Y };
            });
        }

        if (_buoc != Buoc.ChonLuoi)
        {
            ctx.Msg(Name + ": bước này cần một giá trị gõ vào, không phải một điểm.");
            return CommandResult.Continue;
        }
        // The picked grid is the one with a snap point closest to the click.
        var luoiGanNhat = GanNhat(ctx, point);
        if (luoiGanNhat is null)
        {
            ctx.Msg(Name + ": bản vẽ chưa có lưới trục nào.");
            return CommandResult.Cancelled;
        }
        _luoi = luoiGanNhat;
        HoiViecSua(ctx);
        return CommandResult.Continue;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = (text ?? "").Trim();
        if (input.Length == 0) return OnEnter(ctx);
        if (_buoc == Buoc.ChonLuoi)
        {
            ctx.Msg(Name + ": chỉ một điểm nằm trên lưới trục cần sửa.");
            return CommandResult.Continue;
        }
        // Steps after picking are reached only once _luoi is set; returning Cancelled here guards
        // the value handlers that follow.
        var luoi = _luoi;
        if (luoi is null) return CommandResult.Cancelled;

        if (_buoc == Buoc.ChonViecSua)
        {
            // Options are matched case-insensitively, and an unknown letter keeps the menu open.
            switch (input.ToUpperInvariant())
            {
                case "N":
                    _buoc = Buoc.NhapBuocNgang;
                    ExpectsNumericText = true;
                    Prompt = "Bước mới theo phương ngang (cách nhau dấu phẩy):";
                    return CommandResult.Continue;
                case "D":
                    _buoc = Buoc.NhapBuocDung;
                    ExpectsNumericText = true;
                    Prompt = "Bước mới theo phương đứng (cách nhau dấu phẩy):";
                    return CommandResult.Continue;
                case "S":
                    _buoc = Buoc.NhapSoDau;
                    ExpectsNumericText = true;
                    Prompt = $"Nhãn số của trục đầu <{luoi.StartNumber}>:";
                    return CommandResult.Continue;
                case "C":
                    _buoc = Buoc.NhapChuDau;
                    // The first-axis letter label is letters, not a number, so numeric-only input
                    // is switched off here.
                    ExpectsNumericText = false;
                    Prompt = "Nhãn chữ của trục đầu <" + luoi.LetterLabel(0) + ">:";
                    return CommandResult.Continue;
                case "R":
                    _buoc = Buoc.NhapGocXoay;
                    ExpectsNumericText = true;
                    // The prompt shows the current angle in degrees: π/2 radians shows as 90.
                    Prompt = "Góc xoay lưới, độ <" + AxisGridCommand.Format(luoi.AngleRad * 180d / Math.PI) + ">:";
                    return CommandResult.Continue;
                case "B":
                    _buoc = Buoc.NhapBongTruc;
                    ExpectsNumericText = true;
                    Prompt = "Đường kính bóng trục, mm <" + AxisGridCommand.Format(luoi.BubbleDiameterMm) + ">:";
                    return CommandResult.Continue;
                default:
                    ctx.Msg(Name + ": không có tuỳ chọn '" + input + "' — dùng N, D, S, C, R hoặc B.");
                    return CommandResult.Continue;
            }
        }

        // NhapGiaTri validates and applies the value steps.
        return NhapGiaTri(input, luoi, ctx);
    }

    private CommandResult NhapGiaTri(string input, AecAxisGrid luoi, CommandContext ctx)
    {
        switch (_buoc)
        {
            case Buoc.NhapBuocNgang:
            case Buoc.NhapBuocDung:
                if (!BuocTrucParser.TryParse(input, out var ds, out var negativeMessage))
                {
                    ctx.Msg(Name + ": " + negativeMessage +
                    " Gõ danh sách kiểu 4000,4000,3600.");
                    return CommandResult.Continue;
                }
                var ngang = _buoc == Buoc.NhapBuocNgang;
                return ApDung(luoi, ctx, () =>
                {
                    if (ngang) luoi.SpacingsX = ds;
                    else luoi.SpacingsY = ds;
                });
            case Buoc.NhapSoDau:
                if (!int.TryParse(input, NumberStyles.Integer, CultureInfo.InvariantCulture, out var so))
                {
                    ctx.Msg(Name + ": nhãn số của trục đầu phải là số nguyên.");
                    return CommandResult.Continue;
                }
                return ApDung(luoi, ctx, () => luoi.StartNumber = so);
            case Buoc.NhapChuDau:
                // TryLetterIndex turns the typed label into the index stored as StartLetterIndex,
                // and supplies the message shown on failure.
                if (!BuocTrucParser.TryLetterIndex(input, out var vi, out var letterMessage))
                {
                    ctx.Msg(Name + ": " + letterMessage);
                    return CommandResult.Continue;
                }
                return ApDung(luoi, ctx, () => luoi.StartLetterIndex = vi);
            case Buoc.NhapGocXoay:
                if (!BuocTrucParser.TryDouble(input, out var doXoay))
                {
                    ctx.Msg(Name + ": góc xoay phải là số, đơn vị độ.");
                    return CommandResult.Continue;
                }
                return ApDung(luoi, ctx, () => luoi.AngleRad = doXoay * Math.PI / 180d);
            case Buoc.NhapBongTruc:
                // Zero or negative diameters are refused, and the step stays open for another try.
                if (!BuocTrucParser.TryDouble(input, out var d) || d <= 0)
                {
                    ctx.Msg(Name + ": đường kính bóng trục phải là số lớn hơn 0.");
                    return CommandResult.Continue;
                }
                return ApDung(luoi, ctx, () => luoi.BubbleDiameterMm = d);
            default:
                return CommandResult.Continue;
        }
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Enter, or empty text routed here from OnText, ends the command without applying any
        // value; the result only reflects whether a grid had been chosen.
        return _luoi is not null ? CommandResult.Completed : CommandResult.Cancelled;
    }

    private void HoiViecSua(CommandContext ctx)
    {
        _buoc = Buoc.ChonViecSua;
        ExpectsNumericText = false;
        Prompt = "Sửa lưới trục [N=bước ngang/D=bước dọc/S=số đầu/C=chữ đầu/R=xoay/B=bóng trục]:";
        if (_luoi is not null) ctx.Msg(AxisGridCommand.MoTa(_luoi));
    }

    /// <summary>
    /// Áp thay đổi rồi ĐỒNG BỘ liên kết cấu kiện, gom tất cả vào một nhóm undo.
    /// </summary>
    private CommandResult ApDung(AecAxisGrid luoi, CommandContext ctx, Action doi)
    {
        // Axis counts before the change are compared afterwards, to report when the number of axes
        // changes, for example from 5×4 to 6×4.
        var soTruocDo = (luoi.CountX, luoi.CountY);
        // Everything up to EndGroup forms one undo group, so a single undo reverts the sync steps
        // and the grid change together; finally closes the group even if a step throws.
        ctx.Undo.BeginGroup();
        int soAbsorb, soDaSua;
        Entity truoc, sau;
        try
        {
            // AbsorbWithUndo runs before the "before" clone is taken, so that clone already
            // reflects its result; its returned count is reported below only when above zero.
            soAbsorb = AxisGridSync.AbsorbWithUndo(ctx, luoi, Name);
            truoc = luoi.CloneEntity();
            doi();
            sau = luoi.CloneEntity();
            // The grid change is recorded as a before/after clone pair; ApplyWithUndo then runs
            // against the changed grid and returns the count reported afterwards.
            ctx.PushGeometryUndo(luoi, truoc, sau, Name);
            soDaSua = AxisGridSync.ApplyWithUndo(ctx, luoi, Name);
        }
        finally { ctx.Undo.EndGroup(Name); }
        ctx.Msg(AxisGridCommand.MoTa(luoi));
        if (soAbsorb > 0) ctx.Msg($"{Name}: {AxisGridSync.MoTaGhiLech(soAbsorb)}");
        var doiSoTrucHayKhong = luoi.CountX != soTruocDo.Item1 || luoi.CountY != soTruocDo.Item2;
        if (doiSoTrucHayKhong) ctx.Msg($"{Name}: số trục đổi từ {soTruocDo.Item1}×{soTruocDo.Item2} thành {luoi.CountX}×{luoi.CountY} — mối neo bám THỨ TỰ trục, nên cấu kiện ngồi lại theo đúng thứ tự cũ. Thêm nhịp ở đầu chùm là cả hàng cột dịch sang trục bên cạnh; Ctrl+Z một lần trả lại cả lưới lẫn cấu kiện.");
        if (soDaSua > 0) ctx.Msg($"{Name}: {AxisGridSync.MoTa(soDaSua)}");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    private static AecAxisGrid? GanNhat(CommandContext ctx, Vec2 point)
    {
        AecAxisGrid? gan = null;
        double soSanh = double.MaxValue;
        foreach (var ent in ctx.Document.ActiveEntities.OfType<AecAxisGrid>())
        {
            // A grid's distance is that of its nearest snap point; a grid with no snap points gets
            // double.MaxValue, so Min does not throw on an empty sequence.
            var khoang = ent.GetSnapPoints().Select(p => Vec2.Distance(p, point)).DefaultIfEmpty(double.MaxValue).Min();
            // The strict comparison keeps the first grid on ties and never picks a grid at
            // double.MaxValue, so null comes back when no grid has snap points.
            if (khoang < soSanh)
            {
                soSanh = khoang;
                gan = ent;
            }
        }
        return gan;
    }
}
