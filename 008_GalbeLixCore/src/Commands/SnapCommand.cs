/*
 * Handles the SNAP prompt: turning grid snapping on or off, setting one or two positive snap
 * spacings, and branching to sub-prompts for aspect, style, type and legacy mode. The _buoc step
 * routes each text entry. BuocChinh handles the main step and OnText handles the rest. Spacing
 * changes write SnapUnitX/SnapUnitY and also turn SnapToGrid on. Style and type choices go to
 * SnapstylCommand.SetSnapstyl and SnaptypeCommand.SetSnaptype; after a style the main prompt
 * returns, while a type ends the command.
 */
using System;
using System.Globalization;
using System.Linq;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// SNAP — bật/tắt bám lưới và đặt bước bám.
/// </summary>
public sealed class SnapCommand : CadCommandBase
{
    /// <summary>
    /// Chinh is the main prompt. NgangCuaTiLe then DocCuaTiLe take the two aspect spacings, and
    /// Kieu, Loai and Cu are the style, type and legacy sub-prompts.
    /// </summary>
    private enum Buoc { Chinh, NgangCuaTiLe, DocCuaTiLe, Kieu, Loai, Cu }

    private Buoc _buoc;
    /// <summary>
    /// Holds the horizontal spacing between the two aspect steps; it reaches settings only once a
    /// valid vertical spacing arrives.
    /// </summary>
    private double _ngang;

    /// <inheritdoc />
    public override string Name => "SNAP";

    /// <inheritdoc />
    public override void Start(CommandContext ctx)
    {
        _buoc = Buoc.Chinh;
        HoiChinh(ctx);
    }

    /// <summary>
    /// Also used to return to the main prompt after a style choice, so it resets the step and sets
    /// ExpectsNumericText back to true.
    /// </summary>
    private void HoiChinh(CommandContext ctx)
    {
        _buoc = Buoc.Chinh;
        ExpectsNumericText = true;
        Prompt = "Bước bám hoặc"
               + " [ON=bật/OFF=tắt/A=tỉ lệ/L=kiểu cũ/S=kiểu lưới/T=loại bám]"
               + $" <{So(ctx.Settings.SnapUnitX)}>:";
    }

    private static string So(double v) =>
        v.ToString("0.####", CultureInfo.InvariantCulture);

    /// <inheritdoc />
    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    /// <inheritdoc />
    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var s = (text ?? "").Trim();
        // Blank text at any step completes the command, so Enter at a sub-prompt changes nothing
        // and drops a half-entered aspect pair.
        if (s.Length == 0) return OnEnter(ctx);

        switch (_buoc)
        {
            case Buoc.Chinh:
                return BuocChinh(s, ctx);

            case Buoc.NgangCuaTiLe:
                // On a value that is not positive or does not parse, the step stays the same and
                // the prompt repeats.
                if (!DocSoDuong(s, ctx, out _ngang)) return CommandResult.Continue;
                _buoc = Buoc.DocCuaTiLe;
                Prompt = $"Bước bám theo trục dọc <{So(ctx.Settings.SnapUnitY)}>:";
                return CommandResult.Continue;

            case Buoc.DocCuaTiLe:
                if (!DocSoDuong(s, ctx, out var doc)) return CommandResult.Continue;
                ctx.Settings.SnapUnitX = _ngang;
                ctx.Settings.SnapUnitY = doc;
                ctx.Settings.SnapToGrid = true;
                ctx.Msg($"SNAP: bước bám {So(_ngang)} × {So(doc)}, đã bật.");
                ctx.Redraw();
                return CommandResult.Completed;

            case Buoc.Kieu:
                if (KhopChu(s, "S", "STANDARD")) return XongKieu(ctx, 0);
                if (KhopChu(s, "I", "ISOMETRIC")) return XongKieu(ctx, 1);
                ctx.Msg("SNAP: chỉ nhận S hoặc I.");
                return CommandResult.Continue;

            case Buoc.Loai:
                if (KhopChu(s, "P", "POLAR")) return XongLoai(ctx, 1);
                if (KhopChu(s, "G", "GRID")) return XongLoai(ctx, 0);
                ctx.Msg("SNAP: chỉ nhận P hoặc G.");
                return CommandResult.Continue;

            default: // Cu
                // Matches either keyword, and then the second KhopChu decides the value: ON gives
                // true, OFF gives false.
                if (KhopChu(s, "ON", "OFF"))
                {
                    ctx.Settings.SnapLegacy = KhopChu(s, "ON");
                    ctx.Msg("SNAP: kiểu cũ " + (ctx.Settings.SnapLegacy ? "bật" : "tắt") + ".");
                    return CommandResult.Completed;
                }
                ctx.Msg("SNAP: chỉ nhận ON hoặc OFF.");
                return CommandResult.Continue;
        }
    }

    private CommandResult BuocChinh(string s, CommandContext ctx)
    {
        // Keywords are checked before numbers. Here "S" means STYLE, while at the Kieu step it
        // means STANDARD.
        if (KhopChu(s, "ON")) return DatBat(ctx, true);
        if (KhopChu(s, "OFF")) return DatBat(ctx, false);

        if (KhopChu(s, "A", "ASPECT"))
        {
            _buoc = Buoc.NgangCuaTiLe;
            ExpectsNumericText = true;
            Prompt = $"Bước bám theo trục ngang <{So(ctx.Settings.SnapUnitX)}>:";
            return CommandResult.Continue;
        }

        if (KhopChu(s, "S", "STYLE"))
        {
            _buoc = Buoc.Kieu;
            ExpectsNumericText = false;
            Prompt = "Kiểu lưới bám [S=chuẩn/I=đẳng cự] <S>:";
            return CommandResult.Continue;
        }

        if (KhopChu(s, "T", "TYPE"))
        {
            _buoc = Buoc.Loai;
            ExpectsNumericText = false;
            Prompt = "Loại bám [P=cực/G=lưới] <G>:";
            return CommandResult.Continue;
        }

        if (KhopChu(s, "L", "LEGACY"))
        {
            _buoc = Buoc.Cu;
            ExpectsNumericText = false;
            Prompt = "Bám kiểu cũ [ON=bật/OFF=tắt] <OFF>:";
            return CommandResult.Continue;
        }

        // Any other text must be a positive number: "10" sets both spacings to 10 and turns
        // snapping on, while "0" is refused.
        if (!DocSoDuong(s, ctx, out var bu)) return CommandResult.Continue;
        ctx.Settings.SnapUnitX = bu;
        ctx.Settings.SnapUnitY = bu;
        ctx.Settings.SnapToGrid = true;
        ctx.Msg($"SNAP: bước bám {So(bu)}, đã bật.");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    // Nối kiểu bám vào lệnh SNAPSTYL thay vì tự ghi setting.
    private CommandResult XongKieu(CommandContext ctx, int kieu)
    {
        SnapstylCommand.SetSnapstyl(kieu, ctx);
        HoiChinh(ctx);
        return CommandResult.Continue;
    }

    private CommandResult XongLoai(CommandContext ctx, int loai)
    {
        SnaptypeCommand.SetSnaptype(loai, ctx);
        return CommandResult.Completed;
    }

    private static CommandResult DatBat(CommandContext ctx, bool bat)
    {
        ctx.Settings.SnapToGrid = bat;
        ctx.Msg("SNAP: " + (bat ? "bật" : "tắt") + ".");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    private static bool DocSoDuong(string s, CommandContext ctx, out double v)
    {
        if (NumberInput.TryParse(s, out v) && v > 0) return true;
        ctx.Msg("SNAP: bước bám phải là số > 0.");
        return false;
    }

    /// <summary>
    /// Case-insensitive whole-string match against any listed keyword, so "on" and "On" match but
    /// "O" does not.
    /// </summary>
    private static bool KhopChu(string s, params string[] chu) =>
        chu.Any(c => string.Equals(s, c, StringComparison.OrdinalIgnoreCase));
}
